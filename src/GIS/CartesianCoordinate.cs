/*
 * Converts positions between latitude/longitude/altitude and an earth-centred XYZ frame, builds
 * local XYZ points from azimuth, range and elevation, and measures straight-line or horizontal
 * separations between points as Distance values. FromGlobalCoordinates uses the latitude-dependent
 * radius from Haversine.GetRadiusAtLatitude, and BeamGeometry.FromTarget pairs it with DistanceTo
 * to get a slant range. X, Y and Z are public and mutable: Offset changes a point in place, while
 * Modify returns a new one.
 */
using System;
using GURU2.Utilities;
using Gavaghan.Geodesy;

namespace GURU2.GIS
{
    internal class CartesianCoordinate
    {   
        /// <summary>
        /// RTD and APPEARTHRAD are used by the distance and FromAzRangElev methods below, and DTR
        /// only by FromAzRangElev.
        /// </summary>
        private static double RTD = 57.29577951308232;
        private static double DTR = 0.017453292519943295;
        private static double APPEARTHRAD = 6371000;

        public double X;
        public double Y;
        public double Z;

        /// <summary>
        /// Only FromAzRangElev fills HDist and VDist; points made any other way leave them at zero.
        /// </summary>
        public double HDist;
        public double VDist;

        public CartesianCoordinate(double _X, double _Y, double _Z)
        {
            X = _X;
            Y = _Y;
            Z = _Z;
        }
        public void Offset(double _X, double _Y, double _Z)
        {
            X += _X;
            Y += _Y;
            Z += _Z;
        }
        public void Offset(double[] XYZ, double Factor)
        {
            X += XYZ[0] * Factor;
            Y += XYZ[1] * Factor;
            Z += XYZ[2] * Factor;
        }

        /// <summary>
        /// Z lies along the polar axis and X points toward longitude 0. The radius is the
        /// latitude's radius plus AltitudeMSL. Example: latitude 0, longitude 90 gives x≈0, y = R +
        /// altitude, z = 0.
        /// </summary>
        public static CartesianCoordinate FromGlobalCoordinates(double Latitude, double Longitude, double AltitudeMSL)
        {
            double R = Haversine.GetRadiusAtLatitude(Latitude);
            double RAlt = R + AltitudeMSL;

            double z = Math.Sin(AngleMath.Radians(Latitude)) * RAlt;
            double t = RAlt * Math.Cos(AngleMath.Radians(Latitude));

            double x = t * Math.Cos(AngleMath.Radians(Longitude));
            double y = t * Math.Sin(AngleMath.Radians(Longitude));

            return new CartesianCoordinate(x, y, z);
        }
        /// <summary>
        /// Recovers latitude and longitude from the direction of the vector only, so altitude is
        /// dropped; a point made by FromGlobalCoordinates gives back the same latitude and
        /// longitude.
        /// </summary>
        public GlobalCoordinates ToGlobalCoordinates()
        {
            double lat = AngleMath.Degrees(Math.Atan2(Z, Math.Sqrt(X * X + Y * Y)));
            double lon = AngleMath.Degrees(Math.Atan2(Y, X));
            

            return new GlobalCoordinates(lat, lon);
        }

        /// <summary>
        /// Azimuth runs clockwise from +Y: it is 90 minus the atan2 angle measured from +X, then
        /// bounded. Example: ΔX=0, ΔY=1 gives atan2 90°, so azimuth 0; ΔX=1, ΔY=0 gives azimuth 90.
        /// </summary>
        public Distance DistanceTo(CartesianCoordinate B)
        {
            CartesianCoordinate A = this;

            double checkradarX = B.X - A.X;
            double checkradarY = B.Y - A.Y;
            double checkradarZ = B.Z - A.Z;

            double Range = Math.Sqrt(Math.Abs(checkradarX * checkradarX + checkradarY * checkradarY + checkradarZ * checkradarZ));
            double Azimuth = 90 - RTD * Math.Atan2(checkradarY,checkradarX);
            Azimuth = AngleMath.BoundAngle(Azimuth);

            return new Distance(Range,Azimuth,DistanceType.Dist3D);
        }
        /// <summary>
        /// Same as DistanceTo but ignores Z, giving the separation in the XY plane.
        /// </summary>
        public Distance HorizontalDistanceTo(CartesianCoordinate B)
        {
            CartesianCoordinate A = this;

            double checkradarX = B.X - A.X;
            double checkradarY = B.Y - A.Y;

            double Range = Math.Sqrt(checkradarX * checkradarX + checkradarY * checkradarY);
            double Azimuth = 90 - RTD * Math.Atan2(checkradarY, checkradarX);
            Azimuth = AngleMath.BoundAngle(Azimuth);
            return new Distance(Range, Azimuth, DistanceType.Dist2D);
        }
        /// <summary>
        /// X points toward azimuth 90, Y toward azimuth 0 and Z up. Example: azimuth 90, range
        /// 1000, elevation 0 gives X=1000, Y≈0, Z=0. VDist is the law-of-cosines height above a
        /// sphere of radius APPEARTHRAD whose top touches the origin, so it is never less than Z.
        /// </summary>
        public static CartesianCoordinate FromAzRangElev(double Azimuth, double Range, double Elevation)
        {
            CartesianCoordinate point = new CartesianCoordinate(-1, -1, -1);

            point.X = Range * Math.Cos(DTR * (90 - Azimuth)) * Math.Cos(DTR * (Elevation));
            point.Y = Range * Math.Sin(DTR * (90 - Azimuth)) * Math.Cos(DTR * (Elevation));
            point.Z = Range * Math.Sin(DTR * (Elevation));

            point.HDist = Range * Math.Cos(DTR * Elevation);
            point.VDist = Math.Sqrt(Range * Range + APPEARTHRAD * APPEARTHRAD + 2 * APPEARTHRAD * (point.Z)) - APPEARTHRAD;

            return point;
        }

        public static CartesianCoordinate Modify(CartesianCoordinate Initial, double XChange, double YChange, double ZChange)
        {
            return new CartesianCoordinate(-1, -1, -1) {X = Initial.X + XChange, Y = Initial.Y + YChange, Z = Initial.Z + ZChange };
        }

        /// <summary>
        /// Both points are measured from the same origin, so the result is their separation, with
        /// the azimuth from the first to the second.
        /// </summary>
        public static Distance CalculateDistance(double Az1, double Rng1, double Ele1, double Az2, double Rng2, double Ele2)
        {
            CartesianCoordinate a = CartesianCoordinate.FromAzRangElev(Az1, Rng1, Ele1);
            CartesianCoordinate b = CartesianCoordinate.FromAzRangElev(Az2, Rng2, Ele2);

            return a.DistanceTo(b);
        }
        public static Distance CalculateHorizontalDistance(double Az1, double Rng1, double Ele1, double Az2, double Rng2, double Ele2)
        {
            CartesianCoordinate a = CartesianCoordinate.FromAzRangElev(Az1, Rng1, Ele1);
            CartesianCoordinate b = CartesianCoordinate.FromAzRangElev(Az2, Rng2, Ele2);

            return a.HorizontalDistanceTo(b);
        }

    }
}
