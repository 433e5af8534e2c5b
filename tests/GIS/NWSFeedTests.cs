/*
 * Builds minimal shapefiles and dBase tables in memory and zips them. This checks how the warning
 * and storm-report monitors turn archives into geometry. Shp and Dbf are internal, so
 * FeedMonitorTests can reuse them to build the feeds it serves. Each test also feeds a broken
 * archive and checks that it throws while the geometry already built stays in place.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using GURU2.GIS;
using GURU2.Rendering;
using Xunit;

namespace GURU2.Tests.GIS
{
    // The monitors' outlines and labels are shared with FeedMonitorTests.
    [Collection("Shared settings")]
    public class NWSFeedTests
    {
        /// <summary>
        /// BinaryWriter writes little-endian, but the shapefile header and record headers use
        /// big-endian integers, so those are written byte by byte.
        /// </summary>
        private static void BE(BinaryWriter w, int v)
        {
            w.Write(new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });
        }

        // A shapefile of one-ring polygons (shape type 5), or of points (type 1) when each ring has one point.
        internal static byte[] Shp(double[][][] shapes)
        {
            MemoryStream body = new MemoryStream();
            BinaryWriter b = new BinaryWriter(body);
            // The first shape decides the type for the whole file. A single-point first shape
            // makes every record a point record.
            bool points = shapes[0].Length == 1;
            for (int i = 0; i < shapes.Length; i++)
            {
                double[][] ring = shapes[i];
                BE(b, i + 1);
                // Content length is counted in 16-bit words. A point is 4 + 16 = 20 bytes, or 10
                // words. A polygon is 44 + 4 bytes of fixed fields plus 16 per vertex, so a
                // 5-vertex ring gives (48 + 80) / 2 = 64 words.
                BE(b, points ? 10 : (44 + 4 + 16 * ring.Length) / 2);
                b.Write(points ? 1 : 5);
                if (!points)
                {
                    // The bounding box is left as zeros. There is one part, with its vertex count
                    // and a part index of 0.
                    for (int k = 0; k < 4; k++) b.Write(0.0);
                    b.Write(1); b.Write(ring.Length); b.Write(0);
                }
                foreach (double[] p in ring) { b.Write(p[0]); b.Write(p[1]); }
            }
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // 9994 is the shapefile file code, followed by five unused integers. The file length,
            // in words, covers the 100-byte header plus all records.
            BE(w, 9994);
            for (int i = 0; i < 5; i++) BE(w, 0);
            BE(w, (int)(100 + body.Length) / 2);
            // The version and the shape type are little-endian, unlike the fields before them.
            w.Write(1000);
            w.Write(points ? 1 : 5);
            // Eight doubles of zero stand for the file's x, y, z and m ranges.
            for (int i = 0; i < 8; i++) w.Write(0.0);
            w.Write(body.ToArray());
            return ms.ToArray();
        }

        // A dBase III table of character columns.
        internal static byte[] Dbf(string[] columns, int[] widths, string[][] rows)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            int recordLength = 1;
            foreach (int n in widths) recordLength += n;
            // Version byte 3 is followed by three bytes of last-update date, then the record
            // count.
            w.Write((byte)3); w.Write((byte)126); w.Write((byte)5); w.Write((byte)1);
            w.Write((uint)rows.Length);
            // The header length is 32 fixed bytes, plus 32 per column, plus 1 for the terminator
            // written after the column descriptors.
            w.Write((ushort)(32 + 32 * columns.Length + 1));
            // Each record starts with one deletion-flag byte, then the column widths in order.
            w.Write((ushort)recordLength);
            w.Write(new byte[20]);
            for (int c = 0; c < columns.Length; c++)
            {
                byte[] name = new byte[11];
                Encoding.ASCII.GetBytes(columns[c]).CopyTo(name, 0);
                // A 32-byte column descriptor: an 11-byte zero-padded name, type 'C', four
                // reserved bytes, the width, zero decimals, and 14 reserved bytes.
                w.Write(name); w.Write((byte)'C'); w.Write(0); w.Write((byte)widths[c]); w.Write((byte)0);
                w.Write(new byte[14]);
            }
            w.Write((byte)0x0D);
            foreach (string[] row in rows)
            {
                // A space flag marks the record as not deleted. Each value is padded to its column
                // width.
                w.Write((byte)' ');
                for (int c = 0; c < columns.Length; c++)
                    w.Write(Encoding.ASCII.GetBytes(row[c].PadRight(widths[c])));
            }
            // 0x1A ends the table.
            w.Write((byte)0x1A);
            return ms.ToArray();
        }

        /// <summary>
        /// Writes the archive to a temporary file. A null body leaves that entry out, which is how
        /// the failure cases are built.
        /// </summary>
        private static string Zip(string name, byte[] shp, byte[] dbf)
        {
            string path = Path.Combine(Path.GetTempPath(), "guru2-nws-" + Guid.NewGuid().ToString("N") + ".zip");
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                if (shp != null) using (Stream s = zip.CreateEntry(name + ".shp").Open()) s.Write(shp);
                if (dbf != null) using (Stream s = zip.CreateEntry(name + ".dbf").Open()) s.Write(dbf);
            }
            return path;
        }

        private static T Field<T>(Type type, string name)
        {
            return (T)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        /// <summary>
        /// Places corners evenly on a circle of radius 0.1 degrees around the point, with longitude
        /// first, matching shapefile x, y order. The first vertex is not repeated at the end.
        /// </summary>
        private static double[][] Box(double lat, double lon, int corners)
        {
            double[][] ring = new double[corners][];
            for (int i = 0; i < corners; i++)
                ring[i] = new[] { lon + 0.1 * Math.Cos(i * 2 * Math.PI / corners), lat + 0.1 * Math.Sin(i * 2 * Math.PI / corners) };
            return ring;
        }

        [Fact]
        public void WarningPolygonsAreParsedFromTheArchive()
        {
            string[] cols = { "WFO", "ISSUED", "EXPIRED", "UPDATED", "PHENOM", "GTYPE", "SIG" };
            int[] widths = { 3, 12, 12, 12, 2, 1, 1 };
            // Rows match shapes by position. The tornado warning gets the 7-corner ring, and the
            // two severe warnings get 5 + 6 = 11 vertices. The flood row has SIG "A", a watch.
            string[][] rows =
            {
                new[] { "OUN", "202605011200", "202605011300", "202605011215", "SV", "P", "W" },
                new[] { "OUN", "202605011210", "202605011255", "202605011210", "TO", "P", "W" },
                new[] { "TSA", "202605011100", "202605011700", "202605011100", "FF", "P", "A" },
                new[] { "OUN", "202605011230", "202605011330", "202605011230", "SV", "P", "W" },
            };
            string path = Zip("current_ww", Shp(new[] { Box(35, -97, 5), Box(35.5, -97.5, 7), Box(36, -96, 4), Box(34.5, -98, 6) }),
                Dbf(cols, widths, rows));
            // A server error page saved under a .zip name, which is not a valid archive.
            string page = Path.Combine(Path.GetTempPath(), "guru2-nws-" + Guid.NewGuid().ToString("N") + ".zip");
            File.WriteAllText(page, "<html>502 Bad Gateway</html>");
            string noDbf = Zip("current_ww", Shp(new[] { Box(35, -97, 4) }), null);
            try
            {
                WarningMonitor.ProcessZIP(path);

                GISGeometry4D tornado = Field<GISGeometry4D>(typeof(WarningMonitor), "WW_Geometry_Tornado_Warning");
                GISGeometry4D severe = Field<GISGeometry4D>(typeof(WarningMonitor), "WW_Geometry_SvrTstm_Warning");
                // One closed outline per warning: a line from every vertex; the flood watch is left out.
                Assert.Equal((7, 7), (tornado.VertexCount, tornado.PrimitiveCount));
                Assert.Equal((11, 11), (severe.VertexCount, severe.PrimitiveCount));
                Assert.Null(Field<GISGeometry4D>(typeof(WarningMonitor), "WW_Geometry_FlFlood_Warning"));

                // A bad archive fails (the console's ww-test swallows it) and the outlines drawn stay.
                foreach (string bad in new[] { page, noDbf })
                {
                    Assert.ThrowsAny<Exception>(() => WarningMonitor.ProcessZIP(bad));
                    Assert.Same(tornado, Field<GISGeometry4D>(typeof(WarningMonitor), "WW_Geometry_Tornado_Warning"));
                    Assert.Same(severe, Field<GISGeometry4D>(typeof(WarningMonitor), "WW_Geometry_SvrTstm_Warning"));
                }
            }
            finally
            {
                File.Delete(path); File.Delete(page); File.Delete(noDbf);
            }
        }

        [Fact]
        public void StormReportsAreLabelledByKind()
        {
            // Start-up state: the labels are drawn with the label font.
            Renderer.OpenSans ??= new VectorFont(Path.Combine(AppContext.BaseDirectory, "Resources", "OpenSans.bin"));
            string[] cols = { "VALID", "MAG", "WFO", "TYPECODE", "TYPETEXT" };
            // MAG is 5 wide, so "1.75" and "4.0" fit without cutting.
            int[] widths = { 12, 5, 3, 1, 12 };
            string path = Zip("lsr_24hour", Shp(new[] { new[] { new[] { -97.4, 35.2 } }, new[] { new[] { -96.0, 36.1 } }, new[] { new[] { -98.0, 34.0 } } }),
                Dbf(cols, widths, new[]
                {
                    new[] { "202605011200", "0", "OUN", "T", "TORNADO" },
                    new[] { "202605011300", "1.75", "TSA", "H", "HAIL" },
                    new[] { "202605011400", "4.0", "OUN", "S", "SNOW" },
                }));
            string noShp = Zip("lsr_24hour", null, Dbf(new[] { "VALID" }, new[] { 12 }, new[] { new[] { "202605011200" } }));
            try
            {
                LSRMonitor.ProcessZIP(path);

                // The tornado's VALID time in Unix seconds. The hail report is an hour later, so
                // its UnixTime is noon + 3600.
                uint noon = (uint)(new DateTime(2026, 5, 1, 12, 0, 0) - new DateTime(1970, 1, 1)).TotalSeconds;
                TemporalPlaceLabelGeometry tornado = Field<TemporalPlaceLabelGeometry>(typeof(LSRMonitor), "LSR_Geometry_Tornado");
                TemporalPlaceLabelGeometry hail = Field<TemporalPlaceLabelGeometry>(typeof(LSRMonitor), "LSR_Geometry_Hail");
                // One glyph per drawn character ("T", "H 1.75"), shown for an hour from the report.
                Assert.Equal((1, noon, 3600u), (tornado.VertexCount, tornado.UnixTime, tornado.Duration));
                // "H 1.75" has six characters, but the space draws nothing, leaving five glyphs.
                Assert.Equal((5, noon + 3600, 3600u), (hail.VertexCount, hail.UnixTime, hail.Duration));
                // Snow is drawn in no group.
                Assert.Null(Field<TemporalPlaceLabelGeometry>(typeof(LSRMonitor), "LSR_Geometry_Wind"));
                Assert.Null(Field<TemporalPlaceLabelGeometry>(typeof(LSRMonitor), "LSR_Geometry_Flood"));

                // An archive without its shapes fails (the console's lsr-test swallows it) and the labels stay.
                Assert.ThrowsAny<Exception>(() => LSRMonitor.ProcessZIP(noShp));
                Assert.Same(tornado, Field<TemporalPlaceLabelGeometry>(typeof(LSRMonitor), "LSR_Geometry_Tornado"));
            }
            finally
            {
                File.Delete(path); File.Delete(noShp);
            }
        }
    }
}
