using System;
using System.Linq;
using GURU2.Rendering;
using GURU2.Utilities;
using Gavaghan.Geodesy;
using GURU2.Data;

namespace GURU2.GIS
{
    /// <summary>
    /// Represents the geometry that is formed by a radar. This applies an increasing
    /// correction factor to beam height using Euclidian geometry
    /// </summary>
    public class BeamGeometry
    {
        // Spherical Properties:
        //  Pass-In Initial Values
        public double InitialEarthRadius;       // The Initial radius of the Earth at the radar origin
        public double EmitterHeightASL;         // Form the minimum parameters for generating a beam

        public double EmitterAzimuth;           // Passed-In Azimuth of the beam
        public double EmitterAngle;             // Initial Angle of Beam (elevation) From Weapon
        //  Absolutes (angular distance not adjusted)
        public double AngleAdjustment;          // Arc Angle only adjusted for the Beam's Tangent Line length
        public double EffectiveAngle;           // Measured Angle of the Beam in a 90-Degree Triangle
        //  Initial
        public double BeamRange;                // Initial actual range of the radar beam from weapon 

        // Calculated Sides (of right side triangle using Earth's radius (adjusted)
        public double HorizontalBeamDisplacement; // a Side
        public double VerticalBeamDisplacement;   // b Side

        public double GravitationalRadius;      // Hypotenuse
        // Tangential Line (point at which beam crosses the surface)
        public double TangentialBeamRange;     // Range based on tangential line
        // Final Ending Values
        public double FinalEarthRadius;
        public double BeamHeightASL;            // Height of the beam (more than beam displacement) over reciever location (& earth adjustment)
        public double BeamHeightARL;            // Height of the beam above the emitter's height

        public GlobalCoordinates InitialPosition;
        public GlobalCoordinates FinalPosition;

        public double FlatEarthDifference; // Difference in height using triangles from flat earcth vs. spheroid earth

