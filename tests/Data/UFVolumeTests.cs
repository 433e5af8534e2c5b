using System;
using System.IO;
using GURU2.Data.DataSources;
using Xunit;

namespace GURU2.Tests.Data
{
    public class UFVolumeTests
    {
        [Fact]
        public void ReadsSweepOfRays()
        {
            UFVolume uf = UFVolume.FromFile(RadarFiles.UF(0, false));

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
            Assert.Throws<EndOfStreamException>(() => UFVolume.FromFile(RadarFiles.UF(10, false)));
        }

        [Fact]
        public void WrongMagicThrows()
        {
            Assert.Throws<InvalidDataException>(() => UFVolume.FromFile(RadarFiles.UF(0, true)));
        }
    }
}
