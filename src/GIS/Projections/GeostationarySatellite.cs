using System;

namespace GURU2.GIS.Projections {

    /// <summary>
    /// CGMS Geostationary (GEOS) projection for geostationary imagers, for an
    /// ellipsoidal Earth.
    ///
    /// x / y are scan angles in radians, as in the GOES-R ABI fixed grid.
    /// With sweep x the x angle is swept first (GOES-R); with sweep y the
    /// y angle is swept first (Meteosat).
    ///
    /// H is the satellite distance from the centre of the ellipsoid,
    /// perspective_point_height + R_eq.
    /// </summary>
    public sealed class GeostationarySatellite : Projection {

        public readonly double   LongitudeOrigin;        //  sub-satellite longitude, degrees
        public readonly double   PerspectivePointHeight; //  metres above the ellipsoid
        public readonly Spheroid Ellipsoid;
        public readonly bool     SweepX;                 //  GOES-R = true, Meteosat = false

        readonly double lon0;
        readonly double H;                               //  from ellipsoid centre
        readonly double req, rpol;
        readonly double req2rpol2;                       //  (ra/rp)^2
        readonly double rpol2req2;                       //  (rp/ra)^2
        readonly double e2;
        readonly double c;                               //  H^2 - ra^2

        public GeostationarySatellite(double longitudeOrigin,
                                      double perspectivePointHeight,
                                      Spheroid ellipsoid,
                                      bool sweepX = true) {

            // Example: a height of 35786 (km) fails this test, while 35786023 (m) passes.
            if (perspectivePointHeight < 1e6)
                throw new ArgumentOutOfRangeException(nameof(perspectivePointHeight),
                    "Expected metres (~35.786e6). nominal_satellite_height in GOES files is in km.");

            LongitudeOrigin        = longitudeOrigin;
            PerspectivePointHeight = perspectivePointHeight;
            Ellipsoid              = ellipsoid;
            SweepX                 = sweepX;

            lon0       = longitudeOrigin * Deg2Rad;
            req        = ellipsoid.A;
            rpol       = ellipsoid.B;
            // For GoesR: 35786023 + 6378137 = 42164160 m.
            H          = perspectivePointHeight + req;
            req2rpol2  = req * req / (rpol * rpol);
            rpol2req2  = rpol * rpol / (req * req);
            e2         = ellipsoid.E2;
            // This is the constant term of the line-of-sight quadratic solved in Inverse.
            c          = H * H - req * req;
        }

        /// <summary>
        /// GOES-R ABI fixed grid: +sweep=x, GRS-80 ellipsoid.
        /// </summary>
        public static GeostationarySatellite GoesR(double longitudeOrigin) {
            return new GeostationarySatellite(longitudeOrigin,
                                              35786023.0,
                                              Spheroid.FromAxes("GRS_1980", 6378137.0, 6356752.31414),
                                              sweepX: true);
        }

        public override void Forward(double lon, double lat, out double x, out double y) {

            if (!(lat >= -90) || !(lat <= 90)) { x = y = double.NaN; return; }

            var latRad = lat * Deg2Rad;
            // Wrapping makes longitudes that differ by 360 degrees give the same dLon.
            var dLon   = WrapRadians(lon * Deg2Rad - lon0);

            //  Geocentric latitude
            var phic = Math.Atan(rpol2req2 * Math.Tan(latRad));

            //  Geocentric radius of the ellipsoid
            var cos2 = Math.Cos(phic);
            // Ellipse radius at geocentric latitude phic; cos2 holds cos(phic), not a square.
            var rc   = rpol / Math.Sqrt(1.0 - e2 * cos2 * cos2);

            var rs1 = H - rc * cos2 * Math.Cos(dLon);
            var rs2 = -rc * cos2 * Math.Sin(dLon);
            // The next test rejects points behind the limb. Asin and Atan alone would still return
            // angles for them.
            var rs3 = rc * Math.Sin(phic);

            //  point not visible from the satellite
            if (H * (H - rs1) < rs2 * rs2 + req2rpol2 * rs3 * rs3) { x = y = double.NaN; return; }

            // Only the roles of the two angles differ: sweep x takes x from Asin and y from Atan,
            // and sweep y the reverse.
            if (SweepX) {
                x = Math.Asin(-rs2 / Math.Sqrt(rs1 * rs1 + rs2 * rs2 + rs3 * rs3));
                y = Math.Atan(rs3 / rs1);
            } else {
                x = Math.Atan(-rs2 / rs1);
                y = Math.Asin(rs3 / Math.Sqrt(rs1 * rs1 + rs2 * rs2 + rs3 * rs3));
            }
        }

        public override void Inverse(double x, double y, out double lon, out double lat) {

            double cx, cy, cz;

            // Line of sight from the scan angles; cosy holds cos(x) here, and cosx below holds
            // cos(y).
            if (SweepX) {
                var cosy = Math.Cos(x);
                cx =  cosy * Math.Cos(y);
                cy = -Math.Sin(x);
                cz =  cosy * Math.Sin(y);
            } else {
                var cosx = Math.Cos(y);
                cx =  cosx * Math.Cos(x);
                cy = -cosx * Math.Sin(x);
                cz =  Math.Sin(y);
            }

            var a = cx * cx + cy * cy + req2rpol2 * cz * cz;
            var b = -2.0 * H * cx;
            var disc = b * b - 4.0 * a * c;

            // A negative discriminant means the line of sight misses the Earth, as for space
            // pixels around the disc.
            if (disc < 0) { lon = lat = double.NaN; return; }

            var sd = Math.Sqrt(disc);
            // The smaller root is the nearer intersection, the face seen by the satellite. The
            // other root lies on the far side.
            var r  = (-b - sd) / (2.0 * a);

            var sx = r * cx;
            var sy = r * cy;
            var sz = r * cz;

            // (ra/rp)^2 converts to geodetic latitude.
            lat = Math.Atan(req2rpol2 * sz / Math.Sqrt((H - sx) * (H - sx) + sy * sy)) * Rad2Deg;
            lon = WrapLongitude((lon0 - Math.Atan(sy / (H - sx))) * Rad2Deg);
        }

        public override string GetPRJ() => null;

        /// <summary>A +proj=geos PROJ string for this projection</summary>
        public string GetProjString() =>
            "+proj=geos +h=" + Num(PerspectivePointHeight) +
            " +lon_0=" + Num(LongitudeOrigin) +
            " +sweep=" + (SweepX ? "x" : "y") +
            " +a=" + Num(req) +
            " +b=" + Num(rpol) +
            " +units=m +no_defs";
    }
}
