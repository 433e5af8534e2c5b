using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using GURU2.Data.DataSources;
using ICSharpCode.SharpZipLib.BZip2;
using Xunit;

namespace GURU2.Tests.Data
{
    public class NEXRADVolumeTests
    {
        [Fact]
        public void ReadsHeaderAndRadials()
        {
            NEXRADVolume nv = new NEXRADVolume(RadarFiles.Level2("AR2V0006.", 0), true);

            Assert.Equal("KTLX", nv.StationID);
            Assert.Equal(7, nv.VolumeNumber);
            Assert.Equal(2, nv.RadarDataGenericMessages.Count);
            Assert.Equal(0.5f, nv.RadarDataGenericMessages[0].Elevation);
            Assert.Equal(1.5f, nv.RadarDataGenericMessages[1].Azimuth);
            Assert.Equal(20f, nv.RadarDataGenericMessages[1].Moments["REF"].Data[1]);
            Assert.True(float.IsNegativeInfinity(nv.RadarDataGenericMessages[1].Moments["REF"].Data[2]));
        }

        [Fact]
        public void TruncatedRecordIsLeftOut()
        {
            NEXRADVolume nv = new NEXRADVolume(RadarFiles.Level2("AR2V0006.", 5), true);

            Assert.Single(nv.Messages);
        }

        [Fact]
        public void WrongMagicThrows()
        {
            Assert.Throws<InvalidDataException>(() => new NEXRADVolume(RadarFiles.Level2("XXXX0006.", 0), true));
        }
    }
}
