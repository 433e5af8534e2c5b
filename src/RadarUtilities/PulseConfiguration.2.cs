/*
 * Holds one pulse setting (pulse width, PRF, stagger ratio, gate size) and formats it as a short
 * label.
 */
namespace GURU2.RadarUtilities
{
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
            // Values are rounded to whole numbers. Example: width 1000, PRF 1000, S2_3 and gate
            // 150 give "1000ns 1000 PRF 2:3 150m". A stagger value not listed below adds nothing,
            // which leaves two spaces before the gate size.
            string Description = PulseWidth.ToString("0") + "ns " + PRF.ToString("0") + " PRF ";
            switch (Stagger)
            {
                case StaggerPRFRatio.S1_1:
                    Description += "1:1";
                    break;
                case StaggerPRFRatio.S2_3:
                    Description += "2:3";
                    break;
                case StaggerPRFRatio.S3_4:
                    Description += "3:4";
                    break;
                case StaggerPRFRatio.S4_5:
                    Description += "4:5";
                    break;
            }
            Description = Description + " " + GateSize.ToString("0") + "m";
            return Description;
        }
    }
}
