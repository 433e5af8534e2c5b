using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using GURU.Core.IO.Files;
using GURU2.Data;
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
            BE(s, 0, 4); // the decoder does not check CRCs
        }

        // A 3 x 2 greyscale PNG of 16-bit codes; row 0 Sub-filtered, row 1 Up-filtered.
        static byte[] Png(ushort[,] codes, byte depth = 16)
        {
            MemoryStream raw = new MemoryStream();
            byte[] prev = new byte[6];
            for (int y = 0; y < 2; y++)
            {
                byte[] row = new byte[6];
                for (int x = 0; x < 3; x++) { row[2 * x] = (byte)(codes[x, y] >> 8); row[2 * x + 1] = (byte)codes[x, y]; }
                raw.WriteByte((byte)(y == 0 ? 1 : 2));
                for (int i = 0; i < 6; i++) raw.WriteByte((byte)(row[i] - (y == 0 ? (i >= 2 ? row[i - 2] : 0) : prev[i])));
                prev = row;
            }
            MemoryStream z = new MemoryStream();
            using (ZLibStream zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw.ToArray());
            MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            MemoryStream ihdr = new MemoryStream();
            BE(ihdr, 3, 4); BE(ihdr, 2, 4); ihdr.WriteByte(depth); ihdr.WriteByte(0); ihdr.WriteByte(0); ihdr.WriteByte(0); ihdr.WriteByte(0);
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Section(Stream s, int number, Action<Stream> body)
        {
            MemoryStream b = new MemoryStream();
            body(b);
            BE(s, b.Length + 5, 4); s.WriteByte((byte)number); b.WriteTo(s);
        }

        // An MRMS message (discipline 209) on a 3 x 2 lat/lon grid from 55N 230E in 0.01 deg steps.
        static MemoryStream Message(ushort drsTemplate, string end)
        {
            ushort[,] codes = { { 235, 1000 }, { 65535, 7 }, { 0, 300 } };
            MemoryStream m = new MemoryStream();
            m.Write(Encoding.ASCII.GetBytes("GRIB")); m.WriteByte(0); m.WriteByte(0); m.WriteByte(209); m.WriteByte(2); BE(m, 0, 8);
            Section(m, 1, b => { BE(b, 161, 2); BE(b, 0, 2); b.WriteByte(2); b.WriteByte(1); b.WriteByte(1); BE(b, 2024, 2); b.Write(new byte[] { 5, 6, 20, 30, 0, 0, 1 }); });
            Section(m, 3, b =>
            {
                b.WriteByte(0); BE(b, 6, 4); b.WriteByte(0); b.WriteByte(0); BE(b, 0, 2);
                b.WriteByte(6); b.WriteByte(0); BE(b, 0, 4); b.WriteByte(0); BE(b, 0, 4); b.WriteByte(0); BE(b, 0, 4);
                BE(b, 3, 4); BE(b, 2, 4); BE(b, 0, 4); BE(b, 1000000, 4);
                BE(b, 55000000, 4); BE(b, 230000000, 4); b.WriteByte(48); BE(b, 54990000, 4); BE(b, 230020000, 4); BE(b, 10000, 4); BE(b, 10000, 4); b.WriteByte(0);
            });
            Section(m, 4, b => { BE(b, 0, 2); BE(b, 0, 2); b.Write(new byte[25]); });
            Section(m, 5, b => { BE(b, 6, 4); BE(b, drsTemplate, 2); BE(b, BitConverter.SingleToInt32Bits(-10f), 4); BE(b, 0, 2); BE(b, 1, 2); b.WriteByte(16); b.WriteByte(0); });
            Section(m, 6, b => b.WriteByte(255));
            Section(m, 7, b => b.Write(Png(codes)));
            m.Write(Encoding.ASCII.GetBytes(end));
            m.Position = 8; BE(m, m.Length, 8);
            return m;
        }

        [Fact]
        public void ReadsGridAndPngPackedCodes()
        {
            MRMSGRIB2 g = new MRMSGRIB2(Message(41, "7777"), MRMSGRIB2.GetProductInfo("MRMS-field")[0]);
            Assert.Equal(GRIB2Discipline.MRMS, g.Discipline);
            Assert.Equal(3u, g.GridDefinitionSection.ParallelPointCount);
            Assert.Equal(2u, g.GridDefinitionSection.MeridianPointCount);
            Assert.Equal(55.0, g.GridDefinitionSection.Latitude1);
            Assert.Equal(-130.0, g.GridDefinitionSection.Longitude1);
            Assert.Equal(1, g.DataRepresentationSection.SignedDecimalScaleFactor);
            GrayscalePNG png = g.DataSection.Data;
            Assert.Equal(2, png.BytesPerPixel);
            Assert.Equal(new byte[] { 0, 235, 255, 255, 0, 0 }, png.ImageData2D[0]);
            Assert.Equal(new byte[] { 3, 232, 0, 7, 1, 44 }, png.ImageData2D[1]);
        }

        [Fact]
        public void RejectsTruncatedMessageOtherPackingAndWrongBitDepth()
        {
            MRMSProduct p = MRMSGRIB2.GetProductInfo("MRMS-field")[0];
            Assert.Equal("grib2 eof not found", Assert.Throws<Exception>(() => new MRMSGRIB2(Message(41, "7776"), p)).Message);
            Assert.Throws<NotSupportedException>(() => new MRMSGRIB2(Message(40, "7777"), p));
            Assert.Throws<InvalidDataException>(() => new GrayscalePNG(Png(new ushort[3, 2]), 8));
        }
    }
}
