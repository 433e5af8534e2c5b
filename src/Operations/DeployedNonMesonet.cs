/*
 * Holds one deployed non-mesonet instrument: its position, a sounding-vehicle flag and a label
 * offset. It writes these as a comma-separated line tagged "NONMESONET2" and reads them back from
 * the split fields. FromString stops after the flag, and FromString2 also reads LabelOffset. Both
 * skip the tag at index 0 and return null on any missing or malformed field. A per-class static
 * counter numbers each new instance, and a parsed sequence number then replaces that number.
 */
using System;
using System.Windows;
using GURU2.Rendering;

namespace GURU2.Operations {
	public class DeployedNonmesonet : DeployedInstrument {
		public bool isSoundingVehicle;

		#region "Constructor"
		/// <summary>
		/// This counter is separate from the counters of the other deployed types, so different
		/// types can have equal sequence numbers.
		/// </summary>
		private static int CurrentSequenceNumber = 1;

		public DeployedNonmesonet() {
			SequenceNumber = CurrentSequenceNumber++;
		}
		#endregion

		#region "Fancy"
		public static void DrawOverlay(RenderSurface RenderSurface) {
			if (RenderSurface == null) { return; }

			var viewport = RenderSurface.viewport;
		}
		#endregion

		#region "File I/O"
		/// <summary>
		/// Writes six fields after the tag, each followed by a comma: sequence, name, lat, lon,
		/// flag, LabelOffset. Numbers use the invariant culture so ',' only ever separates fields.
		/// </summary>
		public override string ToString() {
			var s = "NONMESONET2,";
			s += "" + SequenceNumber.ToString() + ",";
			s += "" + this.Name + ",";
			s += "" + this.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
			s += "" + this.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
			s += "" + this.isSoundingVehicle.ToString() + ",";
			s += "" + LabelOffset.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
			return s;
		}

		/// <summary>
		/// Reads Elements[1] to Elements[5]. A LabelOffset at Elements[6] is ignored, so the offset
		/// is not assigned.
		/// </summary>
		public static DeployedNonmesonet FromString(string[] Elements) {
			try {
				var idx = 1;
				return new DeployedNonmesonet {
					SequenceNumber = Convert.ToInt32(Elements[idx++]),
					Name = Elements[idx++],
					Latitude = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture),
					Longitude = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture),
					isSoundingVehicle = Convert.ToBoolean(Elements[idx++]),
				};
			} catch { return null; }
		}

		public static DeployedNonmesonet FromString2(string[] Elements) {
			try {
				var idx = 1;
				return new DeployedNonmesonet {
					SequenceNumber = Convert.ToInt32(Elements[idx++]),
					Name = Elements[idx++],
					Latitude = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture),
					Longitude = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture),
					isSoundingVehicle = Convert.ToBoolean(Elements[idx++]),
					LabelOffset = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture)
				};
			} catch { return null; }
		}
		#endregion
	}
}
