/*
 * Holds one deployed pod as a named position with a label offset. It writes these as a
 * comma-separated line tagged "POD2" and reads them back from the split fields of such a line.
 * FromString reads only the sequence number, name and coordinates, and FromString2 also reads
 * LabelOffset. Any parse failure yields null, and each constructor call advances a per-class
 * static counter.
 */
using System;
using System.Windows;
using GURU2.Rendering;

namespace GURU2.Operations {
	public class DeployedPod : DeployedInstrument {
		#region "Constructor"
		private static int CurrentSequenceNumber = 1;

		public static class DeployedClass {
			public const int Pod = 4;
		}

		public DeployedPod() {
			SequenceNumber = CurrentSequenceNumber++;
		}
		#endregion

		#region "Fancy"
		/// <summary>
		/// Returns early when there is no surface or viewport. Otherwise it asks the data binding
		/// for the layer selected for the surface's product. When there is no binding or no
		/// selected layer, the type stays GeoPPI, so both cases follow the GeoPPI branch.
		/// </summary>
		public static void DrawOverlay(RenderSurface RenderSurface) {
			if (RenderSurface == null) { return; }
			if (RenderSurface.viewport == null) { return; };

			var DataBinding = RenderSurface.dataBinding;
			GURU2.Data.DatasetLayer DatasetLayer = null;
			if (DataBinding != null) { DatasetLayer = DataBinding.GetSelectedDatasetLayer(RenderSurface.Product); }
			var DatasetLayerType = GURU2.Data.DatasetLayerType.GeoPPI;
			if (DatasetLayer != null) { DatasetLayerType = DatasetLayer.Type; }
			if (DatasetLayerType == GURU2.Data.DatasetLayerType.GeoPPI) {
			}
		}
		#endregion

		#region "File I/O"
		/// <summary>
		/// Fields after the tag are sequence, name, lat, lon and LabelOffset, each followed by a
		/// comma. Doubles use the invariant culture so the decimal point cannot be mistaken for a
		/// separator.
		/// </summary>
		public override string ToString() {
			var s = "POD2,";
			s += "" + SequenceNumber.ToString() + ",";
			s += "" + this.Name + ",";
			s += "" + this.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
			s += "" + this.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
			s += "" + LabelOffset.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
			return s;
		}

		/// <summary>
		/// Reads Elements[1] to Elements[4]. An IndexOutOfRange or FormatException is caught and
		/// the method returns null.
		/// </summary>
		public static DeployedPod FromString(string[] Elements) {
			try {
				var idx = 1;
				return new DeployedPod {
					SequenceNumber = Convert.ToInt32(Elements[idx++]),
					Name = Elements[idx++],
					Latitude = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture),
					Longitude = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture)
				};
			} catch { return null; }
		}

		/// <summary>
		/// Reads the same fields as FromString plus LabelOffset from Elements[5].
		/// </summary>
		public static DeployedPod FromString2(string[] Elements) {
			try {
				var idx = 1;
				return new DeployedPod {
					SequenceNumber = Convert.ToInt32(Elements[idx++]),
					Name = Elements[idx++],
					Latitude = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture),
					Longitude = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture),
					LabelOffset = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture)
				};
			} catch { return null; }
		}
		#endregion
	}
}