        public BeamGeometry() { }
        /// <summary>
        /// Returns a beam by where it is aiming instead
        /// </summary>
        /// <param name="radar"></param>
        /// <param name="EmitterHeightASL"></param>
        /// <param name="Azimuth"></param>
        /// <param name="Elevation"></param>
        /// <param name="Range"></param>
        /// <returns></returns>
        public static BeamGeometry ToTarget(GlobalCoordinates radar, double EmitterHeightASL, double Azimuth, double Elevation, double Range)
        {
            // Forward solution: from the radar's position, azimuth, elevation and slant range,
            // find where the beam ends and how high it is. Lengths share the unit of the WGS84
            // radius, meters.
            BeamGeometry bg = new BeamGeometry();

            bg.InitialPosition = radar;

            bg.InitialEarthRadius = Haversine.GetRadiusAtLatitude(radar.Latitude.Degrees);
            bg.EmitterHeightASL = EmitterHeightASL;

            // Only negative azimuths are rejected; values of 360 or more pass through unchanged.
            if (Azimuth < 0)
                throw new Exception("Something is wrong");

            bg.EmitterAzimuth = Azimuth;
            bg.EmitterAngle = Elevation;
            bg.BeamRange = Range;

            // Split the slant range into a leg along the tangent plane and a vertical leg.
            // Example: range 10000 at 30° gives 8660 horizontal and 5000 vertical.
            bg.HorizontalBeamDisplacement = Range * Math.Cos(AngleMath.Radians(bg.EmitterAngle));
            bg.VerticalBeamDisplacement = Range * Math.Sin(AngleMath.Radians(bg.EmitterAngle));

            // b is the distance from the Earth's centre, up the emitter's radius, to the beam's
            // height. Pythagoras with the horizontal leg then gives the distance from the centre
            // to the beam end.
            double b = bg.InitialEarthRadius + bg.EmitterHeightASL + bg.VerticalBeamDisplacement;
            bg.GravitationalRadius = Math.Sqrt(b * b + bg.HorizontalBeamDisplacement * bg.HorizontalBeamDisplacement);
            // acos(b / G) is the central angle θ to the beam end. Sliding the end back along its
            // radius to emitter height leaves a tangent length of (b - V)·tan θ, which is H -
            // V·tan θ.
            double vl = Math.Tan(Math.Acos(b / bg.GravitationalRadius)) * bg.VerticalBeamDisplacement;
            bg.TangentialBeamRange = bg.HorizontalBeamDisplacement - vl;

            // atan(tangent / (radius + emitter height)) recovers θ. Adding it to the elevation
            // gives the beam's angle above the local horizontal at its end.
            bg.AngleAdjustment = AngleMath.Degrees(Haversine.GetAngleOffset(bg.InitialEarthRadius + bg.EmitterHeightASL, bg.TangentialBeamRange));
            bg.EffectiveAngle = bg.EmitterAngle + bg.AngleAdjustment;

            double distaddelev = Haversine.GetAngleOffset(bg.InitialEarthRadius + bg.EmitterHeightASL, bg.TangentialBeamRange);
            bg.FinalPosition = Haversine.CalculateEndingGlobalCoordinatesAngular(radar, Azimuth, distaddelev);
            // Height is measured against the Earth's radius at the end latitude, not at the radar.
            bg.FinalEarthRadius = Haversine.GetRadiusAtLatitude(bg.FinalPosition.Latitude.Degrees);

            bg.BeamHeightASL = bg.GravitationalRadius - bg.FinalEarthRadius;
            bg.BeamHeightARL = bg.BeamHeightASL - bg.EmitterHeightASL;
            // Height that comes from the Earth's curve alone: ASL height less the vertical leg and
            // the emitter height.
            bg.FlatEarthDifference = bg.BeamHeightASL - bg.VerticalBeamDisplacement - bg.EmitterHeightASL;

            return bg;
        }
        /// <summary>
        /// Runs an inverse calculation on a beam to get an estimated height, using the maximum tangeant line calculation (no altitude effect from beam)
        /// </summary>
        /// <param name="radar"></param>
        /// <param name="observation"></param>
        /// <param name="EmitterHeightASL"></param>
        /// <param name="Elevation"></param>
        /// <returns></returns>
        public static BeamGeometry FromSweepTarget(GlobalCoordinates radar, GlobalCoordinates observation, double EmitterHeightASL, double Elevation)
        {
            // Inverse for a known end point and elevation: solve the slant range at which the beam
            // reaches the observation's central angle, then rebuild the forward fields from it.
            BeamGeometry bg = new BeamGeometry();

            bg.InitialPosition = radar;
            bg.FinalPosition = observation;

            bg.InitialEarthRadius = Haversine.GetRadiusAtLatitude(radar.Latitude.Degrees);
            bg.FinalEarthRadius = Haversine.GetRadiusAtLatitude(observation.Latitude.Degrees);
            bg.EmitterHeightASL = EmitterHeightASL;
            bg.EmitterAngle = Elevation;

            bg.EmitterAzimuth = Haversine.GetGreatCircleAzimuth(radar.Latitude.Degrees, radar.Longitude.Degrees, observation.Latitude.Degrees, observation.Longitude.Degrees);
            bg.EmitterAzimuth = AngleMath.BoundAngle(bg.EmitterAzimuth);

            // Central angle from radar to observation in radians, from the haversine formula.
            double radadj = Haversine.GetAngleOffset(bg.InitialPosition, bg.FinalPosition);
            bg.AngleAdjustment = AngleMath.Degrees(radadj);
            bg.EffectiveAngle = bg.EmitterAngle + bg.AngleAdjustment;

            // Tangent length at emitter height that subtends that central angle.
            bg.TangentialBeamRange = (bg.InitialEarthRadius + bg.EmitterHeightASL) * Math.Tan(radadj);

            // With elevation e and central angle θ, b = 90° - e - θ and c = 90° + θ. By the law of
            // sines U = cos(e + θ) / (t·cos θ), the reciprocal of the slant range. Example: e = 0,
            // θ = 0.01 rad and radius 6371000 give a range of about 63712.
            double b = Math.PI - AngleMath.Radians(bg.EmitterAngle) - radadj - AngleMath.Radians(90);
            double c = Math.PI - AngleMath.Radians(bg.EmitterAngle) - b;
            double U = Math.Sin(b) / bg.TangentialBeamRange / Math.Sin(c);
            // With t zero and sin(b) nonzero, U is infinite; that happens when the observation
            // sits at the radar's position.
            if (double.IsInfinity(U))
            {
                bg.BeamRange = 0; // The beam will never cross the surface of the Earth, therefore it has failed with a range of 0
            }
            else
                bg.BeamRange = (double)(1.0m / (decimal)U);

            bg.HorizontalBeamDisplacement = Math.Cos(AngleMath.Radians(bg.EmitterAngle)) * bg.BeamRange;
            bg.VerticalBeamDisplacement = Math.Sin(AngleMath.Radians(bg.EmitterAngle)) * bg.BeamRange;

            double X = bg.InitialEarthRadius + bg.EmitterHeightASL + bg.VerticalBeamDisplacement;
            bg.GravitationalRadius = Math.Sqrt(X * X + bg.HorizontalBeamDisplacement * bg.HorizontalBeamDisplacement);

            bg.BeamHeightASL = bg.GravitationalRadius - bg.FinalEarthRadius;
            bg.BeamHeightARL = bg.BeamHeightASL - bg.EmitterHeightASL;
            bg.FlatEarthDifference = bg.BeamHeightASL - bg.VerticalBeamDisplacement - bg.EmitterHeightASL;

            return bg;
        }

