/*
 * Turns parallel arrays of times, positions and precipitation-type strings into a point layer and
 * a label layer, where each point and its type label stay visible for a fixed 300 seconds from
 * their own time. The whole overlay runs from the first time to the last time plus those 300
 * seconds.
 */
namespace GURU2.GIS
{
	using System.Linq;
	using System.Windows;
	using SlimDX;
	using SlimDX.Direct3D11;
	using GURU2.Rendering;
	using GURU2.Data;
	using GURU2.Data.Datasets;
	using System.Drawing.Imaging;
	using GURU.Core.ALPACAS;
	using GURU.Core;

	public class PrecipitationTypeOverlay : VehicleOverlay
	{
		public PrecipitationTypeOverlay(uint[] Times, double[] Latitudes, double[] Longitudes, string[] Types)
		{
			Name = "PType";

			int pointDuration = 300;
			UnixTime = Times[0];
			// The overlay runs from the first time to the end of the last point's 300-second
			// window; for Times {1000, 1600} this gives 1600 + 300 - 1000 = 900.
			Duration = (uint)(Times[Times.Length - 1] + pointDuration - Times[0]);

			var lat = new int[Times.Length];
			var lon = new int[Times.Length];
			var coord = new double[Times.Length][];
			var loc = new int[Times.Length];
			var time = new uint[Times.Length];
			var dur = new uint[Times.Length];
			var label = new string[Times.Length];
			var swidth = new float[Times.Length];
			for (int i = 0; i < Times.Length; i++)
			{
				// Latitude and longitude are multiplied by different scale factors and truncated
				// to int. The same factors appear in the other overlays in this document.
				lat[i] = (int)(Latitudes[i] * 23860929.422222223);
				lon[i] = (int)(Longitudes[i] * 11930464.711111112);
				coord[i] = new double[2] { Longitudes[i], Latitudes[i] };
				loc[i] = i;
				time[i] = Times[i];
				dur[i] = (uint)pointDuration;
				label[i] = Types[i];
				swidth[i] = 14;
			}
			PointGeometry = new GISGeometry4D(GISTopology.Points, IndexBitWidth.int32, lat, lon, loc, time, dur);

			LabelGeometry = Renderer.OpenSans.labelFactory.GenerateTemporalPlaceLabelVBO(coord.ToList(), swidth.ToList(), label.ToList(), time.ToList(), dur.ToList());
		}
	}
}
