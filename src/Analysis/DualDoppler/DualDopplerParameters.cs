namespace GURU2.Analysis.DualDoppler
{
    /// <summary>
    /// Settings of a dual-Doppler wind synthesis. Angles in degrees, storm motion in m/s.
    /// </summary>
    public class DualDopplerParameters
    {
        public double MinBeamCrossingDeg = 30.0;
        public double MaxElevationDeg = 45.0;
        public double StormU = 0.0;
        public double StormV = 0.0;
        /// <summary>
        /// Copy w from the interior into the outer rows and columns while integrating.
        /// </summary>
        public bool ExtrapolateEdgeW = true;

        public DualDopplerParameters Clone()
        {
            return (DualDopplerParameters)MemberwiseClone();
        }
    }
}
