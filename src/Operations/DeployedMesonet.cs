/*
 * Holds one deployed mesonet: its position, a sounding-vehicle flag and four TS begin/end
 * coordinates. It turns that into a comma-separated line tagged "MESONET2" and builds an instance
 * back from the split fields of such a line. Both readers skip the tag at index 0 and return null
 * if any field is missing or fails to parse. FromString stops at TSEndLon, and FromString2 also
 * reads the trailing LabelOffset that ToString writes. Each constructor call takes the next number
 * from a static counter, and the object initializers in the readers then overwrite SequenceNumber
 * with the parsed value.
 */
using System;
using System.Windows;
using GURU2.Rendering;

namespace GURU2.Operations {
	public class DeployedMesonet : DeployedInstrument {
		public bool isSoundingVehicle;
		public double TSBgnLat;
		public double TSBgnLon;
		public double TSEndLat;
		public double TSEndLon;

		#region "Constructor"
		/// <summary>
		/// This counter belongs to this class only and starts at 1. Every construction advances it,
		/// including those made by the readers, so parsed records also use up numbers.
		/// </summary>
		private static int CurrentSequenceNumber = 1;

		public DeployedMesonet() {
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
		/// Field order is tag, sequence, name, lat, lon, flag, TSBgnLat, TSBgnLon, TSEndLat,
		/// TSEndLon, LabelOffset, and each is followed by a comma. Splitting therefore yields an
		/// empty last element. Doubles use the invariant culture so their decimal mark is always
		/// '.', never the ',' separator. Name is written as-is and must not contain a comma, or
		/// every later field shifts.
		/// </summary>
		public override string ToString() {
			var s = "MESONET2,";
			s += "" + SequenceNumber.ToString() + ",";
			s += "" + this.Name + ",";
			s += "" + this.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
			s += "" + this.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
			// bool.ToString gives "True" or "False", which Convert.ToBoolean in the readers
			// accepts.
			s += "" + this.isSoundingVehicle.ToString() + ",";
			s += "" + this.TSBgnLat.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
			s += "" + this.TSBgnLon.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
			s += "" + this.TSEndLat.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
			s += "" + this.TSEndLon.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
			s += "" + this.LabelOffset.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
			return s;
		}

		/// <summary>
		/// Reads Elements[1] to Elements[9]. LabelOffset is not assigned here, so a line in the
		/// eleven-field layout loses its offset if it is read with this method.
		/// </summary>
		public static DeployedMesonet FromString(string[] Elements) {
			try {
				var idx = 1;
				return new DeployedMesonet {
					SequenceNumber = Convert.ToInt32(Elements[idx++]),
					Name = Elements[idx++],
					Latitude = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture),
					Longitude = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture),
					isSoundingVehicle = Convert.ToBoolean(Elements[idx++]),
					TSBgnLat = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture),
					TSBgnLon = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture),
					TSEndLat = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture),
					TSEndLon = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture)
				};
			} catch { return null; }
		}

		/// <summary>
		/// Reads the layout ToString writes: the TS fields after the sounding flag, then LabelOffset.
		/// </summary>
		public static DeployedMesonet FromString2(string[] Elements) {
			// For example, "MESONET2,3,M1,35.2,-97.4,True,35.0,-97.6,35.5,-97.1,12," gives
			// SequenceNumber 3, isSoundingVehicle true and LabelOffset 12 at Elements[10].
			try {
				var idx = 1;
				return new DeployedMesonet {
					SequenceNumber = Convert.ToInt32(Elements[idx++]),
					Name = Elements[idx++],
					Latitude = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture),
					Longitude = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture),
					isSoundingVehicle = Convert.ToBoolean(Elements[idx++]),
					TSBgnLat = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture),
					TSBgnLon = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture),
					TSEndLat = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture),
					TSEndLon = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture),
					LabelOffset = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture)
				};
			} catch { return null; }
		}
		#endregion
	}
}
