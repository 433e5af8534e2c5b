using System;
using System.IO;
using System.IO.Compression;
using GURU.Core.IO;
using GURU2.Data.DataSources;
using Xunit;

namespace GURU2.Tests.Data
{
    public class MDVFileTests
    {
        static byte[] Zlib(byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            using (ZLibStream z = new ZLibStream(ms, CompressionLevel.Fastest, true))
                z.Write(data, 0, data.Length);
            return ms.ToArray();
        }

        // One 3 x 2 x 2 field on a flat projection (type 8) whose level 0 holds zlib-packed bytes 1..6
        // and level 1 raw bytes behind another cookie; compression_type 0 unless a bad pointer is given.
        static DataFile Mdv(int fieldLen2 = 416, int pointer1 = 0)
        {
            MemoryStream m = new MemoryStream();
            BinaryWriterBE w = new BinaryWriterBE(m);
            int[] master = new int[42];
            master[0] = 1024; master[1] = 14142; master[19] = 1; master[20] = 3; master[21] = 2; master[22] = 2;
            master[24] = 1024; master[25] = 1440;
            foreach (int v in master) w.Write(v);
            w.Write(new byte[21 * 4 + 768]); w.Write(1024);

            int[] field = new int[40];
            field[0] = 416; field[9] = 3; field[10] = 2; field[11] = 2; field[12] = 8; field[15] = 2464; field[27] = pointer1 == 0 ? 0 : 1;
            foreach (int v in field) w.Write(v);
            w.Write(35.5f); w.Write(-97.25f); w.Write(new byte[8 * 4]);
            w.Write(0f); w.Write(1000f); w.Write(1000f); w.Write(500f);
            w.Write(new byte[(8 + 4 + 5) * 4]);
            w.Write(new byte[128]); w.Write(fieldLen2);

            w.Write(1024); w.Write(new byte[1016]); w.Write(1024);

            byte[] packed = Zlib(new byte[] { 1, 2, 3, 4, 5, 6 });
            w.Write(0); w.Write(pointer1 == 0 ? 40 : pointer1); w.Write(packed.Length); w.Write(6);
            w.Write((uint)CompressionScheme.ZLibCompressed); w.Write(6u); w.Write((uint)packed.Length); w.Write(new byte[12]);
            w.Write(packed);
            m.Position = 2480 + 40;
            w.Write(0xf7f7f7f7u); w.Write(6u); w.Write(6u); w.Write(new byte[12]); w.Write(new byte[] { 7, 8, 9, 10, 11, 12 });
            return new DataFile("test.mdv", new MemoryStream(m.ToArray()), FileFormat.MDVFile);
        }

        [Fact]
        public void ReadsHeadersAndLevelBufferCookie()
        {
            DataFile df = Mdv();
            MDVFile f = new MDVFile(df);
            Assert.Equal(2, f.MasterHeader.max_nz);
            Assert.Equal(3, f.FieldHeaders[0].nx);
            Assert.Equal(8, f.FieldHeaders[0].proj_type);
            Assert.Equal(35.5f, f.FieldHeaders[0].proj_origin_lat);
            Assert.Equal(1000f, f.FieldHeaders[0].grid_dx);
            Assert.Null(f.FieldData[0].BufferHeaders);

            // Inflating compressed fields goes through IngestOptions, which reads App: read the buffer headers only.
            BinaryReaderBE br = new BinaryReaderBE(df.DecompressedStream);
            br.BaseStream.Position = 2480;
            Assert.Equal(CompressionScheme.ZLibCompressed, VLevelBufferHeader.FromReader(br).compression);
            br.BaseStream.Position = 2480 + 40;
            Assert.NotEqual(CompressionScheme.ZLibCompressed, VLevelBufferHeader.FromReader(br).compression);
        }

        [Fact]
        public void RejectsMismatchedRecordAndBadLevelPointer()
        {
            Assert.Equal("Record lengths do not match!", Assert.Throws<Exception>(() => new MDVFile(Mdv(fieldLen2: 400))).Message);
            Assert.StartsWith("Invalid vertical level pointer", Assert.Throws<InvalidDataException>(() => new MDVFile(Mdv(pointer1: 100000))).Message);
        }
    }
}
