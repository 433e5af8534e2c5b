using System;
using System.IO;
using GURU2.Data;
using GURU2.Data.DataSources;
using Xunit;

namespace GURU2.Tests.Data
{
    public class SigmetRAWFileTests
    {
        const int Block = 6144;

        static void Put16(byte[] b, int at, int v) { b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); }
        static void Put32(byte[] b, int at, int v) { Put16(b, at, v); Put16(b, at + 2, v >> 16); }
        static void Time(byte[] b, int at) { Put16(b, at + 6, 2024); Put16(b, at + 8, 5); Put16(b, at + 10, 20); }

        // A product header record, an ingest header record (DB_DBZ only, PPI task) and one data
        // record holding a sweep of two rays with four 8-bit gates each.
        static DataFile Write(bool badMagic)
        {
            byte[] f = new byte[3 * Block];
            Put16(f, 0, 27);
            Put32(f, 4, badMagic ? 1 : f.Length);
            Put16(f, 12 + 12, badMagic ? 1 : (int)ProductType.RAW);
            Time(f, 32); Time(f, 44); Time(f, 56); Time(f, 364);
            Put32(f, 452, 1000); Put32(f, 480, 530); Put32(f, 488, 100000); Put32(f, 492, 175000); Put32(f, 496, 4);

            int ih = Block;
            Time(f, ih + 100);
            Put32(f, ih + 628, 1 << (int)DataType.DB_DBZ);
            Put16(f, ih + 1424, 1);
            Time(f, ih + 2168);

            int d = 2 * Block;
            Put16(f, d, 1); Put16(f, d + 2, 1);
            int h = d + 12;
            Put16(f, h + 30, 2); Put16(f, h + 34, 0x0080); Put16(f, h + 36, 8);
            int r = h + 76;
            for (int ray = 0; ray < 2; ray++)
            {
                Put16(f, r, unchecked((short)0x8008)); r += 2;
                Put16(f, r, (ray * 256) << 4); Put16(f, r + 2, 0x0100); Put16(f, r + 4, ((ray * 256) + 128) << 4); Put16(f, r + 6, 0x0100);
                Put16(f, r + 8, 4); Put16(f, r + 10, ray);
                f[r + 12] = 64; f[r + 13] = 104; f[r + 14] = 0; f[r + 15] = 124;
                r += 16;
                Put16(f, r, 1); r += 2;
            }
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "TEST240520213015.RAW");
            File.WriteAllBytes(path, f);
            DataFile df = new DataFile(path);
            df.CompleteDecompress();
            return df;
        }

        [Fact]
        public void ReadsSweepOfRays()
        {
            DataFile df = Write(false);
            Assert.True(SigmetRAWFile.isSigmetRAWFile(df));
            SigmetRAWFile raw = SigmetRAWFile.FromFile(df);

            Assert.Equal(new[] { DataType.DB_DBZ }, raw.Products);
            Assert.Equal(2, raw.IngestDataHeaders[0][0].RayCountExpected);
            Assert.Equal(0.703125, raw.IngestDataHeaders[0][0].FixedAngle, 6);
            Assert.Equal(20f, raw.SweepData[0][0][1].Data[1]);
            Assert.True(float.IsNegativeInfinity(raw.SweepData[0][0][1].Data[2]));
        }

        [Fact]
        public void OtherFileIsNotSigmetRAW()
        {
            Assert.False(SigmetRAWFile.isSigmetRAWFile(Write(true)));
        }
    }
}
