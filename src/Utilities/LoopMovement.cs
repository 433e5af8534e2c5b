/*
 * Stores time-ordered control points, each a latitude, longitude and meters-per-pixel scale, and,
 * while enabled, returns the view for a given frame time. GetPosition clamps to the first or last
 * point outside their time range and interpolates linearly between the two points that bracket the
 * time. All state is static, so every caller shares the same points and on/off switch.
 * AddControlPoint re-sorts after each insertion, and GetPosition relies on that ascending order to
 * pick the bracketing pair.
 */
using GURU2.IO;
using GURU2.PlottingLibrary;
using GURU2.RadarInterface;
using GURU2.UserControls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace GURU2.Utilities
{
    /// <summary>
    /// Video loop movement! A user can specify a set of coordinates that the media will transition between over the course of the loop.
    /// This allows for timed "zooming" or "panning" to specific locations.
    /// </summary>
    public static class LoopMovement
    {
        /// <summary>
        /// Kept in ascending Time order by AddControlPoint.
        /// </summary>
        private static List<LoopControlPoint> ControlPoints = new List<LoopControlPoint>();
        /// <summary>
        /// While false, GetPosition returns null whatever points are stored.
        /// </summary>
        private static bool Enabled = false;
        private static LoopMovementMode Mode = LoopMovementMode.Linear;
        public static void Enable()
        {
            Enabled = true;
        }

        public static void Disable()
        {
            Enabled = false;
        }

        /// <summary>
        /// Only linear supported right now
        /// </summary>
        /// <param name="inMode"></param>
        public static void SetMode(LoopMovementMode inMode)
        {
            Mode = inMode;
        }

        public static void AddControlPoint(LoopControlPoint inControlPoint)
        {
            ControlPoints.Add(inControlPoint);
            // OrderBy is stable, so points with equal times keep their insertion order; the field
            // is replaced by the new sorted list.
            ControlPoints = ControlPoints.OrderBy(x => x.Time).ToList();
        }

        public static void ClearControlPoints()
        {
            ControlPoints.Clear();
        }

        /// <summary>
        /// Returns {latitude, longitude, metersPerPixel}, or null when disabled or when no points
        /// exist; GetPosition interpolates linearly whatever Mode holds.
        /// </summary>
        public static double[] GetPosition(DateTime inTime)
        {
            if (!Enabled)
                return null;
            if (ControlPoints.Count == 0)
                return null;
            // A single point is returned for every time.
            if (ControlPoints.Count == 1)
                return new double[] { ControlPoints[0].Latitude, ControlPoints[0].Longitude, ControlPoints[0].MetersPerPixel };
            // Times before the first point or after the last are clamped to that point, so the
            // scan below only sees times strictly inside the range.
            if (inTime <= ControlPoints[0].Time)
                return new double[] { ControlPoints[0].Latitude, ControlPoints[0].Longitude, ControlPoints[0].MetersPerPixel };
            if (inTime >= ControlPoints[ControlPoints.Count - 1].Time)
                return new double[] { ControlPoints[ControlPoints.Count - 1].Latitude, ControlPoints[ControlPoints.Count - 1].Longitude, ControlPoints[ControlPoints.Count - 1].MetersPerPixel };

            int startControlPoint = -1;
            int endControlPoint = -1;
            // The first pair whose times enclose inTime wins; the clamps above ensure a pair is
            // found.
            for (int y = 0; y < ControlPoints.Count - 1; y++)
            {
                if (inTime >= ControlPoints[y].Time && inTime <= ControlPoints[y + 1].Time)
                {
                    startControlPoint = y;
                    endControlPoint = y + 1;
                    break;
                }
            }
            double spanSeconds = (ControlPoints[endControlPoint].Time - ControlPoints[startControlPoint].Time).TotalSeconds;
            // E.g. points at 10:00:00 (lat 35, scale 100) and 10:00:40 (lat 36, scale 50): at
            // 10:00:10 the weight is 10/40 = 0.25, giving lat 35.25 and scale 87.5.
            double weight = (inTime - ControlPoints[startControlPoint].Time).TotalSeconds / spanSeconds;

            double latSpan = ControlPoints[endControlPoint].Latitude - ControlPoints[startControlPoint].Latitude;
            double lonSpan = ControlPoints[endControlPoint].Longitude - ControlPoints[startControlPoint].Longitude;
            double mppSpan = ControlPoints[endControlPoint].MetersPerPixel - ControlPoints[startControlPoint].MetersPerPixel;

            double latitude = ControlPoints[startControlPoint].Latitude + (latSpan * weight);
            double longitude = ControlPoints[startControlPoint].Longitude + (lonSpan * weight);
            double metersPerPixel = ControlPoints[startControlPoint].MetersPerPixel + (mppSpan * weight);

            return new double[] { latitude, longitude, metersPerPixel };
        }
    }

    /// <summary>
    /// A loop control point!
    /// </summary>
    public class LoopControlPoint
    {
        /// <summary>
        /// The constructor overwrites these defaults, so they only show if a field is later read
        /// before being set some other way.
        /// </summary>
        public DateTime Time = DateTime.MinValue;
        public double Latitude = Double.NegativeInfinity; // degrees North/South
        public double Longitude = Double.NegativeInfinity; // degrees East/West
        public double MetersPerPixel = Double.NegativeInfinity; // Meters Per Pixel
        public LoopControlPoint(DateTime inTime, double inLatitude, double inLongitude, double inMPP)
        {
            Time = inTime;
            Latitude = inLatitude;
            Longitude = inLongitude;
            MetersPerPixel = inMPP;
        }
    }
}
