/*
 * Builds a time-stepped track of sounding positions, with each label giving altitude and ThetaV.
 * Each point stays visible until the next position's time. The last point lasts for the median gap
 * between positions, and that median also extends the overlay's end past the final time.
 */
namespace GURU2.GIS
{
	using System;
	using System.Collections.Generic;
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

	public class SoundingOverlay : VehicleOverlay
	{
		public SoundingOverlay(string Name, ALPACASPosition[] bls)
		{
			FileName = "";
			this.Name = Name;
			Radius = 15;
			// The gap between each pair of neighbouring times is collected and sorted. Index
			// Count/2 gives the middle gap, or the upper of the two middle gaps when the count is
			// even. For times 0, 10, 30, 40 the gaps sort to 10, 10, 20, so med is 10 and Duration
			// is 40 + 10 - 0 = 50. A single position leaves the list empty, so the index throws.
			var diffs = new List<double>(bls.Length);
			for (int i = 0; i < bls.Length - 1; i++)
				diffs.Add(bls[i + 1].Time - bls[i].Time);
			diffs = diffs.OrderBy(x => x).ToList();
			double med = diffs[diffs.Count / 2];

			UnixTime = bls[0].Time;
			Duration = (uint)((bls[bls.Length - 1].Time + med - bls[0].Time));

			var lat = new int[bls.Length];
			var lon = new int[bls.Length];
			var coord = new double[bls.Length][];
			var loc = new int[bls.Length];
			var time = new uint[bls.Length];
			var dur = new uint[bls.Length];
			var label = new string[bls.Length];
			var swidth = new float[bls.Length];
			for (int i = 0; i < bls.Length - 1; i++)
			{
				lat[i] = (int)(bls[i].Latitude * 23860929.422222223);
				lon[i] = (int)(bls[i].Longitude * 11930464.711111112);
				coord[i] = new double[2] { bls[i].Longitude, bls[i].Latitude };
				loc[i] = i;
				time[i] = bls[i].Time;
				// A duration of at least 1 second is kept, so two positions with the same time
				// still get a visible point.
				dur[i] = Math.Max(bls[i + 1].Time - bls[i].Time, 1u);
				// Altitude is rounded to whole meters and ThetaV to one decimal, for example
				// "1250m / 301.4K". The final point below shows only the altitude.
				label[i] = bls[i].Altitude.ToString("0") + "m / " + bls[i].ThetaV.ToString("0.0") + "K";
				swidth[i] = 14;
			}
			int last = lat.Length - 1;
			lat[last] = (int)(bls[last].Latitude * 23860929.422222223);
			lon[last] = (int)(bls[last].Longitude * 11930464.711111112);
			coord[last] = new double[2] { bls[last].Longitude, bls[last].Latitude };
			loc[last] = last;
			time[last] = bls[last].Time;
			// The median is rounded up, with a floor of 1 second; a median of 2.5 gives 3.
			dur[last] = (uint)Math.Max(Math.Ceiling(med), 1);
			label[last] = bls[last].Altitude.ToString("0") + "m";
			swidth[last] = 14;

			PointGeometry = new GISGeometry4D(GISTopology.Points, IndexBitWidth.int32, lat, lon, loc, time, dur);

			LabelGeometry = Renderer.OpenSans.labelFactory.GenerateTemporalPlaceLabelVBO(coord.ToList(), swidth.ToList(), label.ToList(), time.ToList(), dur.ToList());
		}
	}
}
