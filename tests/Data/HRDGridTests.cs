/*
 * Writes a hurricane research sweep file in memory and checks that the ingest turns it into one
 * grid on an azimuthal equidistant projection centred on the reference point in its header.
 * Records are framed by their byte length written before and after, 256 for the header and 2 for
 * each row of one-byte codes. A second test feeds zero dimensions and zero cell size straight to
 * the reader and checks the error messages.
 */
using System;
using System.IO;
using System.Text;
using GURU2.Data;
using GURU2.GIS.Projections;
using Xunit;

namespace GURU2.Tests.Data
{
    public class HRDGridTests
    {
        static void BE(Stream s, long v, int bytes)
        {
            // Writes the low bytes of v, most significant first.
            for (int i = bytes - 1; i >= 0; i--) s.WriteByte((byte)(v >> (8 * i)));
        }

        static void F(Stream s, float f) { BE(s, BitConverter.SingleToInt32Bits(f), 4); }

        static void Chars(Stream s, string text, int length)
        {
            // Pads with spaces and writes exactly length bytes, cutting longer text.
            s.Write(Encoding.ASCII.GetBytes(text.PadRight(length)), 0, length);
        }

        // A 2 x 2 sweep of flight 240601I1 with 2 km cells: codes 104 and 1 (missing) on the bottom
        // row, 64 and 84 on the top, i.e. 20 dBZ, none, 0 and 10 dBZ.
        static MemoryStream Sweep(int xdim, float scale)
        {
            MemoryStream m = new MemoryStream();
            BE(m, 256, 4); Chars(m, "HRD", 4); Chars(m, "240601I1", 8); Chars(m, "TEST", 12); Chars(m, "LF", 4);
            Chars(m, "test sweep", 32); Chars(m, "", 32); Chars(m, "", 28);
            // xdim is the row length; the rejection test sets it to 0 while still writing 2-byte
            // rows.
            BE(m, xdim, 4); BE(m, 2, 4); BE(m, 1, 4);
            for (int i = 0; i < 7; i++) BE(m, 0, 4);
            // 3600 s after midnight on the flight date 240601 gives the StartTime of 01:00; then
            // latitude, longitude and the x and y cell size in km.
            F(m, 3600); F(m, 3660); F(m, 25.5f); F(m, -80.25f); F(m, scale); F(m, scale);
            for (int i = 0; i < 18; i++) F(m, 0);
            // Closes the 256-byte header, then the top row record (64, 84).
            BE(m, 256, 4); BE(m, 2, 4); BE(m, (64 << 8) | 84, 2);
            // The bottom row record comes last.
            BE(m, 2, 4); BE(m, 2, 4); BE(m, (104 << 8) | 1, 2);
            BE(m, 2, 4);
            m.Position = 0;
            return m;
        }

        [Fact]
        public void SweepBecomesAGridCentredOnItsReferencePoint()
        {
            string dir = Directory.CreateTempSubdirectory().FullName, path = Path.Combine(dir, "240601I1_LF.swp");
            try
            {
                File.WriteAllBytes(path, Sweep(2, 2f).ToArray());
                GriddedDataset gd = Assert.IsType<GriddedDataset>(Assert.Single(FileIngest.Ingest(path)));
                ProjectedSquareGrid g = Assert.IsType<ProjectedSquareGrid>(Assert.Single(gd.Layers));
                Assert.Equal("NOAA P3 LF", g.RadarInfo.Name);
                Assert.Equal(new DateTime(2024, 6, 1, 1, 0, 0), g.StartTime);
                Assert.Equal(new[] { 2, 2 }, new[] { g.X_Dimension, g.Y_Dimension });
                Assert.Equal(2000.0, g.X_CellSize);
                // Cell (0, 0) is the first code of the bottom row, 104.
                Assert.Equal(20f, g.Data[0][0, 0]);
                Assert.Equal(float.NegativeInfinity, g.Data[0][1, 0]);
                Assert.Equal(10f, g.Data[0][1, 1]);
                // The header gives no offsets, so the grid is centred on 25.5N 80.25W.
                Assert.IsType<AzimuthalEquidistant>(g.GeographicProjection);
                Assert.Equal(25.5, g.RadarInfo.Latitude);
                // Two 2000 m cells either side of the centre put the origin at -2000 m on both
                // axes.
                Assert.Equal(new[] { -2000.0, -2000.0 }, g.OriginCoordinates);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void RejectsBadDimensionsAndCellSize()
        {
            Assert.StartsWith("HRD grid has invalid dimensions", Assert.Throws<Exception>(() => new HRDGrid(Sweep(0, 2f), 0)).Message);
            Assert.StartsWith("HRD grid has invalid cell size", Assert.Throws<Exception>(() => new HRDGrid(Sweep(2, 0f), 0)).Message);
        }
    }
}
