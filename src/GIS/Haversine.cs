using Gavaghan.Geodesy;
using GURU2.Data;
using GURU2.Rendering;
using GURU2.Utilities;
using System;

namespace GURU2.GIS
{
    /// <summary>
    /// Spherical helpers: angles are in radians unless the name ends in Deg, and the Earth radius
    /// is taken per latitude from WGS84.
    /// </summary>
    public class Haversine
    {
        /// <summary>
        /// Calculates new position based on beam entry geometry adjusted for curvature of the Earth. Uses rads
        /// </summary>
        /// <param name="InitialPosition">Initial position start of radar, etc.</param>
        /// <param name="Azimuth">Angular offset from North</param>
        /// <param name="Angle">Angle per right triangle</param>
        /// <returns></returns>
        public static GlobalCoordinates CalculateEndingGlobalCoordinatesAngular(GlobalCoordinates InitialPosition, double Azimuth, double Angle)
        {
            double c = Math.PI / 2; //90deg in rads
            double r = Angle;

            double cx = Math.Cos(r);
            double sx = Math.Sin(r);

            // Spherical law of cosines for the end point's colatitude B, from the start
            // colatitude, the central angle and the azimuth.
            double B = Math.Acos(cx * Math.Cos(c - InitialPosition.Latitude.Radians) + Math.Sin(c - InitialPosition.Latitude.Radians) * sx * Math.Cos(AngleMath.Radians(Azimuth)));
            // The law of sines gives the longitude change. Asin limits it to ±90°, and Sin(B) is
            // zero when the end point is on a pole.
            double C = Math.Asin((sx * Math.Sin(AngleMath.Radians(Azimuth))) / Math.Sin(B));

            double lat = (c - B);
            // Longitude is not wrapped, so it can leave the -180 to 180 range.
            double lon = C + InitialPosition.Longitude.Radians;

            return new GlobalCoordinates(AngleMath.Degrees(lat), AngleMath.Degrees(lon));
        }
        public static GlobalCoordinates CalculateEndingGlobalCoordinatesAngular(GlobalCoordinates InitialPosition, BeamInfo Beam, double Angle)
        {
            double c = Math.PI / 2; //90deg in rads
            double r = Angle;

            double cx = Math.Cos(r);
            double sx = Math.Sin(r);

            double B = Math.Acos(cx * Math.Cos(c - InitialPosition.Latitude.Radians) + Math.Sin(c - InitialPosition.Latitude.Radians) * sx * Beam.CosAzimuth);
            double C = Math.Asin((sx * Beam.SinAzimuth) / Math.Sin(B));

            double lat = (c - B);
            double lon = C + InitialPosition.Longitude.Radians;

            return new GlobalCoordinates(AngleMath.Degrees(lat), AngleMath.Degrees(lon));
        }

        /// <summary>
        /// Same as the radian version, but Angle is in degrees.
        /// </summary>
        public static GlobalCoordinates CalculateEndingGlobalCoordinatesAngularDeg(GlobalCoordinates InitialPosition, double Azimuth, double Angle)
        {
            double d = 0.017453292519943295; // change from deg to rads
            double r = Angle;

            double B = Math.Acos(Math.Cos(r * d) * Math.Cos((90 - InitialPosition.Latitude.Degrees) * d) + Math.Sin((90 - InitialPosition.Latitude.Degrees) * d) * Math.Sin(r * d) * Math.Cos(Azimuth * d));
            double C = Math.Asin((Math.Sin(r * d) * Math.Sin(Azimuth * d)) / Math.Sin(B));


            double lat = 90 - B / d;
            double lon = C / d + InitialPosition.Longitude.Degrees;

            return new GlobalCoordinates(lat, lon);
        }

        /// <summary>
        /// Radius at the latitude plus an adjustment such as emitter height; returns the central
        /// angle in radians. Example: radius 6371000 and tangent length 63712 give about 0.01.
        /// </summary>
        public static double GetAngleOffset(double Latitude, double RadiusAdjustment, double TangentialRange)
        {

            double radadj = GetRadiusAtLatitude(Latitude) + RadiusAdjustment;
            return Math.Atan(TangentialRange / radadj);
        }
        public static double GetAngleOffsetDeg(double Latitude, double RadiusAdjustment, double TangentialRange)
        {
            double radadj = GetRadiusAtLatitude(Latitude) + RadiusAdjustment;
            return AngleMath.Degrees(Math.Atan(TangentialRange / radadj));
        }
        public static double GetAngleOffsetDeg(double Radius, double TangentialRange)
        {
            return AngleMath.Degrees(Math.Atan(TangentialRange / Radius));
        }

        public static double GetAngleOffset(double Radius, double TangentialRange)
        {
            return Math.Atan(TangentialRange / Radius);
        }

