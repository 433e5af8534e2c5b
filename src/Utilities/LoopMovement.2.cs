/*
 * Keeps one static, time-ordered list of control points, each holding a position and a map scale,
 * and when enabled interpolates linearly between the two points around a given time. Times before
 * the first point or after the last one are held at the end values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GURU2.Utilities
{
    public class LoopControlPoint
    {
        /// <summary>
        /// These defaults are always replaced by the constructor.
        /// </summary>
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
    public static class LoopMovement
    {
        /// <summary>
        /// Static, so every caller shares and changes the same path.
        /// </summary>
        private static List<LoopControlPoint> ControlPoints = new List<LoopControlPoint>();
        private static bool Enabled = false;
        private static LoopMovementMode Mode = LoopMovementMode.Linear;
        public static void Enable() { Enabled = true; }
        public static void Disable() { Enabled = false; }
        public static void SetMode(LoopMovementMode inMode) { Mode = inMode; }
        /// <summary>
        /// Re-sorting after each add keeps the list in time order, which the bracketing search in
        /// GetPosition relies on. OrderBy is stable, so points with equal times keep their
        /// insertion order.
        /// </summary>
        public static void AddControlPoint(LoopControlPoint inControlPoint) { 
            ControlPoints.Add(inControlPoint); 
            ControlPoints = ControlPoints.OrderBy(x => x.Time).ToList();
        }
        public static void ClearControlPoints() { ControlPoints.Clear(); }
        /// <summary>
        /// Returns latitude, longitude and meters per pixel, or null when disabled or when no
        /// points exist.
        /// </summary>
        public static double[] GetPosition(DateTime inTime)
        {
            // Return null if not enabled:
            if (!Enabled) return null;

            // Return null if there are no control points:
            if (ControlPoints.Count == 0) return null;

            // If there's only one control point, that's where we stay the whole time:
            if (ControlPoints.Count == 1) return new double[] { ControlPoints[0].Latitude, ControlPoints[0].Longitude, ControlPoints[0].MetersPerPixel };

            // Before all control points:
            if (inTime <= ControlPoints[0].Time) return new double[] { ControlPoints[0].Latitude, ControlPoints[0].Longitude, ControlPoints[0].MetersPerPixel };

            // After all control points:
            if (inTime >= ControlPoints[ControlPoints.Count - 1].Time) return new double[] { ControlPoints[ControlPoints.Count - 1].Latitude, ControlPoints[ControlPoints.Count - 1].Longitude, ControlPoints[ControlPoints.Count - 1].MetersPerPixel };

            // Let's find the two points we are in the middle of:
            int cpA = -1;
            int cpB = -1;

            // By this point inTime lies strictly between the first and last times, so a sorted
            // list always yields a bracketing pair.
            for(int i = 0; i < ControlPoints.Count - 1; i++)
            {
                if(inTime >= ControlPoints[i].Time && inTime <= ControlPoints[i+1].Time)
                {
                    cpA = i;
                    cpB = i + 1;
                    break;
                }
            }
            
            double totalTime = (ControlPoints[cpB].Time - ControlPoints[cpA].Time).TotalSeconds;
            double elapsedTime = (inTime - ControlPoints[cpA].Time).TotalSeconds;
            // Example: points at 12:00 and 12:10 with inTime 12:04 give 240/600 = 0.4, so a
            // latitude going from 35 to 36 gives 35.4.
            double percentage = elapsedTime / totalTime;

            // Calculate difference between start and end time:
            double latDiff = ControlPoints[cpB].Latitude - ControlPoints[cpA].Latitude;
            double lonDiff = ControlPoints[cpB].Longitude - ControlPoints[cpA].Longitude;
            double mppDiff = ControlPoints[cpB].MetersPerPixel - ControlPoints[cpA].MetersPerPixel;

            // Now add the correct percentage along:
            double lat = ControlPoints[cpA].Latitude + (latDiff * percentage);
            double lon = ControlPoints[cpA].Longitude + (lonDiff * percentage);
            double mpp = ControlPoints[cpA].MetersPerPixel + (mppDiff * percentage);
            return new double[] { lat, lon, mpp };
        }
    }
}
