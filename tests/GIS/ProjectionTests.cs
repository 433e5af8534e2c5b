/*
 * Checks both map projections against known points. Each must send its own reference point to the
 * origin and place a nearby point at a plausible offset. It must then map that offset back to the
 * same longitude and latitude to nine decimals.
 */
using System;
using GURU2.GIS.Projections;
using Xunit;

namespace GURU2.Tests.GIS
{
    public class ProjectionTests
    {
        [Fact]
        public void TransverseMercatorMapsMetresFromTheMeridianAndBack()
        {
            TransverseMercator tm = new TransverseMercator(-97.0, Spheroid.WGS84);

            tm.Forward(-97.0, 0.0, out double x0, out double y0);
            Assert.Equal(0.0, x0, 6);
            Assert.Equal(0.0, y0, 6);

            // One degree of longitude at 40N is about 85.4 km on the ellipsoid, scaled by 0.9996.
            tm.Forward(-96.0, 40.0, out double x, out double y);
            Assert.InRange(x, 85_200.0, 85_500.0);
            // Northing here is roughly the meridian arc from the equator to 40N, about 4.43
            // million metres, and the origin check above shows it starts at zero.
            Assert.InRange(y, 4_420_000.0, 4_440_000.0);

            tm.Inverse(x, y, out double lon, out double lat);
            Assert.Equal(-96.0, lon, 9);
            Assert.Equal(40.0, lat, 9);
        }

        [Fact]
        public void LambertPutsTheReferenceAtTheOriginAndInvertsForward()
        {
            Lambert lcc = new Lambert(35.2, -97.4, 35.2);

            lcc.Forward(-97.4, 35.2, out double x0, out double y0);
            Assert.Equal(0.0, x0, 6);
            Assert.Equal(0.0, y0, 6);

            lcc.Forward(-95.0, 36.0, out double x, out double y);
            // The test point lies east and north of the reference, so both coordinates must be
            // positive.
            Assert.True(x > 0 && y > 0);
            lcc.Inverse(x, y, out double lon, out double lat);
            Assert.Equal(-95.0, lon, 9);
            Assert.Equal(36.0, lat, 9);
        }
    }
}
