/*
 * Tests LoopMovement, whose static state holds control points and an enabled flag. GetPosition
 * interpolates latitude, longitude and a third value over time between points, and it gives null
 * when the feature is disabled or has no points.
 */
using System;
using GURU2.Utilities;
using Xunit;

namespace GURU2.Tests.Utilities
{
    public class LoopMovementTests
    {
        [Fact]
        public void PositionIsInterpolatedBetweenControlPointsAndHeldAtTheEnds()
        {
            DateTime t0 = new DateTime(2024, 5, 20, 12, 0, 0, DateTimeKind.Utc);
            // The state is static and shared, so it is reset before use.
            LoopMovement.ClearControlPoints();
            LoopMovement.Disable();
            LoopMovement.AddControlPoint(new LoopControlPoint(t0.AddSeconds(40), 36.0, -96.0, 200.0));
            // This point is added after the later one, so GetPosition must order points by time.
            LoopMovement.AddControlPoint(new LoopControlPoint(t0, 35.0, -98.0, 100.0));
            Assert.Null(LoopMovement.GetPosition(t0));

            LoopMovement.Enable();
            double[] quarter = LoopMovement.GetPosition(t0.AddSeconds(10));
            // 10 s of the 40 s span is a quarter. That gives 35 + 0.25 × 1 = 35.25, -98 + 0.25 × 2
            // = -97.5 and 100 + 0.25 × 100 = 125.
            Assert.Equal(new[] { 35.25, -97.5, 125.0 }, quarter);
            // Times before the first point or after the last one hold at that end point.
            Assert.Equal(new[] { 35.0, -98.0, 100.0 }, LoopMovement.GetPosition(t0.AddMinutes(-5)));
            Assert.Equal(new[] { 36.0, -96.0, 200.0 }, LoopMovement.GetPosition(t0.AddMinutes(5)));

            LoopMovement.ClearControlPoints();
            Assert.Null(LoopMovement.GetPosition(t0));
            // The test leaves the shared state disabled and empty so it does not affect other
            // tests.
            LoopMovement.Disable();
        }
    }
}
