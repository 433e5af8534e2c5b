/*
 * PulseConfiguration holds one pulse setting and formats it as a label. DOWPulse takes a
 * configuration and a frequency, derives the second PRF from the stagger ratio, and then computes
 * both PRTs and the single and combined Nyquist velocities through Utilities.Pulses.
 */
namespace GURU2.RadarUtilities
{
    /// <summary>
    /// A radar pulse setting: pulse width, PRF, stagger ratio and gate size.
    /// </summary>
    public class PulseConfiguration
    {
        public StaggerPRFRatio Stagger;
        public double PRF;
        public double PulseWidth;
        public double GateSize;

        public PulseConfiguration(double inPulseWidth, double inPRF, StaggerPRFRatio inStagger, double inGateSize)
        {
            PRF = inPRF;
            Stagger = inStagger;
            PulseWidth = inPulseWidth;
            GateSize = inGateSize;
        }

        public override string ToString()
        {
            // E.g. width 500, PRF 2000, S2_3, gate 75 gives "500ns 2000 PRF 2:3 75m". The "0"
            // format rounds each value to a whole number.
            string text = PulseWidth.ToString("0") + "ns " + PRF.ToString("0") + " PRF ";
            switch (Stagger)
            {
                case StaggerPRFRatio.S1_1:
                    text += "1:1";
                    break;
                case StaggerPRFRatio.S2_3:
                    text += "2:3";
                    break;
                case StaggerPRFRatio.S3_4:
                    text += "3:4";
                    break;
                case StaggerPRFRatio.S4_5:
                    text += "4:5";
                    break;
            }
            text = text + " " + GateSize.ToString("0") + "m";
            return text;
        }
    }

    /// <summary>
    /// Derived pulse timing for a configuration: both PRFs, their PRTs and Nyquist velocities.
    /// </summary>
    public class DOWPulse
    {
        public StaggerPRFRatio StaggerRatio;
        public double PRF1;
        public double PRF2;
        public double PRT1;
        public double PRT2;
        public double FrequencyGHz;
        public double Nyquist1;
        public double Nyquist2;
        public double CombinedNyquist;

        public DOWPulse(double inFrequencyGHz, PulseConfiguration Configuration)
        {
            FrequencyGHz = inFrequencyGHz;
            StaggerRatio = Configuration.Stagger;
            PRF1 = Configuration.PRF;
            Nyquist1 = GURU2.Utilities.Pulses.GetNyquist(inFrequencyGHz, PRF1);

            // S1_1 and any other unlisted ratio leave PRF2 at 0, so Nyquist2 is computed from 0
            // and PRT2 becomes 1/0, which is positive infinity for doubles.
            switch (StaggerRatio)
            {
                case StaggerPRFRatio.S2_3:
                    // E.g. PRF1 3000 gives PRF2 2000 at 2:3, 2250 at 3:4 and 2400 at 4:5.
                    PRF2 = (2d / 3d) * PRF1;
                    break;
                case StaggerPRFRatio.S3_4:
                    PRF2 = 0.75 * PRF1;
                    break;
                case StaggerPRFRatio.S4_5:
                    PRF2 = 0.8 * PRF1;
                    break;
            }

            Nyquist2 = GURU2.Utilities.Pulses.GetNyquist(FrequencyGHz, PRF2);
            // Must run before the combined Nyquist, which reads PRT1 and PRT2.
            GetPRT();
            CombinedNyquist = GURU2.Utilities.Pulses.GetCombinedNyquist(FrequencyGHz, PRT1, PRT2);
        }

        private void GetPRT()
        {
            // E.g. PRF 2000 gives PRT 0.0005.
            PRT1 = 1d / PRF1;
            PRT2 = 1d / PRF2;
        }
    }
}
