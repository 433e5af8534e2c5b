/*
 * Ray subtype that passes all its constructor arguments unchanged to Ray and adds nothing else.
 */
using System;
using System.Collections.Generic;

namespace GURU2.Data
{
    class TimeSeriesRay : Ray
    {
        public TimeSeriesRay(double Azimuth, double Elevation, DateTime Time, double GateStart, double GateSpacing, List<float[]> MomentData) : base (Azimuth, Elevation, Time, GateStart, GateSpacing, MomentData)
        {

        }
    }
}
