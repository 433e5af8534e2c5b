using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GURU2.GIS.Projections;

namespace GURU2.Data
{
	/// <summary>
	/// One gridded layer on a uniform projected grid. A layer can carry several co-registered products, which are looked up by name.
	///
	/// Cell (x, y) spans [Origin + x*CellSize, Origin + (x+1)*CellSize), with y increasing northwards. <see cref="CellCenterLatLon"/> returns cell centres
	/// and <see cref="CellFromLatLon"/> the cell containing a point.
	/// </summary>
	public class GridLayerData
	{
		public DateTime StartTime, EndTime;
		public double AltitudeMSL; // m
		public int XSize, YSize;
		public double CellSizeX, CellSizeY; // m
		public double OriginX, OriginY; // projected metres of the west/south corner
		public ODIMProjection Projection;

		public string SensorName = "ODIM";
		public string SourceDescription = "";
		public string Product = "";
		public double ProductParameter = double.NaN;

		/// <summary>Product names, one per data array. A name that is already present is stored with a _n suffix.</summary>
		public List<string> Products = new List<string>();
		public List<string> Units = new List<string>();
		public List<float[,]> Data = new List<float[,]>();

		/// <summary>How far the declared size puts the north-east corner from the given one, in metres.</summary>
		public double CornerErrorM = double.NaN;
		public List<string> Warnings = new List<string>();

		/// <summary>Cell-centre coordinates.</summary>
		public double[] CellCenterLatLon(int x, int y)
		{
			return Projection.Inverse(OriginX + (x + .5) * CellSizeX, OriginY + (y + .5) * CellSizeY);
		}

		/// <summary>Cell indices of a lat-lon, or null when it falls outside the grid.</summary>
		public int[] CellFromLatLon(double lat, double lon)
		{
			double[] xy = Projection.Forward(lat, lon);
			// Math.Floor rather than a cast, so points just west or south of the origin give -1
			// and are rejected instead of landing in cell 0.
			int x = (int) Math.Floor((xy[0] - OriginX) / CellSizeX), y = (int) Math.Floor((xy[1] - OriginY) / CellSizeY);
			return x < 0 || y < 0 || x >= XSize || y >= YSize ? null : new[] {x, y};
		}

		public override string ToString()
		{
			return SensorName + " " + Product + (double.IsNaN(ProductParameter) ? "" : "(" + ProductParameter.ToString(CultureInfo.InvariantCulture) + ")") + " " +
				XSize + "x" + YSize + " cell=" + CellSizeX.ToString("0.###", CultureInfo.InvariantCulture) + "x" + CellSizeY.ToString("0.###", CultureInfo.InvariantCulture) +
				" origin=(" + OriginX.ToString("0.#", CultureInfo.InvariantCulture) + "," + OriginY.ToString("0.#", CultureInfo.InvariantCulture) + ") cornerErr=" +
				CornerErrorM.ToString("0.0", CultureInfo.InvariantCulture) + "m [" + string.Join(",", Products) + "]";
		}

		/// <summary>One layer per cartesian image that has any moments. productRename maps stored quantity names to catalogue names ({"HGHT":"Z"}).</summary>
		public static List<GridLayerData> FromODIM(ODIM file, Dictionary<string, string> productRename = null)
		{
			var list = new List<GridLayerData>();
			// Only NotSupportedException is caught. An image without projdef or corners becomes a
			// file warning and the other images are still read; other exceptions propagate.
			foreach (ODIMCartesianProduct img in file.Images) try
			{
				GridLayerData l = FromODIM(file, img, productRename);
				if (l != null) list.Add(l);
			}
			catch (NotSupportedException x)
			{
				file.Warnings.Add(img.Path + ": " + x.Message);
			}
			return list;
		}

