/*
 * Checks SunPosition.CalculateSunPosition against a published reference case, giving the time in
 * UTC.
 */
using System;
using GURU.Core.GIS;
using Xunit;

namespace GURU2.Tests.Tools
{
    public class SunPositionTests
    {
        [Fact]
        public void MatchesTheNrelReferenceSunPosition()
        {
            // NREL SPA reference case: Golden, Colorado, 17 Oct 2003 12:30:30 MST.
            double[] sun = SunPosition.CalculateSunPosition(new DateTime(2003, 10, 17, 19, 30, 30, DateTimeKind.Utc), 39.742476, -105.1786);

            // 12:30:30 MST is 19:30:30 UTC. sun[0] is checked against an azimuth of 194.34°, and
            // sun[1] against 90 minus a zenith of 50.11°.
            Assert.Equal(194.34, sun[0], 1);
            Assert.Equal(90 - 50.11, sun[1], 1);
        }
    }
}
