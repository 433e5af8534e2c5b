using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GURU2.Data
{
	/// <summary>
	/// Partitions gridded layers into datasets: layers with the same projection, grid size, cell size, origin and start time belong together.
	/// </summary>
	public static class GridVolumeBuilder
	{
		/// <summary>
		/// One list of layers per distinct grid, each ordered by ascending height.
		/// </summary>
		public static List<List<GridLayerData>> PlanGriddedDatasets(IEnumerable<GridLayerData> layers)
		{
			// Cell sizes are rounded to 0.001 and origins to 0.1 projected units, so projection
			// rounding noise does not split a grid; start times must match to the tick. OrderBy is
			// stable, so layers at one height keep their input order.
			return layers
				.GroupBy(l => string.Join("|", l.Projection.ProjDef, l.XSize, l.YSize, Math.Round(l.CellSizeX, 3).ToString(CultureInfo.InvariantCulture), Math.Round(l.CellSizeY, 3).ToString(CultureInfo.InvariantCulture),
					Math.Round(l.OriginX, 1).ToString(CultureInfo.InvariantCulture), Math.Round(l.OriginY, 1).ToString(CultureInfo.InvariantCulture), l.StartTime.Ticks))
				.Select(g => g.OrderBy(l => l.AltitudeMSL).ToList()).ToList();
		}
	}
}
