using System;
using System.Collections.Generic;
using System.Linq;

namespace GURU2.Utilities
{
    public enum LoopMovementMode { Linear, Spline };

    /// <summary>
    /// One timed waypoint. Position and zoom between waypoints are interpolated from these.
    /// </summary>
    public class LoopControlPoint //contains information about user-defined movement path for the loop-feature rendering (via LookTo)
    {
        public DateTime Time = DateTime.MinValue;
        public double Latitude = double.NegativeInfinity;
        public double Longitude = double.NegativeInfinity;
        public double MetersPerPixel = double.NegativeInfinity;

        public LoopControlPoint(DateTime inTime, double inLatitude, double inLongitude, double inMPP)
        {
            Time = inTime;
            Latitude = inLatitude;
            Longitude = inLongitude;
            MetersPerPixel = inMPP;
        }
    }

    /// <summary>
    /// Shared static state with no locking, so all callers see and change the same list.
    /// </summary>
    public static class LoopMovement //contains methods for parameterized loop-based movement
    {
        private static List<LoopControlPoint> ControlPoints = new List<LoopControlPoint>(); //list of control points
        private static bool Enabled = false; //whether or not loop-driven movements are enabled
        private static LoopMovementMode Mode = LoopMovementMode.Linear; //movement mode (linear from one control point to another, or spline)

        public static void Enable() //sets Enabled to true
        {
            Enabled = true;
        }

        public static void Disable() //sets Enabled to false
        {
            Enabled = false;
        }

        public static void SetMode(LoopMovementMode inMode) //changes mode type
        {
            Mode = inMode;
        }

        public static void AddControlPoint(LoopControlPoint inControlPoint) //adds a control point to the list
        {
            ControlPoints.Add(inControlPoint);
            // The list is re-sorted after every add, so GetPosition can assume ascending times.
            // Adding a point with an existing time keeps both points.
            ControlPoints = ControlPoints.OrderBy(x => x.Time).ToList();
        }

        public static void ClearControlPoints() //removes all control points from the list
        {
            ControlPoints.Clear();
        }

        /// <summary>
        /// Returns { latitude, longitude, meters-per-pixel }, or null when disabled or with no
        /// points. Before the first time and after the last time the end point is held. Mode is
        /// never read here, so the result is always linear.
        /// </summary>
        public static double[] GetPosition(DateTime inTime) //returns location at the specified time, provided it's within a loop
        {
            if (!Enabled)
                return null; //go home
            if (ControlPoints.Count == 0)
                return null; //go home
            if (ControlPoints.Count == 1)
                return new double[] { ControlPoints[0].Latitude, ControlPoints[0].Longitude, ControlPoints[0].MetersPerPixel };//go home
            if (inTime <= ControlPoints[0].Time)
                return new double[] { ControlPoints[0].Latitude, ControlPoints[0].Longitude, ControlPoints[0].MetersPerPixel }; //go home
            if (inTime >= ControlPoints[ControlPoints.Count - 1].Time)
                return new double[] { ControlPoints[ControlPoints.Count - 1].Latitude, ControlPoints[ControlPoints.Count - 1].Longitude, ControlPoints[ControlPoints.Count - 1].MetersPerPixel }; //go home

            int PointA = -1, PointB = -1;
            for (int i = 0; i < ControlPoints.Count - 1; i++) //search for the current pair of bounding times
            {
                if (inTime >= ControlPoints[i].Time && inTime <= ControlPoints[i + 1].Time)
                {
                    PointA = i;
                    PointB = i + 1;
                    break;
                }
            }

            // Reached only when the first point's time is before inTime and the last point's is
            // after it, so the search has found a bracketing pair. With duplicate times the pair
            // can span zero seconds; then Ratio is NaN or infinite, since double division does not
            // throw.
            double TotalSeconds = (ControlPoints[PointB].Time - ControlPoints[PointA].Time).TotalSeconds; //total number of seconds between points
            double DesiredSeconds = (inTime - ControlPoints[PointA].Time).TotalSeconds; //total number of seconds between time A and the desired time
            // Example: points at 12:00:00 and 12:00:40 and inTime 12:00:10 give 10 / 40 = 0.25, so
            // the result sits a quarter of the way from A to B.
            double Ratio = DesiredSeconds / TotalSeconds; //ratio of desired to total seconds

            //now interpolate outward between the lat-longs based on the linear distance
            double DeltaLat = ControlPoints[PointB].Latitude - ControlPoints[PointA].Latitude;
            double DeltaLon = ControlPoints[PointB].Longitude - ControlPoints[PointA].Longitude;
            double DeltaMPP = ControlPoints[PointB].MetersPerPixel - ControlPoints[PointA].MetersPerPixel;

            double Latitude = ControlPoints[PointA].Latitude + (DeltaLat * Ratio);
            double Longitude = ControlPoints[PointA].Longitude + (DeltaLon * Ratio);
            double MetersPerPixel = ControlPoints[PointA].MetersPerPixel + (DeltaMPP * Ratio);

            return new double[] { Latitude, Longitude, MetersPerPixel };
        }
    }
}
