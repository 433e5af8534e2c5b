// Stand-in for Gavaghan.Geodesy (not served here): the geodetic types the program calls, with the
// direct and inverse problems on the ellipsoid solved by GeographicLib.NET.
using System;
using GeographicLib;

namespace Gavaghan.Geodesy
{
    public struct Angle
    {
        private readonly double degrees;

        public Angle(double degrees)
        {
            this.degrees = degrees;
        }

        public double Degrees { get { return degrees; } }

        public double Radians { get { return degrees * Math.PI / 180.0; } }

        public static implicit operator Angle(double degrees)
        {
            return new Angle(degrees);
        }
    }

    public class Ellipsoid
    {
        public static readonly Ellipsoid WGS84 = new Ellipsoid(Geodesic.WGS84);

        internal readonly Geodesic Geodesic;

        private Ellipsoid(Geodesic geodesic)
        {
            Geodesic = geodesic;
        }

        public double SemiMajorAxis { get { return Geodesic.EquatorialRadius; } }

        public double SemiMinorAxis { get { return Geodesic.EquatorialRadius * (1 - Geodesic.Flattening); } }
    }

    /// <summary>Latitude in [-90, 90] and longitude in (-180, 180], in degrees.</summary>
    public struct GlobalCoordinates
    {
        private readonly Angle latitude;
        private readonly Angle longitude;

        public GlobalCoordinates(Angle latitude, Angle longitude)
        {
            double lat = latitude.Degrees % 360, lon = longitude.Degrees;
            if (lat > 180) lat -= 360;
            if (lat < -180) lat += 360;
            // Past a pole the point lies on the opposite meridian.
            if (lat > 90) { lat = 180 - lat; lon += 180; }
            if (lat < -90) { lat = -180 - lat; lon += 180; }
            lon %= 360;
            if (lon > 180) lon -= 360;
            if (lon <= -180) lon += 360;
            this.latitude = lat;
            this.longitude = lon;
        }

        public Angle Latitude { get { return latitude; } }

        public Angle Longitude { get { return longitude; } }
    }

    public struct GlobalPosition
    {
        private readonly GlobalCoordinates coordinates;
        private readonly double elevation;

        public GlobalPosition(GlobalCoordinates coords, double elevation)
        {
            coordinates = coords;
            this.elevation = elevation;
        }

        public GlobalCoordinates Coordinates { get { return coordinates; } }

        public Angle Latitude { get { return coordinates.Latitude; } }

        public Angle Longitude { get { return coordinates.Longitude; } }

        public double Elevation { get { return elevation; } }
    }

    public struct GeodeticCurve
    {
        private readonly double distance;
        private readonly Angle azimuth;

        internal GeodeticCurve(double ellipsoidalDistance, Angle azimuth)
        {
            distance = ellipsoidalDistance;
            this.azimuth = azimuth;
        }

        /// <summary>Metres along the geodesic.</summary>
        public double EllipsoidalDistance { get { return distance; } }

        /// <summary>Forward azimuth at the start, degrees in [0, 360).</summary>
        public Angle Azimuth { get { return azimuth; } }
    }

    public class GeodeticCalculator
    {
        /// <summary>Inverse problem: distance and initial bearing from start to end.</summary>
        public GeodeticCurve CalculateGeodeticCurve(Ellipsoid ellipsoid, GlobalCoordinates start, GlobalCoordinates end)
        {
            ellipsoid.Geodesic.Inverse(start.Latitude.Degrees, start.Longitude.Degrees, end.Latitude.Degrees, end.Longitude.Degrees,
                out double s12, out double azi1, out double azi2);
            return new GeodeticCurve(s12, azi1 < 0 ? azi1 + 360 : azi1);
        }

        /// <summary>Direct problem: the point reached from start along startBearing after distance metres.</summary>
        public GlobalCoordinates CalculateEndingGlobalCoordinates(Ellipsoid ellipsoid, GlobalCoordinates start, Angle startBearing, double distance)
        {
            ellipsoid.Geodesic.Direct(start.Latitude.Degrees, start.Longitude.Degrees, startBearing.Degrees, distance,
                out double lat2, out double lon2);
            return new GlobalCoordinates(lat2, lon2);
        }
    }
}