		public static GridLayerData FromODIM(ODIM file, ODIMCartesianProduct img, Dictionary<string, string> productRename = null)
		{
			if (img.Moments.Count == 0 || img.Moments.All(m => m.Data == null)) return null;
			if (string.IsNullOrEmpty(img.ProjDef)) throw new NotSupportedException("no projdef");

			var g = new GridLayerData();
			g.SensorName = file.Source != null ? file.Source.BestName : "ODIM";
			g.SourceDescription = img.Path + " " + img.Product;
			g.Product = img.Product;
			g.ProductParameter = img.ProductParameter;
			g.StartTime = img.StartTime;
			g.EndTime = img.EndTime;
			g.XSize = img.XSize;
			g.YSize = img.YSize;
			g.Projection = new ODIMProjection(img.ProjDef);

			// The layer height plus the site's height above sea level gives the layer's MSL height.
			double lh = img.LayerHeightM;
			// A missing site height counts as 0. When the layer height is missing, AltitudeMSL
			// stays 0.
			if (!double.IsNaN(lh)) g.AltitudeMSL = lh + (double.IsNaN(file.HeightMSL) ? 0 : file.HeightMSL);

			Georeference(g, img);

			// Moments whose rows and columns differ from the image size are skipped without a
			// warning.
			foreach (ODIMMoment mo in img.Moments) if (mo.Data != null && mo.Rows == g.YSize && mo.Columns == g.XSize)
			{
				// ODIM rows run north to south; they are flipped so that y increases northwards.
				var a = new float[g.XSize, g.YSize];
				for (int y = 0; y < g.YSize; y++)
				{
					float[] row = mo.Data[y];
					// With YSize = 4, ODIM row 0 goes to y = 3.
					int yy = g.YSize - 1 - y;
					for (int x = 0; x < g.XSize; x++) a[x, yy] = row[x];
				}
				// Unique names only: two moments with the same quantity must not overwrite each other in by-name lookups.
				string name = mo.Quantity;
				if (productRename != null && productRename.TryGetValue(name, out string renamed)) name = renamed;
				string uniq = name;
				// Renaming happens first, so two quantities mapped to the same name also get
				// suffixes: Z, Z_2, Z_3.
				for (int i = 2; g.Products.Contains(uniq); i++) uniq = name + "_" + i;
				g.Products.Add(uniq);
				g.Units.Add(mo.Units);
				g.Data.Add(a);
			}
			// Null when no moment matched the image size.
			return g.Products.Count > 0 ? g : null;
		}

		// The corners are put through the projection to give origin and cell size, and a grid whose declared size misses the north-east corner by
		// more than half a cell is reported. Where xscale/yscale agree with the corners they are used for the cell size.
		static void Georeference(GridLayerData g, ODIMCartesianProduct img)
		{
			ODIMProjection p = g.Projection;
			if (double.IsNaN(img.LL_Lat) || double.IsNaN(img.LL_Lon) || double.IsNaN(img.UR_Lat) || double.IsNaN(img.UR_Lon)) throw new NotSupportedException("missing corner coordinates (LL/UR)");

			double[] sw = p.Forward(img.LL_Lat, img.LL_Lon), ne = p.Forward(img.UR_Lat, img.UR_Lon);
			bool diag = !double.IsNaN(img.UL_Lat) && !double.IsNaN(img.LR_Lat);
			// Without UL/LR, the grid is taken as a rectangle in projected coordinates spanned by
			// LL and UR.
			double[] nw = diag ? p.Forward(img.UL_Lat, img.UL_Lon) : new[] {sw[0], ne[1]};
			double[] se = diag ? p.Forward(img.LR_Lat, img.LR_Lon) : new[] {ne[0], sw[1]};

			// The cell size from the corners is the average over the two opposite sides.
			double cx = (ne[0] - nw[0] + se[0] - sw[0]) / (2 * g.XSize), cy = (nw[1] - sw[1] + ne[1] - se[1]) / (2 * g.YSize);

			// xscale/yscale are used when both lie within 2 % of the corner-derived sizes.
			double dx = cx, dy = cy;
			// For a geographic projection the corner-derived size in degrees is always used.
			if (!p.IsGeographic && !double.IsNaN(img.XScale) && img.XScale > 0 && !double.IsNaN(img.YScale) && img.YScale > 0)
			{
				// Example: an xscale of 2010 against 2000 from the corners is 0.5 % off and is
				// accepted.
				double ex = Math.Abs(img.XScale - cx) / Math.Abs(cx), ey = Math.Abs(img.YScale - cy) / Math.Abs(cy);
				if (ex < .02 && ey < .02) { dx = img.XScale; dy = img.YScale; }
				else g.Warnings.Add(string.Format(CultureInfo.InvariantCulture, "{0}: xscale/yscale ({1},{2}) disagree with corners ({3:0.###},{4:0.###}); using corner-derived cell size.",
					img.Path, img.XScale, img.YScale, cx, cy));
			}

			g.CellSizeX = dx;
			g.CellSizeY = dy;
			// The origin is the projected LL corner as given, whichever cell size is chosen.
			g.OriginX = sw[0];
			g.OriginY = sw[1];

			// How well the declared size and corners agree: the opposite corner is sw + size.
			double rx = sw[0] + g.XSize * dx - ne[0], ry = sw[1] + g.YSize * dy - ne[1];
			// For geographic grids one degree is taken as 111 km.
			g.CornerErrorM = Math.Sqrt(rx * rx + ry * ry) * (p.IsGeographic ? 111000 : 1);
			// This warns when the error exceeds half the larger cell: with 1000 m cells, above 500
			// m.
			if (g.CornerErrorM > .5 * Math.Max(Math.Abs(dx), Math.Abs(dy)) * (p.IsGeographic ? 111000 : 1))
				g.Warnings.Add(img.Path + ": corner mismatch of " + g.CornerErrorM.ToString("0", CultureInfo.InvariantCulture) + " m — check projdef/corners.");
		}
	}
}
