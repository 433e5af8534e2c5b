using GURU2.GIS;
using Xunit;

namespace GURU2.Tests.GIS
{
    public class MeasureTests
    {
        [Fact]
        public void DistanceAndBearingBetweenTwoPoints()
        {
            // One degree due north is about 111 km; one degree due east along 35N about 91 km,
            // setting off just north of east (or west) on the great circle.
            Assert.InRange(Haversine.GetTangentialRange(35.0, -97.0, 36.0, -97.0, 0), 110_800.0, 111_600.0);
            Assert.Equal(0.0, Haversine.GetGreatCircleAzimuth(35.0, -97.0, 36.0, -97.0), 9);

            Assert.InRange(Haversine.GetTangentialRange(35.0, -98.0, 35.0, -97.0, 0), 90_800.0, 91_500.0);
            Assert.Equal(89.7, Haversine.GetGreatCircleAzimuth(35.0, -98.0, 35.0, -97.0), 1);
            Assert.Equal(270.3, Haversine.GetGreatCircleAzimuth(35.0, -97.0, 35.0, -98.0), 1);
        }
    }
}
