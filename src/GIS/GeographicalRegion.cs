/*
 * Describes a latitude/longitude rectangle with default view settings, a list of shapefile maps
 * and a name, and tests whether a coordinate falls inside that rectangle.
 */
using System.Collections.Generic;
using Gavaghan.Geodesy;

namespace GURU2.GIS
{
    public class GeographicalRegion
    {
        public double NorthBound = 0;
        public double SouthBound = 0;
        public double EastBound = 0;
        public double WestBound = 0;

        public double DefaultLLLat = 0;
        public double DefaultLLLon = 0;
        public double DefaultCanvasHeight = 0;
        public double MaxHeight = 0;

        public double StandardParallel = double.NegativeInfinity;
        public List<Shapefile> Maps = new List<Shapefile>();

        public string Name = "NONE";

        /// <summary>
        /// Arguments come in north, south, west, east order, which differs from the field order.
        /// When the last argument is omitted, StandardParallel stays negative infinity.
        /// </summary>
        public GeographicalRegion(double _NB, double _SB, double _WB, double _EB, double _LLLat, double _LLLon, double _DH, double _MH, double _SP = double.NegativeInfinity)
        {
            this.NorthBound = _NB;
            this.SouthBound = _SB;
            this.WestBound = _WB;
            this.EastBound = _EB;
            this.DefaultLLLat = _LLLat;
            this.DefaultLLLon = _LLLon;
            this.DefaultCanvasHeight = _DH;
            this.MaxHeight = _MH;
            this.StandardParallel = _SP;
        }
        /// <summary>
        /// All four comparisons are strict, so a point lying exactly on a bound counts as outside.
        /// If WestBound is not less than EastBound, no longitude qualifies.
        /// </summary>
        public bool IsInRegion(GlobalCoordinates gc)
        {
            if (gc.Latitude.Degrees < this.NorthBound)
                if (gc.Latitude.Degrees > this.SouthBound)
                    if (gc.Longitude.Degrees > this.WestBound)
                        if (gc.Longitude.Degrees < this.EastBound)
                            return true;
            return false;
        }

        public double GetMaxHeight()
        {
            return MaxHeight;
        }
    }
}
