using System;
using System.Globalization;

namespace GURU2.GIS.Projections {

    /// <summary>
    /// Base class for all forward/inverse projections used to clip satellite
    /// granules onto a regular grid.
    ///
    /// Convention
    /// ----------
    ///  Forward : geographic (lon, lat) in DEGREES -> projection plane (x, y)
    ///  Inverse : projection plane (x, y) -> geographic (lon, lat) in DEGREES
    ///
    /// Longitudes are east positive, [-180, 180). Latitudes [-90, 90].
    /// Out-of-domain results are NaN rather than exception.
    /// </summary>
    public abstract class Projection {

        protected const double Deg2Rad = Math.PI / 180.0;
        protected const double Rad2Deg = 180.0 / Math.PI;

        //  Scalar

        public abstract void Forward(double lon, double lat, out double x, out double y);
        public abstract void Inverse(double x, double y, out double lon, out double lat);

        /// <summary>PRJ (OGC WKT) text for the projection, where expressible.
        /// Null if the projection has no standard WKT mapping.</summary>
        public abstract string GetPRJ();

        /// <summary>
        /// This allocates a two-element array per call; the array overloads below do not allocate
        /// per point.
        /// </summary>
        public double[] Forward(double lon, double lat) {
            Forward(lon, lat, out double x, out double y);
            return new[] { x, y };
        }

        public double[] Inverse(double x, double y) {
            Inverse(x, y, out double lon, out double lat);
            return new[] { lon, lat };
        }

        //  Vectorised - default loops, override where it matters

        public virtual void Forward(double[] lon, double[] lat, double[] x, double[] y) {
            // Loops run to lon.Length / x.Length. The other arrays must be at least as long, or an
            // IndexOutOfRangeException is thrown.
            for (var i = 0; i < lon.Length; i++) Forward(lon[i], lat[i], out x[i], out y[i]);
        }

        public virtual void Inverse(double[] x, double[] y, double[] lon, double[] lat) {
            for (var i = 0; i < x.Length; i++) Inverse(x[i], y[i], out lon[i], out lat[i]);
        }

        //  Helpers

        /// <summary>Wrap a longitude into [-180, 180)</summary>
        public static double WrapLongitude(double deg) {
            // Examples: 190 -> 10 -> -170; -190 -> -10 (% keeps the dividend's sign) -> 350 ->
            // 170; 180 -> -180.
            if (deg >= -180.0 && deg < 180.0) return deg;
            deg = (deg + 180.0) % 360.0;
            if (deg < 0) deg += 360.0;
            return deg - 180.0;
        }

        protected static double WrapRadians(double rad) {
            // Same scheme in radians, giving [-pi, pi).
            if (rad >= -Math.PI && rad < Math.PI) return rad;
            rad = (rad + Math.PI) % (2.0 * Math.PI);
            if (rad < 0) rad += 2.0 * Math.PI;
            return rad - Math.PI;
        }

        /// <summary>
        /// This gives round-trip digits and a '.' decimal separator whatever the thread culture, as
        /// WKT and PROJ text expect.
        /// </summary>
        protected static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        //  WKT fragments shared by the concrete classes

        protected static string GeogCS(Spheroid s) =>
            "GEOGCS[\"GCS_" + s.Name + "\"," +
            "DATUM[\"D_" + s.Name + "\",SPHEROID[\"" + s.Name + "\"," +
                Num(s.A) + "," + Num(s.InverseFlattening) + "]]," +
            "PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]";
    }
}
