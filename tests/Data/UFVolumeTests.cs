using System;
using System.IO;
using GURU2.Data.DataSources;
using Xunit;

namespace GURU2.Tests.Data
{
    public class UFVolumeTests
    {
        // One UF ray of 73 words: mandatory header, data header at word 46, one DZ field.
        static short[] Ray(double azimuth)
        {
            short[] w = new short[74];
            w[1] = ('U' << 8) | 'F'; w[2] = 73; w[3] = 46; w[4] = 46; w[5] = 46; w[10] = 1;
            w[11] = ('K' << 8) | 'O'; w[12] = ('U' << 8) | 'N';
            w[19] = 35; w[20] = 10; w[22] = -97; w[23] = -30; w[25] = 370;
            w[26] = 24; w[27] = 5; w[28] = 20; w[29] = 21; w[30] = 30; w[31] = 15;
            w[33] = (short)(azimuth * 64); w[34] = 32; w[35] = 1; w[36] = 32; w[45] = -32768;
            w[46] = 1; w[47] = 1; w[48] = 1; w[49] = ('D' << 8) | 'Z'; w[50] = 51;
            w[51] = 70; w[52] = 100; w[53] = 2; w[54] = 0; w[55] = 250; w[56] = 4; w[62] = 685; w[68] = 1000; w[69] = 16;
            w[70] = 1000; w[71] = -32768; w[72] = 2550; w[73] = 0;
            return w;
        }

        static DataFile Write(int cut, bool badMagic)
        {
            MemoryStream f = new MemoryStream();
            foreach (double az in new[] { 10.0, 11.0 })
            {
                short[] w = Ray(az);
                if (badMagic) w[1] = 0;
                for (int i = 1; i < w.Length; i++) { f.WriteByte((byte)(w[i] >> 8)); f.WriteByte((byte)w[i]); }
            }
            byte[] bytes = f.ToArray();
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "KOUN_test.uf");
            File.WriteAllBytes(path, bytes.AsSpan(0, bytes.Length - cut).ToArray());
            DataFile df = new DataFile(path);
            df.CompleteDecompress();
            return df;
        }

        [Fact]
        public void ReadsSweepOfRays()
        {
            UFVolume uf = UFVolume.FromFile(Write(0, false));

            Assert.Single(uf.Sweeps);
            Assert.Equal(2, uf.Sweeps[0].Count);
            Assert.Equal(0.5, uf.Sweeps[0][0].MandatoryHeader.FixedAngle);
            Assert.Equal(11.0, uf.Sweeps[0][1].MandatoryHeader.Azimuth);
            Assert.Equal("KOUN", uf.Rays[0].MandatoryHeader.RadarName);
            Assert.Equal(2024, uf.Rays[0].MandatoryHeader.Year);
            Assert.Equal(2000, uf.Rays[0].FieldHeaders[0].StartRangeMeters);
            Assert.Equal("DZ", uf.Rays[0].DataHeader.DataTypes[0]);
            Assert.Equal(25.5f, uf.Sweeps[0][1].Data[0][2]);
            Assert.True(float.IsNegativeInfinity(uf.Sweeps[0][1].Data[0][1]));
        }

        [Fact]
        public void TruncatedRecordThrows()
        {
            Assert.Throws<EndOfStreamException>(() => UFVolume.FromFile(Write(10, false)));
        }

        [Fact]
        public void WrongMagicThrows()
        {
            Assert.Throws<InvalidDataException>(() => UFVolume.FromFile(Write(0, true)));
        }
    }
}
