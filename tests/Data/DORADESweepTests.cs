using System;
using System.IO;
using System.Text;
using GURU2.Data.DataSources;
using Xunit;

namespace GURU2.Tests.Data
{
    public class DORADESweepTests
    {
        [Fact]
        public void ReadsSurveillanceSweep()
        {
            DORADESweep swp = new DORADESweep(RadarFiles.Dorade(0));

            Assert.Equal(1.5f, swp.RadarInfo.FixedAngle);
            Assert.Equal(0, swp.RadarInfo.ScanType);
            Assert.Equal(DORADEScanMode.Surveillance, swp.RadarDescriptionBlocks[0].ScanMode);
            Assert.Equal(2, swp.PublicRays.Count);
            Assert.Equal(25.5f, swp.DataByProduct["DBZ"][1].Data[2]);
            Assert.True(float.IsNegativeInfinity(swp.DataByProduct["DBZ"][1].Data[1]));
            Assert.NotNull(swp.CommentBlock);
            Assert.Single(swp.NullBlocks);
            Assert.Equal(11f, swp.RotationAngleBlock.RotationAngles[1]);
        }

        [Fact]
        public void TruncatedSweepKeepsBlocksBeforeTheCut()
        {
            DORADESweep swp = new DORADESweep(RadarFiles.Dorade(90));

            Assert.Null(swp.RotationAngleBlock);
            Assert.Single(swp.DataByProduct["DBZ"]);
        }
    }
}
