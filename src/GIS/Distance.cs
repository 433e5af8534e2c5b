/*
 * Holds a range and an azimuth in degrees, tagged as a 3D or 2D measurement.
 */
using System;

namespace GURU2.GIS
{
    public class Distance
    {
        public DistanceType Type;
        public double Range;
        public double Azimuth;

        public Distance(double _Range, double _Azimuth, DistanceType _Type)
        {
            Range = _Range;
            Azimuth = _Azimuth;
            Type = _Type;
        }
    }
}