        /// <summary>
        /// Runs an inverse calculation on a beam from the radar to a target at a known height
        /// </summary>
        /// <param name="radar"></param>
        /// <param name="observation"></param>
        /// <param name="EmitterHeightASL"></param>
        /// <param name="TargetHeightASL"></param>
        /// <returns></returns>
        public static BeamGeometry FromTarget(GlobalCoordinates radar, GlobalCoordinates observation, double EmitterHeightASL, double TargetHeightASL)
        {
            // Inverse for a known target height: the slant range is the straight line between the
            // two 3D points, and the elevation is solved from it.
            BeamGeometry bg = new BeamGeometry();

            bg.InitialPosition = radar;
            bg.FinalPosition = observation;

            bg.InitialEarthRadius = Haversine.GetRadiusAtLatitude(radar.Latitude.Degrees);
            bg.FinalEarthRadius = Haversine.GetRadiusAtLatitude(observation.Latitude.Degrees);
            bg.EmitterHeightASL = EmitterHeightASL;

            bg.EmitterAzimuth = Haversine.GetGreatCircleAzimuth(radar.Latitude.Degrees, radar.Longitude.Degrees, observation.Latitude.Degrees, observation.Longitude.Degrees);
            bg.EmitterAzimuth = AngleMath.BoundAngle(bg.EmitterAzimuth);

            double radadj = Haversine.GetAngleOffset(bg.InitialPosition, bg.FinalPosition);
            bg.AngleAdjustment = AngleMath.Degrees(radadj);

            // Use the more precise cartesian distance calculation for the range
            CartesianCoordinate radarPos = CartesianCoordinate.FromGlobalCoordinates(radar.Latitude.Degrees, radar.Longitude.Degrees, EmitterHeightASL);
            CartesianCoordinate obsPos = CartesianCoordinate.FromGlobalCoordinates(observation.Latitude.Degrees, observation.Longitude.Degrees, TargetHeightASL);
          
            double cartDist = radarPos.DistanceTo(obsPos).Range;

            double TargetGRadius = bg.FinalEarthRadius + TargetHeightASL;

            // Law of sines in the triangle centre-radar-target. The angle at the radar is 90° + e,
            // so cos e = sin θ · target radius / range, and e = 90° - asin of that.
            double U = Math.Sin(radadj) / cartDist * TargetGRadius;
            // Asin returns at most 90°, so the sign is taken from whether the target lies below the
            // radar's local horizontal; a U above 1 from rounding gives NaN.
            bg.EmitterAngle = 90 - AngleMath.Degrees(Math.Asin(U));
            if (TargetGRadius * Math.Cos(radadj) < bg.InitialEarthRadius + bg.EmitterHeightASL)
                bg.EmitterAngle = -bg.EmitterAngle;

            bg.EffectiveAngle = bg.EmitterAngle + bg.AngleAdjustment;
            bg.BeamRange = cartDist;

            // Uses the radar's radius plus emitter height; target height does not enter.
            bg.TangentialBeamRange = (bg.InitialEarthRadius + bg.EmitterHeightASL) * Math.Tan(radadj);

            bg.HorizontalBeamDisplacement = Math.Cos(AngleMath.Radians(bg.EmitterAngle)) * bg.BeamRange;
            bg.VerticalBeamDisplacement = Math.Sin(AngleMath.Radians(bg.EmitterAngle)) * bg.BeamRange;

            double X = bg.InitialEarthRadius + bg.EmitterHeightASL + bg.VerticalBeamDisplacement;
            bg.GravitationalRadius = Math.Sqrt(X * X + bg.HorizontalBeamDisplacement * bg.HorizontalBeamDisplacement);

            bg.BeamHeightASL = bg.GravitationalRadius - bg.FinalEarthRadius;
            bg.BeamHeightARL = bg.BeamHeightASL - bg.EmitterHeightASL;
            bg.FlatEarthDifference = bg.BeamHeightASL - bg.VerticalBeamDisplacement - bg.EmitterHeightASL;


            return bg;
        }


