/*
 * Builds shapefile and dBase III bytes by hand and reads them through Shapefile and DBFTable. The
 * tests check point features with their attribute rows, a malformed polyline, a file mixing null,
 * multipoint, PolylineZ and point records, a merge written back through ToStream and reread, and
 * splitting a polyline at the dateline. Most hand-built files start from the 100 header bytes of
 * an empty PointShp file, patched in place where the file length or shape type must differ.
 */
using System;
using System.IO;
using System.Text;
using GURU2.Data.Metadata;
using GURU2.GIS;
using Xunit;

namespace GURU2.Tests.GIS
{
    public class ShapefileTests
    {
        /// <summary>
        /// Shapefile file and record headers are big-endian while BinaryWriter writes
        /// little-endian, so those fields go through this helper.
        /// </summary>
        private static void BE(BinaryWriter w, int v)
        {
            w.Write(new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });
        }

        // A point shapefile: 100-byte header, then one 28-byte record per point.
        private static byte[] PointShp(double[][] points)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // File code 9994 and five unused ints, then the file length in 16-bit words: two
            // points give (100 + 56) / 2 = 78.
            BE(w, 9994);
            for (int i = 0; i < 5; i++) BE(w, 0);
            BE(w, (100 + 28 * points.Length) / 2);
            // Version and shape type are little-endian.
            w.Write(1000);
            w.Write((int)ShapeIdentifier.Point);
            // A fixed bounding box from (-98, 35) to (-95, 37) whatever the points are; the Z and
            // M ranges are zero.
            w.Write(-98.0); w.Write(35.0); w.Write(-95.0); w.Write(37.0);
            for (int i = 0; i < 4; i++) w.Write(0.0);
            for (int i = 0; i < points.Length; i++)
            {
                // Record numbers start at 1; a content length of 10 words is the 20 bytes of type
                // plus X and Y.
                BE(w, i + 1);
                BE(w, 10);
                w.Write((int)ShapeIdentifier.Point);
                w.Write(points[i][0]);
                w.Write(points[i][1]);
            }
            return ms.ToArray();
        }

        // A dBase III table with a 10-character NAME and a 6-digit POP column.
        private static byte[] Dbf(string[] names, int[] pops)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write((byte)3); w.Write((byte)124); w.Write((byte)5); w.Write((byte)9);
            w.Write((uint)names.Length);
            // Header length 97 is the 32-byte header, two 32-byte field descriptors and the 0x0D
            // terminator; each record is 17 bytes, a deletion flag then 10 + 6.
            w.Write((ushort)(32 + 2 * 32 + 1));
            w.Write((ushort)(1 + 10 + 6));
            w.Write(new byte[20]);
            foreach (var f in new[] { ("NAME", 'C', 10), ("POP", 'N', 6) })
            {
                byte[] name = new byte[11];
                Encoding.ASCII.GetBytes(f.Item1).CopyTo(name, 0);
                // Descriptor: an 11-byte zero-padded name, the type letter, four zero bytes, the
                // length, zero decimals and 14 reserved bytes, 32 bytes in all.
                w.Write(name); w.Write((byte)f.Item2); w.Write(0); w.Write((byte)f.Item3); w.Write((byte)0);
                w.Write(new byte[14]);
            }
            w.Write((byte)0x0D);
            for (int i = 0; i < names.Length; i++)
                w.Write(Encoding.ASCII.GetBytes(" " + names[i].PadRight(10) + pops[i].ToString().PadLeft(6)));
            // 0x1A ends the file.
            w.Write((byte)0x1A);
            return ms.ToArray();
        }

        [Fact]
        public void ReadsAFeatureAndItsAttribute()
        {
            string dir = Path.Combine(Path.GetTempPath(), "guru2-shp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // The .shp and .dbf share the base name towns.
                File.WriteAllBytes(Path.Combine(dir, "towns.shp"), PointShp(new[] { new[] { -97.44, 35.22 }, new[] { -95.99, 36.15 } }));
                File.WriteAllBytes(Path.Combine(dir, "towns.dbf"), Dbf(new[] { "Norman", "Tulsa" }, new[] { 128026, 413066 }));

                Shapefile shp = new Shapefile(File.OpenRead(Path.Combine(dir, "towns.shp")));
                DBFTable dbf = new DBFTable(Path.Combine(dir, "towns.dbf"));

                Assert.Equal(ShapeIdentifier.Point, shp.ShapeType);
                Assert.Equal(2, shp.Features.Count);
                SPoint tulsa = (SPoint)shp.Features[1];
                // Record numbers are 1-based, so the matching dBase row is the number minus 1.
                Assert.Equal(2, tulsa.GetRecordNumber());
                Assert.Equal(-95.99, tulsa.X);
                Assert.Equal(36.15, tulsa.Y);

                Assert.Equal(2u, dbf.RecordCount);
                Assert.Equal("NAME", dbf.Columns[0].FieldName);
                Assert.Equal("Tulsa", dbf.Records[tulsa.GetRecordNumber() - 1].Values[0]);
                // The numeric column is read back as a float.
                Assert.Equal(413066f, dbf.Records[1].Values[1]);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void PolylineRecordClaimingMorePointsThanItHoldsIsRejected()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // Starts from an empty point file's header, then patches the file length at byte 24 to
            // (100 + 8 + 44) / 2 = 76 and the shape type at byte 32.
            w.Write(PointShp(new double[0][]), 0, 100);
            ms.Position = 24; BE(w, (100 + 8 + 44) / 2);
            ms.Position = 32; w.Write((int)ShapeIdentifier.Polyline);
            ms.Position = 100;
            // Record 1's content is 22 words, 44 bytes: type, bounding box, part count and point
            // count.
            BE(w, 1); BE(w, 22);
            w.Write((int)ShapeIdentifier.Polyline);
            for (int i = 0; i < 4; i++) w.Write(0.0);
            // One part and 1000 points are claimed, but the stream ends here, so construction
            // throws InvalidDataException.
            w.Write(1); w.Write(1000);
            ms.Position = 0;

            Assert.Throws<InvalidDataException>(() => new Shapefile(ms));
        }

        [Fact]
        public void NullUnsupportedAndMeasuredRecordsAreSkippedAndTheLayerKeepsItsStyle()
        {
            // Records: a null shape, a multipoint, a PolylineZ with its M range and values, then a point.
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(PointShp(new double[0][]), 0, 100);
            double[][] contents =
            {
                new double[0],
                new double[] { -98, 35, -98, 35, 1, -98, 35 },
                new double[] { -98, 35, -97, 36, 1, 2, 0, -98, 35, -97, 36, 1, 2, 1, 2, 5, 6, 5, 6 },
                new double[] { -95.99, 36.15 }
            };
            ShapeIdentifier[] types = { ShapeIdentifier.NullShape, ShapeIdentifier.MultiPoint, ShapeIdentifier.PolylineZ, ShapeIdentifier.Point };
            // How many values after the bounding box are written as ints: the multipoint's point
            // count, and the PolylineZ's part count, point count and one part index.
            int[] counts = { 0, 1, 3, 0 };
            for (int r = 0; r < 4; r++)
            {
                BE(w, r + 1);
                // Content length in words is four type bytes plus 8 per double, less 4 per int;
                // the PolylineZ gives (4 + 152 - 12) / 2 = 72, the null record 2 and the point 10.
                BE(w, (4 + 8 * contents[r].Length - 4 * counts[r]) / 2);
                w.Write((int)types[r]);
                for (int i = 0; i < contents[r].Length; i++)
                    if (i >= 4 && i < 4 + counts[r]) w.Write((int)contents[r][i]); else w.Write(contents[r][i]);
            }
            string path = Path.Combine(Path.GetTempPath(), "guru2-" + Guid.NewGuid().ToString("N") + ".shp");
            File.WriteAllBytes(path, ms.ToArray());
            try
            {
                Shapefile shp = new Shapefile(path, default(MapType), System.Drawing.Color.Red, 2f, 1f, 0.5f, 1000, 5000);
                // All four records keep their slot, so index 3 is the trailing point.
                Assert.Equal(4, shp.Features.Count);
                // Values 13 and 14 of the PolylineZ row are its Z values; the M range and M values
                // follow them.
                Assert.Equal(new[] { 1.0, 2.0 }, new[] { ((SPointZ)((PolylineZ)shp.Features[2]).Points[0]).Z, ((SPointZ)((PolylineZ)shp.Features[2]).Points[1]).Z });
                Assert.Equal(-95.99, ((SPoint)shp.Features[3]).X);
                Assert.Equal(new[] { 2f, 1f, 0.5f }, new[] { shp.Thickness, shp.Border, shp.DrawingDepth });
                Assert.Equal(new[] { 1000.0, 5000.0 }, new[] { shp.MinScale, shp.MaxScale });
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void MergedLayerWithANullRecordTakesTheOtherBoundsAndWritesEveryRecordBack()
        {
            // The other layer holds a null record, then a point west and north of this layer.
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(PointShp(new double[0][]), 0, 100);
            // The length is (100 + 12 + 28) / 2 = 70: the null record is 8 header bytes plus its
            // 4-byte type, and the point is 8 plus 20.
            ms.Position = 24; BE(w, (100 + 12 + 28) / 2);
            ms.Position = 100;
            BE(w, 1); BE(w, 2); w.Write((int)ShapeIdentifier.NullShape);
            BE(w, 2); BE(w, 10); w.Write((int)ShapeIdentifier.Point); w.Write(-100.0); w.Write(38.0);
            ms.Position = 0;
            // This layer holds one point inside the fixed header box (-98, 35)..(-95, 37).
            Shapefile shp = new Shapefile(new MemoryStream(PointShp(new[] { new[] { -97.44, 35.22 } })));

            shp.Merge(new Shapefile(ms));

            // The fixed box widened by the other layer's point at (-100, 38).
            Assert.Equal(new[] { -100.0, 35.0, -95.0, 38.0 }, new[] { shp.MinX, shp.MinY, shp.MaxX, shp.MaxY });
            // Writing out and reading back keeps all three records in order, the null one
            // included.
            Shapefile back = new Shapefile(shp.ToStream());
            Assert.Equal(3, back.Features.Count);
            Assert.Equal(ShapeIdentifier.NullShape, back.Features[1].GetShapeType());
            Assert.Equal(-100.0, ((SPoint)back.Features[2]).X);
        }

        [Fact]
        public void DatelineSplitKeepsEveryVertexOfEachPart()
        {
            SPoint P(double x, double y) => new SPoint { X = x, Y = y };
            // Part 0 starts at vertex 0 and part 1 at vertex 2, so the parts are (-179, -178) and
            // (179).
            Polyline line = new Polyline
            {
                Points = new System.Collections.Generic.List<SPoint> { P(-179, 10), P(-178, 11), P(179, 12) },
                PartIndices = new System.Collections.Generic.List<int> { 0, 2 },
                NumParts = 2, NumPoints = 3, MinX = -179, MaxX = 179
            };

            // halves[0] must hold both vertices of the first part, and halves[1] the single vertex
            // of the second.
            Feature[] halves = line.SplitDateline();

            Assert.Equal(new[] { -179.0, -178.0 }, Array.ConvertAll(halves[0].GetPoints(), x => x.X));
            Assert.Equal(new[] { 179.0 }, Array.ConvertAll(halves[1].GetPoints(), x => x.X));
        }
    }
}
