/*
 * Builds MRMS GRIB2 messages by hand, each with a lat/lon grid and PNG-packed 16-bit codes, and
 * checks the decoded grid, its rows flipped to run from the south and its origin at a cell corner.
 * Section() frames each section body with its length and number, Png() filters and zlib-compresses
 * rows into a greyscale PNG, and Message() puts sections 1 to 7 in order, adds the end marker and
 * patches the total length. An archive package wraps a full-size message with its manifest. Other
 * tests check a bad end marker, other packing, a wrong PNG bit depth and a bitmap section that
 * must be skipped.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using GURU.Core.IO.Files;
using GURU2.Data;
using GURU2.Data.DataSources;
using Xunit;

namespace GURU2.Tests.Data
{
    public class MRMSGRIB2Tests
    {
        static void BE(Stream s, long v, int bytes)
        {
            for (int i = bytes - 1; i >= 0; i--) s.WriteByte((byte)(v >> (8 * i)));
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            BE(s, data.Length, 4);
            s.Write(Encoding.ASCII.GetBytes(type), 0, 4);
            s.Write(data, 0, data.Length);
            // Each chunk ends with four zero CRC bytes.
            BE(s, 0, 4); // the decoder does not check CRCs
        }

        // A w x h greyscale PNG of 16-bit codes; row 0 Sub-filtered, the others Up-filtered.
        static byte[] Png(int w, int h, Func<int, int, ushort> code, byte depth = 16)
        {
            MemoryStream raw = new MemoryStream();
            byte[] prev = new byte[2 * w];
            for (int y = 0; y < h; y++)
            {
                byte[] row = new byte[2 * w];
                for (int x = 0; x < w; x++) { row[2 * x] = (byte)(code(x, y) >> 8); row[2 * x + 1] = (byte)code(x, y); }
                raw.WriteByte((byte)(y == 0 ? 1 : 2));
                // With 2 bytes per pixel, Sub takes away the byte two to the left and Up the byte
                // above, wrapping in a byte.
                for (int i = 0; i < 2 * w; i++) raw.WriteByte((byte)(row[i] - (y == 0 ? (i >= 2 ? row[i - 2] : 0) : prev[i])));
                prev = row;
            }
            MemoryStream z = new MemoryStream();
            using (ZLibStream zs = new ZLibStream(z, CompressionLevel.Fastest, true)) raw.WriteTo(zs);
            MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            MemoryStream ihdr = new MemoryStream();
            // Colour type 0 is greyscale; the depth written here can differ from what the reader
            // is told.
            BE(ihdr, w, 4); BE(ihdr, h, 4); ihdr.WriteByte(depth); ihdr.WriteByte(0); ihdr.WriteByte(0); ihdr.WriteByte(0); ihdr.WriteByte(0);
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Section(Stream s, int number, Action<Stream> body)
        {
            MemoryStream b = new MemoryStream();
            body(b);
            // The section length counts its own 4 bytes and the section number.
            BE(s, b.Length + 5, 4); s.WriteByte((byte)number); b.WriteTo(s);
        }

        // An MRMS message (discipline 209) on a w x h lat/lon grid from 55N 230E in 0.01 deg steps,
        // codes 235 1000 / 65535 7 / 0 300 in its top-left 3 x 2 corner and 0 elsewhere.
        static MemoryStream Message(ushort drsTemplate, string end, int w = 3, int h = 2, byte[] bitmap = null)
        {
            ushort[,] codes = { { 235, 1000 }, { 65535, 7 }, { 0, 300 } };
            MemoryStream m = new MemoryStream();
            // Discipline 209, edition 2 and an 8-byte total length patched once the message is
            // done.
            m.Write(Encoding.ASCII.GetBytes("GRIB")); m.WriteByte(0); m.WriteByte(0); m.WriteByte(209); m.WriteByte(2); BE(m, 0, 8);
            // Reference time 2024-05-06 20:30, which becomes StartTime rather than the date in the
            // package name.
            Section(m, 1, b => { BE(b, 161, 2); BE(b, 0, 2); b.WriteByte(2); b.WriteByte(1); b.WriteByte(1); BE(b, 2024, 2); b.Write(new byte[] { 5, 6, 20, 30, 0, 0, 1 }); });
            Section(m, 3, b =>
            {
                b.WriteByte(0); BE(b, w * h, 4); b.WriteByte(0); b.WriteByte(0); BE(b, 0, 2);
                b.WriteByte(6); b.WriteByte(0); BE(b, 0, 4); b.WriteByte(0); BE(b, 0, 4); b.WriteByte(0); BE(b, 0, 4);
                // Angles are in millionths of a degree.
                BE(b, w, 4); BE(b, h, 4); BE(b, 0, 4); BE(b, 1000000, 4);
                // The first point is the north-west corner; the last point lies h - 1 steps south
                // and w - 1 steps east.
                BE(b, 55000000, 4); BE(b, 230000000, 4); b.WriteByte(48); BE(b, 55000000 - 10000 * (h - 1), 4); BE(b, 230000000 + 10000 * (w - 1), 4); BE(b, 10000, 4); BE(b, 10000, 4); b.WriteByte(0);
            });
            Section(m, 4, b => { BE(b, 0, 2); BE(b, 0, 2); b.Write(new byte[25]); });
            // Reference value -10 with decimal scale 1 gives value = (code - 10) / 10, so code 235
            // is 22.5 and 300 is 29.
            Section(m, 5, b => { BE(b, w * h, 4); BE(b, drsTemplate, 2); BE(b, BitConverter.SingleToInt32Bits(-10f), 4); BE(b, 0, 2); BE(b, 1, 2); b.WriteByte(16); b.WriteByte(0); });
            // 255 means no bitmap; 0 means a bitmap follows.
            Section(m, 6, b => { b.WriteByte(bitmap == null ? (byte)255 : (byte)0); if (bitmap != null) b.Write(bitmap); });
            Section(m, 7, b => b.Write(Png(w, h, (x, y) => x < 3 && y < 2 ? codes[x, y] : (ushort)0)));
            // "7777" ends the message; the truncation test writes "7776".
            m.Write(Encoding.ASCII.GetBytes(end));
            m.Position = 8; BE(m, m.Length, 8);
            return m;
        }

        // A package as MRMSArchiver names and writes it, holding one full-size CONUS message.
        static string Package(string dir, string time)
        {
            string path = Path.Combine(dir, "GPK.MRMS-field." + time + ".zip");
            using (ZipArchive za = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // Full-size 7000 x 3500 grid with codes only in its top-left corner.
                using (Stream e = za.CreateEntry("ReflectivityAtLowestAltitude.grib2").Open()) Message(41, "7777", 7000, 3500).WriteTo(e);
                using (StreamWriter w = new StreamWriter(za.CreateEntry("guru-pk.txt").Open()))
                    w.Write("[GURU-PK]\r\nVRSN 1\r\nFRMT MRMS-field\r\nSNSR MRMS-field\r\nDATA ReflectivityAtLowestAltitude.grib2\r\n");
            }
            return path;
        }

        [Fact]
        public void ArchivePackageBecomesACroppedGridUnderItsCollection()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            try
            {
                DataFile df = new DataFile(Package(dir, "20240605_2030"));
                Assert.Equal(FileFormat.GURU_PK, df.Format);
                Assert.Equal("MRMS-field", df.SensorName);
                // A package two minutes later gets the same sensor name, so both fall under one
                // collection.
                Assert.Equal(df.SensorName, new DataFile(Package(dir, "20240605_2032")).SensorName);

                GriddedDataset gd = Assert.IsType<GriddedDataset>(Assert.Single(FileIngest.Ingest(df)));
                ProjectedSquareGrid g = Assert.IsType<ProjectedSquareGrid>(Assert.Single(gd.Layers));
                Assert.Equal(new[] { 7000, 3500 }, new[] { g.X_Dimension, g.Y_Dimension });
                Assert.Equal("Reflectivity", Assert.Single(g.Products));
                Assert.Equal(new DateTime(2024, 5, 6, 20, 30, 0), g.StartTime);
                // Rows are flipped to run from the south: the first message row is the top one.
                Assert.Equal(22.5f, g.Data[0][0, 3499]);
                Assert.Equal(29f, g.Data[0][2, 3498]);
                // Longitude 230 is -130, and the south row is at 55 - 0.01 * 3499 = 20.01; half a
                // step off gives the corner.
                Assert.Equal(-130.005, g.OriginCoordinates[0], 6);
                Assert.Equal(20.005, g.OriginCoordinates[1], 6);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void RejectsTruncatedMessageOtherPackingAndWrongBitDepth()
        {
            MRMSProduct p = MRMSGRIB2.GetProductInfo("MRMS-field")[0];
            Assert.Equal("grib2 eof not found", Assert.Throws<Exception>(() => new MRMSGRIB2(Message(41, "7776"), p)).Message);
            // Template 40 is a packing other than PNG.
            Assert.Throws<NotSupportedException>(() => new MRMSGRIB2(Message(40, "7777"), p));
            // A 16-bit PNG given to a reader expecting 8 bits.
            Assert.Throws<InvalidDataException>(() => new GrayscalePNG(Png(3, 2, (x, y) => 0), 8));
        }

        [Fact]
        public void BitmapInTheMessageIsSkippedBeforeTheDataSection()
        {
            MRMSGRIB2 g = new MRMSGRIB2(Message(41, "7777", bitmap: new byte[] { 0xFF }), MRMSGRIB2.GetProductInfo("MRMS-field")[0]);
            Assert.Equal(new byte[] { 0xFF }, g.BitmapSection.BitmapData);
            Assert.NotNull(g.DataSection.Data);
        }
    }
}