        /// <summary>
        /// Same forward steps as ToTarget, returning only the end position; any azimuth is accepted
        /// here.
        /// </summary>
        public static GlobalCoordinates GetFinalPosition(GlobalCoordinates radar, double EmitterHeightASL, double Azimuth, double Elevation, double Range)
        {

            BeamGeometry bg = new BeamGeometry();
            bg.InitialEarthRadius = Haversine.GetRadiusAtLatitude(radar.Latitude.Degrees);
            bg.EmitterHeightASL = EmitterHeightASL;

            bg.EmitterAngle = Elevation;

            double r = AngleMath.Radians(bg.EmitterAngle);

            bg.HorizontalBeamDisplacement = Range * Math.Cos(r);
            bg.VerticalBeamDisplacement = Range * Math.Sin(r);

            double b = bg.InitialEarthRadius + bg.EmitterHeightASL + bg.VerticalBeamDisplacement;
            bg.GravitationalRadius = Math.Sqrt(b * b + bg.HorizontalBeamDisplacement * bg.HorizontalBeamDisplacement);
            double vl = Math.Tan(Math.Acos(b / bg.GravitationalRadius)) * bg.VerticalBeamDisplacement;
            bg.TangentialBeamRange = bg.HorizontalBeamDisplacement - vl;

            double distaddelev = Haversine.GetAngleOffset(bg.InitialEarthRadius + bg.EmitterHeightASL, bg.TangentialBeamRange);
            bg.FinalPosition = Haversine.CalculateEndingGlobalCoordinatesAngular(radar, Azimuth, distaddelev);

            return bg.FinalPosition;
        }

        /// <summary>
        /// Overload using a BeamInfo's cached sines and cosines, so repeated calls with one beam
        /// skip the trig.
        /// </summary>
        public static GlobalCoordinates GetFinalPosition(GlobalCoordinates radar, double EmitterHeightASL, BeamInfo Beam, double Range)
        {
            
            BeamGeometry bg = new BeamGeometry();
            bg.InitialEarthRadius = Haversine.GetRadiusAtLatitude(radar.Latitude.Degrees);
            bg.EmitterHeightASL = EmitterHeightASL;

            bg.EmitterAngle = Beam.Elevation;

            bg.HorizontalBeamDisplacement = Range * Beam.CosElevation;
            bg.VerticalBeamDisplacement = Range * Beam.SinElevation;

            double b = bg.InitialEarthRadius + bg.EmitterHeightASL + bg.VerticalBeamDisplacement;
            bg.GravitationalRadius = Math.Sqrt(b * b + bg.HorizontalBeamDisplacement * bg.HorizontalBeamDisplacement);
            double vl = Math.Tan(Math.Acos(b / bg.GravitationalRadius)) * bg.VerticalBeamDisplacement;
            bg.TangentialBeamRange = bg.HorizontalBeamDisplacement - vl;

            double distaddelev = Haversine.GetAngleOffset(bg.InitialEarthRadius + bg.EmitterHeightASL, bg.TangentialBeamRange);
            bg.FinalPosition = Haversine.CalculateEndingGlobalCoordinatesAngular(radar, Beam, distaddelev);

            return bg.FinalPosition;
        }

        /// <summary>
        /// Returns only the tangent length at emitter height; Azimuth and the radar's longitude are
        /// not used.
        /// </summary>
        public static double GetTangentialRange(GlobalCoordinates radar, double EmitterHeightASL, double Azimuth, double Elevation, double Range)
        {
            BeamGeometry bg = new BeamGeometry();
            bg.InitialEarthRadius = Haversine.GetRadiusAtLatitude(radar.Latitude.Degrees);
            bg.EmitterHeightASL = EmitterHeightASL;

            bg.EmitterAngle = Elevation;

            bg.HorizontalBeamDisplacement = Range * Math.Cos(AngleMath.Radians(bg.EmitterAngle));
            bg.VerticalBeamDisplacement = Range * Math.Sin(AngleMath.Radians(bg.EmitterAngle));

            double b = bg.InitialEarthRadius + bg.EmitterHeightASL + bg.VerticalBeamDisplacement;
            bg.GravitationalRadius = Math.Sqrt(b * b + bg.HorizontalBeamDisplacement * bg.HorizontalBeamDisplacement);
            double vl = Math.Tan(Math.Acos(b / bg.GravitationalRadius)) * bg.VerticalBeamDisplacement;
            bg.TangentialBeamRange = bg.HorizontalBeamDisplacement - vl;

            return bg.TangentialBeamRange;
        }




    }
}
