/*
 * Tests the text swath reader. A header of two-letter keys gives the time, the origin point, the
 * lower-left offset, the cell size, the name, the product and the units. nx and ny then give the
 * size, and numbers follow one grid row per line. The first test goes through FileIngest and
 * checks size, orientation, time and projection. The second test calls SwathASCII.fromText
 * directly and checks its two error messages.
 */
using System;
using System.IO;
using GURU2.Data;
using GURU2.GIS.Projections;
using GURU2.Data.Data_Sources.Grid;
using Xunit;

namespace GURU2.Tests.Data
{
    public class SwathASCIITests
    {
        /// <summary>
        /// ut is in Unix seconds and becomes StartTime. x0 and y0 are metres from the point at
        /// xg/yg, and dx/dy are the cell size in metres.
        /// </summary>
        const string Header = "ut 1700000000\nxg -97.5\nyg 35.25\nzg 400\nx0 -1000\ny0 -500\ndx 250\ndy 250\nsn DOW7\npr DBZ\nun dBZ\n";

        [Fact]
        public void SwathTextBecomesAGridWithRowsBottomUp()
        {
            string dir = Directory.CreateTempSubdirectory().FullName, path = Path.Combine(dir, "dow7_swath.txt");
            try
            {
                // The first text row "1 2 3" is the top, y = 1, and "4 5 -6.5" is y = 0. So cell
                // [2,1] holds 3 and cell [2,0] holds -6.5.
                File.WriteAllText(path, Header + "nx 3\nny 2\n1 2 3\n4 5 -6.5\n");
                GriddedDataset gd = Assert.IsType<GriddedDataset>(Assert.Single(FileIngest.Ingest(path)));
                ProjectedSquareGrid g = Assert.IsType<ProjectedSquareGrid>(Assert.Single(gd.Layers));
                Assert.Equal("DOW7", g.RadarInfo.Name);
                Assert.Equal(new[] { 3, 2 }, new[] { g.X_Dimension, g.Y_Dimension });
                Assert.Equal(250.0, g.X_CellSize);
                Assert.Equal("DBZ", Assert.Single(g.Products));
                // The first text row is the top of the grid.
                Assert.Equal(3f, g.Data[0][2, 1]);
                Assert.Equal(-6.5f, g.Data[0][2, 0]);
                Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20), g.StartTime);
                // The lower-left corner is x0, y0 metres from the origin point on its own meridian.
                Assert.Equal(-97.5, Assert.IsType<TransverseMercator>(g.GeographicProjection).LongitudeOrigin);
                Assert.Equal(-1000.0, g.OriginCoordinates[0], 6);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void RejectsMissingSizeAndShortData()
        {
            // Data with no nx/ny lines fails before any values are read.
            Assert.Equal("Swath size not defined!", Assert.Throws<Exception>(() => SwathASCII.fromText(Header + "1 2 3\n")).Message);
            // A 3 × 2 swath needs six values; only three are given.
            Assert.Equal("Data does not match the swath size!", Assert.Throws<Exception>(() => SwathASCII.fromText(Header + "nx 3\nny 2\n1 2 3\n")).Message);
        }
    }
}
