/*
 * Computes the sun's azimuth and apparent elevation for a site at a UTC instant. The instant
 * becomes Julian centuries, which give the solar longitude, declination and equation of time.
 * Clock time, longitude and that equation then give the hour angle, and from it the geometric
 * elevation and azimuth. Refraction finally adds the atmospheric lift.
 */
using System;

namespace GURU.Core.GIS
{
    /// <summary>
    /// Solar position from the NOAA solar calculator equations (Meeus), with the NOAA
    /// atmospheric refraction correction.
    /// </summary>
    public static class SunPosition
    {
        /// <param name="utc">Time, taken as UTC.</param>
        /// <returns>[0] azimuth, degrees clockwise from north; [1] apparent elevation, degrees.</returns>
        public static double[] CalculateSunPosition(DateTime utc, double latitude, double longitude)
        {
            const double D = Math.PI / 180.0;
            double jd = utc.ToOADate() + 2415018.5;
            double T = (jd - 2451545.0) / 36525.0;

            double L0 = (280.46646 + T * (36000.76983 + T * 0.0003032)) % 360.0;
            double M = 357.52911 + T * (35999.05029 - 0.0001537 * T);
            double e = 0.016708634 - T * (0.000042037 + 0.0000001267 * T);
            double C = Math.Sin(M * D) * (1.914602 - T * (0.004817 + 0.000014 * T))
                + Math.Sin(2 * M * D) * (0.019993 - 0.000101 * T) + Math.Sin(3 * M * D) * 0.000289;
            double omega = 125.04 - 1934.136 * T;
            double lambda = L0 + C - 0.00569 - 0.00478 * Math.Sin(omega * D);
            double eps0 = 23.0 + (26.0 + (21.448 - T * (46.815 + T * (0.00059 - T * 0.001813))) / 60.0) / 60.0;
            double eps = eps0 + 0.00256 * Math.Cos(omega * D);
            double decl = Math.Asin(Math.Sin(eps * D) * Math.Sin(lambda * D));

            double y = Math.Pow(Math.Tan(eps * D / 2.0), 2);
            double eqTime = 4.0 / D * (y * Math.Sin(2 * L0 * D) - 2 * e * Math.Sin(M * D)
                + 4 * e * y * Math.Sin(M * D) * Math.Cos(2 * L0 * D)
                - 0.5 * y * y * Math.Sin(4 * L0 * D) - 1.25 * e * e * Math.Sin(2 * M * D));

            // Longitude counts east-positive, each degree adding four minutes; the hour angle is
            // zero at true solar noon, e.g. 720 true solar minutes gives 720/4 - 180 = 0.
            double trueSolarMinutes = utc.TimeOfDay.TotalMinutes + eqTime + 4.0 * longitude;
            double hourAngle = (trueSolarMinutes / 4.0 - 180.0) * D;
            double lat = latitude * D;

            double cosZenith = Math.Sin(lat) * Math.Sin(decl) + Math.Cos(lat) * Math.Cos(decl) * Math.Cos(hourAngle);
            // cosZenith is clamped to [-1, 1] so that rounding just past either end cannot make
            // Acos return NaN.
            double elevation = 90.0 - Math.Acos(Math.Max(-1.0, Math.Min(1.0, cosZenith))) / D;
            // Atan2 yields -180 to 180 degrees; adding 180 turns that into an azimuth clockwise
            // from north in (0, 360], and the % 360 on return maps 360 to 0.
            double azimuth = Math.Atan2(Math.Sin(hourAngle), Math.Cos(hourAngle) * Math.Sin(lat) - Math.Tan(decl) * Math.Cos(lat)) / D + 180.0;

            return new double[] { azimuth % 360.0, elevation + Refraction(elevation) };
        }

        private static double Refraction(double elevation)
        {
            // Near the zenith the correction is zero; below that, three bands give it in arc
            // seconds. At 10 degrees t = 0.1763, and 329.5 - 12.8 + 0.5 = 317.2 arcsec, about
            // 0.088 degrees.
            if (elevation > 85.0)
                return 0.0;
            double t = Math.Tan(elevation * Math.PI / 180.0);
            double arcsec;
            if (elevation > 5.0)
                arcsec = 58.1 / t - 0.07 / (t * t * t) + 0.000086 / Math.Pow(t, 5);
            else if (elevation > -0.575)
                arcsec = 1735.0 + elevation * (-518.2 + elevation * (103.4 + elevation * (-12.79 + elevation * 0.711)));
            else
                arcsec = -20.774 / t;
            return arcsec / 3600.0;
        }
    }
}
