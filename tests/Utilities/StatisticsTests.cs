using GURU2.Utilities;
using Xunit;

namespace GURU2.Tests.Utilities
{
    public class StatisticsTests
    {
        [Fact]
        public void PercentileInterpolatesBetweenItsNeighbours()
        {
            // Five values at 30 percent give rank 1.2: a fifth of the way from 20 to 30.
            Assert.Equal(22.0, Statistics.Percentile(new float[] { 50, 10, 40, 20, 30 }, 30), 4);
            Assert.Equal(22.0, Statistics.Percentile(new double[] { 50, 10, 40, 20, 30 }, 30), 4);
        }
    }
}
