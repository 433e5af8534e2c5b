/*
 * Derives one radar pulse's second PRF, both PRTs and the single and combined Nyquist velocities
 * from a transmit frequency and a PulseConfiguration, all within the constructor, using the
 * formulas in Pulses.
 */
using GURU2.Utilities;

namespace GURU2.RadarUtilities
{
    public class DOWPulse
    {
        public StaggerPRFRatio StaggerRatio = StaggerPRFRatio.S1_1;
        public double PRF1 = 0d;
        public double PRF2 = 0d;
        public double PRT1 = 0d;
        public double PRT2 = 0d;
        public double FrequencyGHz = 0d;
        public double Nyquist1 = 0d;
        public double Nyquist2 = 0d;
        public double CombinedNyquist = 0d;

        public DOWPulse(double inFrequencyGHz, PulseConfiguration Configuration)
        {
            FrequencyGHz = inFrequencyGHz;
            StaggerRatio = Configuration.Stagger;
            PRF1 = Configuration.PRF;
            Nyquist1 = Pulses.GetNyquist(inFrequencyGHz, PRF1);
            // Example: PRF1 1000 with S2_3 gives PRF2 ≈ 666.7. For S1_1 no case matches, so PRF2
            // stays 0, Nyquist2 is 0, PRT2 becomes positive infinity and CombinedNyquist works out
            // to 0.
            switch (StaggerRatio)
            {
                case StaggerPRFRatio.S2_3:
                    PRF2 = (2d / 3d) * PRF1;
                    break;
                case StaggerPRFRatio.S3_4:
                    PRF2 = 0.75 * PRF1;
                    break;
                case StaggerPRFRatio.S4_5:
                    PRF2 = 0.8 * PRF1;
                    break;
            }
            Nyquist2 = Pulses.GetNyquist(FrequencyGHz, PRF2);
            // Must run before the combined Nyquist is computed, because that step reads PRT1 and
            // PRT2.
            GetPRT();
            CombinedNyquist = Pulses.GetCombinedNyquist(FrequencyGHz, PRT1, PRT2);
        }

        private void GetPRT()
        {
            PRT1 = 1d / PRF1;
            PRT2 = 1d / PRF2;
        }
    }
}
