/*
 * Holds a beam's azimuth and elevation in degrees, together with their radians, sines and cosines,
 * all computed once so that BeamGeometry.GetFinalPosition and
 * Haversine.CalculateEndingGlobalCoordinatesAngular can reuse them across many ranges.
 */
using System;
using GURU2.Utilities;
namespace GURU2.GIS
{
    /// <summary>
    /// Provides common info for beams for speed of geometry calcing
    /// </summary>
    public class BeamInfo
    {
        public double Azimuth;
        public double Elevation;

        // Preassign
        public double AzimuthRadians;
        public double ElevationRadians;
        public double SinAzimuth;
        public double CosAzimuth;
        public double SinElevation;
        public double CosElevation;

        /// <summary>
        /// The fields are public and never recomputed, so changing Azimuth or Elevation afterwards
        /// leaves the trig values stale.
        /// </summary>
        public BeamInfo(double BeamAzimuth, double BeamElevation)
        {
            Azimuth = BeamAzimuth;
            Elevation = BeamElevation;

            AzimuthRadians = AngleMath.Radians(Azimuth);
            ElevationRadians = AngleMath.Radians(Elevation);

            SinAzimuth = Math.Sin(AzimuthRadians);
            CosAzimuth = Math.Cos(AzimuthRadians);
            SinElevation = Math.Sin(ElevationRadians);
            CosElevation = Math.Cos(ElevationRadians);
        }
    }
}
