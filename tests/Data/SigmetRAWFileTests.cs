using System;
using System.IO;
using GURU2.Data;
using GURU2.Data.DataSources;
using Xunit;

namespace GURU2.Tests.Data
{
    public class SigmetRAWFileTests
    {
        [Fact]
        public void ReadsSweepOfRays()
        {
            DataFile df = RadarFiles.Sigmet(false);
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
            Assert.False(SigmetRAWFile.isSigmetRAWFile(RadarFiles.Sigmet(true)));
        }
    }
}
