/*
 * Writes a minimal big-endian MDV file, with a master header, one field header, a level header and
 * a field of two zlib-compressed levels, and checks that the ingest makes one projected grid per
 * level with scaled values. Offsets in the headers are fixed by hand: the master header ends at
 * 1024, the field header at 1440, the level header at 2464, and level data begins after a 16-byte
 * table of two offsets and two sizes at 2480. Raising maxNz past the field's own level count must
 * add an empty layer, and a mismatched trailing record length or a level pointer past the data
 * must throw.
 */
using System;
using System.IO;
using System.IO.Compression;
using GURU.Core.IO;
using GURU2.Data;
using GURU2.GIS.Projections;
using GURU2.Data.DataSources;
using Xunit;

namespace GURU2.Tests.Data
{
    public class MDVFileTests
    {
        static byte[] Zlib(byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            // The stream is left open so the compressed bytes can be read once disposal has
            // flushed them.
            using (ZLibStream z = new ZLibStream(ms, CompressionLevel.Fastest, true))
                z.Write(data, 0, data.Length);
            return ms.ToArray();
        }

        // One zlib-compressed 3 x 2 x 2 field of 1 km cells from (-1, -0.5) km on a flat projection
        // (type 8), scale 0.5 and bias -32, holding bytes 1..6 on level 0 and 7..12 on level 1.
        static DataFile Mdv(int fieldLen2 = 416, int pointer1 = 0, int maxNz = 2)
        {
            MemoryStream m = new MemoryStream();
            BinaryWriterBE w = new BinaryWriterBE(m);
            int[] master = new int[42];
            // Each header starts and ends with its own byte length; master[22] is the level count
            // that the file claims.
            master[0] = 1024; master[1] = 14142; master[19] = 1; master[20] = 3; master[21] = 2; master[22] = maxNz;
            // These match where the field header (1024) and level header (1440) begin.
            master[24] = 1024; master[25] = 1440;
            foreach (int v in master) w.Write(v);
            w.Write(new byte[21 * 4 + 768]); w.Write(1024);

            int[] field = new int[40];
            // Field of 3 x 2 x 2 cells whose data starts at 2464, right after the level header.
            field[0] = 416; field[9] = 3; field[10] = 2; field[11] = 2; field[12] = 8; field[15] = 2464; field[27] = 3;
            foreach (int v in field) w.Write(v);
            // Origin latitude and longitude; 35.5 comes back as the radar latitude.
            w.Write(35.5f); w.Write(-97.25f); w.Write(new byte[8 * 4]);
            w.Write(0f); w.Write(1f); w.Write(1f); w.Write(0.5f); w.Write(-1f); w.Write(-0.5f); w.Write(0f); w.Write(0.5f); w.Write(-32f);
            w.Write(new byte[(3 + 4 + 5) * 4]);
            // The closing length must equal field[0] (416) or the reader throws.
            w.Write(new byte[128]); w.Write(fieldLen2);

            w.Write(1024); w.Write(new byte[1016]); w.Write(1024);

            byte[] packed = Zlib(new byte[] { 1, 2, 3, 4, 5, 6 }), packed1 = Zlib(new byte[] { 7, 8, 9, 10, 11, 12 });
            // Level offsets count from 2480, so level 1 sits 40 bytes in.
            w.Write(0); w.Write(pointer1 == 0 ? 40 : pointer1); w.Write(packed.Length); w.Write(packed1.Length);
            w.Write((uint)CompressionScheme.ZLibCompressed); w.Write(6u); w.Write((uint)packed.Length); w.Write(new byte[12]);
            w.Write(packed);
            // Seeks past level 0's 24-byte block header and packed bytes to where level 1's block
            // must start.
            m.Position = 2480 + 40;
            w.Write((uint)CompressionScheme.ZLibCompressed); w.Write(6u); w.Write((uint)packed1.Length); w.Write(new byte[12]);
            w.Write(packed1);
            return new DataFile("test.mdv", new MemoryStream(m.ToArray()), FileFormat.MDVFile);
        }

        [Fact]
        public void MdvFileBecomesAGridPerLevel()
        {
            string dir = Directory.CreateTempSubdirectory().FullName, path = Path.Combine(dir, "test.mdv");
            try
            {
                File.WriteAllBytes(path, Mdv().DecompressedStream.ToArray());
                GriddedDataset gd = Assert.IsType<GriddedDataset>(Assert.Single(FileIngest.Ingest(path)));
                Assert.Equal(2, gd.Layers.Count);
                ProjectedSquareGrid low = Assert.IsType<ProjectedSquareGrid>(gd.Layers[0]), high = Assert.IsType<ProjectedSquareGrid>(gd.Layers[1]);
                Assert.Equal(new[] { 3, 2 }, new[] { low.X_Dimension, low.Y_Dimension });
                Assert.Equal(1000.0, low.X_CellSize);
                // Byte index 1 * 3 + 2 = 5 holds 6, so 6 * 0.5 - 32 = -29.
                Assert.Equal(6 * 0.5f - 32, low.Data[0][2, 1]);
                Assert.Equal(8 * 0.5f - 32, high.Data[0][1, 0]);
                Assert.IsType<AzimuthalEquidistant>(low.GeographicProjection);
                Assert.Equal(35.5, low.RadarInfo.Latitude);
                // grid_minx/miny are cell centres.
                Assert.Equal(new[] { -1500.0, -1000.0 }, low.OriginCoordinates);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void FieldWithFewerLevelsThanMaxNzReadsItsOwnLevelTables()
        {
            string dir = Directory.CreateTempSubdirectory().FullName, path = Path.Combine(dir, "test.mdv");
            try
            {
                File.WriteAllBytes(path, Mdv(maxNz: 3).DecompressedStream.ToArray());
                GriddedDataset gd = Assert.IsType<GriddedDataset>(Assert.Single(FileIngest.Ingest(path)));
                Assert.Equal(3, gd.Layers.Count);
                Assert.Equal(8 * 0.5f - 32, ((ProjectedSquareGrid)gd.Layers[1]).Data[0][1, 0]);
                // The file claims three levels but the field holds two, so the third layer is
                // filled with negative infinity.
                Assert.Equal(float.NegativeInfinity, ((ProjectedSquareGrid)gd.Layers[2]).Data[0][1, 0]);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void RejectsMismatchedRecordAndBadLevelPointer()
        {
            Assert.Equal("Record lengths do not match!", Assert.Throws<Exception>(() => new MDVFile(Mdv(fieldLen2: 400))).Message);
            Assert.StartsWith("Invalid vertical level pointer", Assert.Throws<InvalidDataException>(() => new MDVFile(Mdv(pointer1: 100000))).Message);
        }
    }
}
