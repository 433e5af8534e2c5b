using Gavaghan.Geodesy;
using System;

namespace GURU2.GIS
{
    /// <summary>
    /// Places radar gates on a beam refracted under the 4/3 effective earth radius model:
    ///
    ///   h = sqrt(r² + Re² + 2·r·Re·sin(e)) − Re,    s = Re·asin(r·cos(e) / (Re + h))
    ///
    /// with Re the effective radius, r the slant range, e the elevation, h the beam
    /// height above the antenna and s the distance along the surface from the radar.
    /// </summary>
    public static class RefractedBeam
    {
        /// <summary>The 4/3 effective radius factor.</summary>
        public const double EffectiveRadiusFactor = 4.0 / 3.0;

        /// <summary>A gate's place on the refracted beam.</summary>
        public struct Gate
        {
            public double Latitude;     // the centre, in degrees
            public double Longitude;    // the centre, in degrees
            public double HeightMSL;    // the centre's height above mean sea level
            public double LocalElevation; // the beam elevation there, in degrees
            public double SurfaceDistance; // the distance along the surface from the radar
        }

        /// <summary>
        /// Places the gate at the given azimuth, elevation and slant range from the radar:
        /// its position, height above mean sea level, local beam elevation and surface
        /// distance.
        /// </summary>
        public static Gate ToGate(GlobalCoordinates Radar, double AntennaMSL, double Azimuth, double Elevation, double Range)
        {
            // R, the radius at the radar's latitude, converts surface distance to a central angle.
            // E, the effective radius, is used only for the beam geometry.
            double R = Haversine.GetRadiusAtLatitude(Radar.Latitude.Degrees);
            double E = EffectiveRadiusFactor * R;

            double El = Elevation * Math.PI / 180d;
            // r is h, the beam height above the antenna. With R at 6371 km, E is about 8495 km,
            // and a 0.5° beam at 100 km is about 1.46 km up.
            double r = Math.Sqrt(Range * Range + E * E + 2 * Range * E * Math.Sin(El)) - E;
            double s = E * Math.Asin(Range * Math.Cos(El) / (E + r));

            // s is treated as a distance on the real surface, so the angle is s / R.
            GlobalCoordinates C = Haversine.CalculateEndingGlobalCoordinatesAngular(
                Radar, Azimuth, s / R);

            return new Gate
            {
                Latitude = C.Latitude.Degrees,
                Longitude = C.Longitude.Degrees,
                HeightMSL = AntennaMSL + r,
                LocalElevation = Elevation + s / E * 180d / Math.PI,
                SurfaceDistance = s,
            };
        }

        /// <summary>
        /// The elevation and slant range from the antenna to the point at the given
        /// central angle and height above the antenna, under the effective radius.
        /// </summary>
        public static void ToBeam(double EarthRadius, double CentralAngle, double HeightAboveAntenna, out double Elevation, out double Range)
        {
            double E = EffectiveRadiusFactor * EarthRadius;
            // The same arc on the effective sphere spans R / E, that is 3/4, of the central angle.
            double s = CentralAngle * EarthRadius / E;

            double Ra = E + HeightAboveAntenna;
            double X = Ra * Math.Sin(s);
            double Y = Ra * Math.Cos(s) - E;

            // Negative for points below the antenna's horizon.
            Elevation = Math.Atan2(Y, X) * 180d / Math.PI;
            Range = Math.Sqrt(X * X + Y * Y);
        }

        /// <summary>
        /// The slant range at which a ray at the given elevation reaches the given
        /// central angle; ∞ if it never does.
        /// </summary>
        public static double RangeAtElevation(double EarthRadius, double CentralAngle, double Elevation)
        {
            double E = EffectiveRadiusFactor * EarthRadius;
            double s = CentralAngle * EarthRadius / E;
            // By the law of sines, range = E·sin s / cos(e + s). Once e + s reaches 90° the ray
            // never gets there, and the small margin also avoids dividing by near zero.
            double Right = Math.Cos(Elevation * Math.PI / 180d + s);
            if (Right <= 1e-9)
                return double.PositiveInfinity;
            return E * Math.Sin(s) / Right;
        }
    }
}
