/*
 * Tests BoundingBox built from two corners or parsed from a config line. The first test checks the
 * derived centre, size, corners, outline, point containment and a save-and-load round trip. The
 * second checks which lines are rejected and how a taken sequence number and an out-of-range
 * longitude are handled.
 */
using System;
using GURU2.Tools;
using Xunit;

namespace GURU2.Tests.Tools
{
    public class BoundingBoxTests
    {
        [Fact]
        public void BoxFromTwoCornersGivesCornersContainsAndConfigLine()
        {
            BoundingBox box = new BoundingBox { Name = "OKC, north" };
            // The corners are given NE first (36, -97) and SW second (35, -98), to show that their
            // order does not matter.
            box.SetFromCorners(36.0, -97.0, 35.0, -98.0);

            // The meridian sits between the corners; Width is about 1 degree of longitude at 35.5N.
            Assert.InRange(box.CentralMeridian, -97.6, -97.4);
            // One degree of latitude is about 111 km, which is why Height must fall in 110–112 km.
            Assert.InRange(box.Width, 90_000.0, 92_000.0);
            Assert.InRange(box.Height, 110_000.0, 112_000.0);

            // SW, SE, NE, NW: the two dragged corners come back as SW and NE.
            double[][] c = box.GetCorners();
            Assert.Equal(35.0, c[0][0], 6); Assert.Equal(-98.0, c[0][1], 6);
            Assert.Equal(36.0, c[2][0], 6); Assert.Equal(-97.0, c[2][1], 6);
            Assert.True(c[1][1] > -97.5 && c[1][0] < 35.5);
            Assert.True(c[3][1] < -97.5 && c[3][0] > 35.5);
            // The test expects four points of outline for each unit of the argument, so 10 gives
            // 40.
            Assert.Equal(40, box.GetOutline(10).Count);

            Assert.True(box.ContainsPoint(35.5, -97.5));
            Assert.False(box.ContainsPoint(34.99, -97.5));
            Assert.False(box.ContainsPoint(35.5, -98.01));
            // Longitude 82.5 is far away around the globe, and it must not count as inside.
            Assert.False(box.ContainsPoint(35.5, 82.5));

            // The empty array means no sequence numbers are in use yet, so the saved number should
            // come back unchanged.
            BoundingBox back = BoundingBox.FromConfigLine(box.ToConfigLine(), new int[0]);
            Assert.Equal(box.SequenceNumber, back.SequenceNumber);
            Assert.Equal("OKC, north", back.Name);
            Assert.Equal(box.Width, back.Width);
            Assert.Equal(box.GetCorners()[2], back.GetCorners()[2]);
        }

        [Fact]
        public void BadConfigLinesGiveNoBoxAndUsedNumbersAreNotReused()
        {
            // The lines below are rejected in turn for having too few fields, a non-numeric
            // latitude, a latitude of 89, a width of 0.5 and the wrong leading keyword.
            Assert.Null(BoundingBox.FromConfigLine("BOX,1,35,-97,1000", new int[0]));
            Assert.Null(BoundingBox.FromConfigLine("BOX,1,north,-97,1000,1000,x", new int[0]));
            Assert.Null(BoundingBox.FromConfigLine("BOX,1,89,-97,1000,1000,x", new int[0]));
            Assert.Null(BoundingBox.FromConfigLine("BOX,1,35,-97,0.5,1000,x", new int[0]));
            Assert.Null(BoundingBox.FromConfigLine("PLACEMARK,1,35,-97,1000,1000,x", new int[0]));

            // Sequence number 7 is already listed as used, so the box gets another number, and
            // longitude 190 wraps to -170.
            BoundingBox box = BoundingBox.FromConfigLine("BOX,7,35,190,1000,1000,x", new[] { 7 });
            Assert.NotEqual(7, box.SequenceNumber);
            Assert.Equal(-170.0, box.CentralMeridian);
        }
    }
}