        public static double GetAngleOffset(GlobalCoordinates radar, GlobalCoordinates target)
        {
            // Haversine formula: hav(Δlat) + cos lat1 · cos lat2 · hav(Δlon), inverted to a
            // central angle. No radius is used, so the result does not depend on Earth size.
            return AngleMath.Arc_Haversine(AngleMath.Haversine(target.Latitude.Radians - radar.Latitude.Radians) + Math.Cos(radar.Latitude.Radians) * Math.Cos(target.Latitude.Radians) * AngleMath.Haversine(target.Longitude.Radians - radar.Longitude.Radians));
        }

        public static double GetAngleOffsetDeg(GlobalCoordinates radar, GlobalCoordinates target)
        {
            return AngleMath.Arc_HaversineDeg(AngleMath.Haversine(target.Latitude.Radians - radar.Latitude.Radians) + Math.Cos(radar.Latitude.Radians) * Math.Cos(target.Latitude.Radians) * AngleMath.Haversine(target.Longitude.Radians - radar.Longitude.Radians));
        }

        /// <summary>
        /// Provides the radius of the earth  at a given latitude, +/- 4meters given double precision
        /// </summary>
        /// <param name="Latitude">Latitude in Degrees</param>
        /// <returns></returns>
        public static double GetRadiusAtLatitude(double Latitude)
        {

            // Geocentric radius of the WGS84 ellipsoid: at 0° it is the semi-major axis, and at
            // 90° the semi-minor axis.
            double L = Latitude * (Math.PI / 180);
            double ea = Gavaghan.Geodesy.Ellipsoid.WGS84.SemiMajorAxis;
            double es = Gavaghan.Geodesy.Ellipsoid.WGS84.SemiMinorAxis;

            double LonCos = Math.Cos(L);
            double LonSin = Math.Sin(L);

            double A = ea * ea * LonCos;
            double B = es * es * LonSin;
            double C = ea * LonCos;
            double D = es * LonSin;

            return Math.Sqrt((((A * A) + (B * B)) / ((C * C) + (D * D))));
        }

        /// <summary>
        /// Provides the horizontal radius of the earch at a given latitude
        /// </summary>
        /// <param name="Latitude">Latitude in Degrees</param>
        /// <returns>Radius in meters, (horizontal component only)</returns>
        public static double GetHorizontalRadiusAtLatitude(double Latitude)
        {
            // Distance from the polar axis at that latitude.
            double r = GetRadiusAtLatitude(Latitude);
            double hr = Math.Cos(AngleMath.Radians(Latitude)) * r;

            return hr;
        }

        /// <summary>
        /// Finds the tangential range from position A to position B,
        /// using the Earth's radius at A plus an adjustment
        /// </summary>
        /// <param name="LatA"></param>
        /// <param name="LonA"></param>
        /// <param name="LatB"></param>
        /// <param name="LonB"></param>
        /// <param name="RadiusAdjustment"></param>
        /// <returns></returns>
        public static double GetTangentialRange(double LatA, double LonA, double LatB, double LonB, double RadiusAdjustment)
        {

            double toRads = 0.017453292519943295;

            // Central angle by the spherical law of cosines. For very close points, rounding can
            // push the Acos argument past 1 and return NaN.
            double A = Math.Acos(Math.Cos((90 - LatB) * toRads) *
                    Math.Cos((90 - LatA) * toRads) +
                    Math.Sin((90 - LatB) * toRads) *
                    Math.Sin((90 - LatA) * toRads) *
                    Math.Cos((LonB - LonA) * toRads));

            double initRadius = GetRadiusAtLatitude(LatA) + RadiusAdjustment;

            // Tangent length at the adjusted radius; it grows without bound as the central angle
            // nears 90°.
            return Math.Tan(A) * initRadius;
        }
        /// <summary>
        /// Returns the great circle azimuth from fix point of A to B, angular distance
        /// </summary>
        /// <param name="LatA"></param>
        /// <param name="LonA"></param>
        /// <param name="LatB"></param>
        /// <param name="LonB"></param>
        /// <returns></returns>
        public static double GetGreatCircleAzimuth(double LatA, double LonA, double LatB, double LonB)
        {
            // atan2 ( sin(Lb-La) * cos b , cos a * tan LatA – sin La * cos (Lb-La))
            double rdtd = 0.017453292519943295;
            
            // Convert to Radians
            LatA = LatA * rdtd;
            // The parameters are reused to hold radians from here on.
            LatB = LatB * rdtd;
            double LonEx = (LonB - LonA) * rdtd;
            

            double tanPartTwo = (Math.Sin(LonEx));
            double tanPartOne = (((Math.Cos(LatA)) * (Math.Tan(LatB))) - ((Math.Sin(LatA)) * (Math.Cos(LonEx))));
            // Initial bearing at A, clockwise from north, in -180° to 180° before bounding.
            double Azimuth = Math.Atan2(tanPartTwo, tanPartOne);

            Azimuth = Azimuth / rdtd;

            Azimuth = AngleMath.BoundAngle(Azimuth); // convert -180-180 to 0-360

            return Azimuth;
        }
    }
}
