/*
 * Holds static tables of radar frequencies in GHz and project pulse settings, and builds a
 * DOWPulse for every frequency–pulse pair. Also provides the single-PRF and staggered Nyquist
 * formulas. Initialize must run once before any lookup; a second call throws, because
 * Dictionary.Add rejects duplicate keys.
 */
using GURU2.RadarUtilities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace GURU2.Utilities
{
    public static class Pulses
    {
        /// <summary>
        /// Speed of light in metres per second.
        /// </summary>
        public const double c = 299792458;

        public static Dictionary<string, double> DOWFrequencies = new Dictionary<string, double>();
        public static List<PulseConfiguration> ProjectPulses = new List<PulseConfiguration>();
        /// <summary>
        /// Each array is parallel to ProjectPulses: element i is built from ProjectPulses[i].
        /// </summary>
        public static Dictionary<string, DOWPulse[]> DOWPulseProperties = new Dictionary<string, DOWPulse[]>();

        public static void Initialize()
        {
            DOWFrequencies.Add("DOW6high (X)", 9.548d);
            DOWFrequencies.Add("DOW6low (X)", 9.398d);
            DOWFrequencies.Add("DOW7high (X)", 9.498d);
            DOWFrequencies.Add("DOW7low (X)", 9.348d);
            DOWFrequencies.Add("DOW8 (X)", 9.448d);
            
            DOWFrequencies.Add("COW1high (C)", 5.550d);
            DOWFrequencies.Add("COW1low (C)", 5.400d);

            // Runs last, because it builds DOWPulseProperties from the keys already in
            // DOWFrequencies.
            RELAMPAGOInitializeDOWs();
        }
        public static void RELAMPAGOInitializeDOWs()
        {
            ProjectPulses.Add(new PulseConfiguration(inPulseWidth: 1000, inPRF: 1000, inStagger: StaggerPRFRatio.S2_3, inGateSize: 150));
            ProjectPulses.Add(new PulseConfiguration(inPulseWidth: 1000, inPRF: 1000, inStagger: StaggerPRFRatio.S2_3, inGateSize: 75));
            ProjectPulses.Add(new PulseConfiguration(inPulseWidth: 833, inPRF: 1250, inStagger: StaggerPRFRatio.S2_3, inGateSize: 125));
            ProjectPulses.Add(new PulseConfiguration(inPulseWidth: 667, inPRF: 1666, inStagger: StaggerPRFRatio.S2_3, inGateSize: 100));
            ProjectPulses.Add(new PulseConfiguration(inPulseWidth: 500, inPRF: 2000, inStagger: StaggerPRFRatio.S1_1, inGateSize: 75));
            ProjectPulses.Add(new PulseConfiguration(inPulseWidth: 500, inPRF: 2500, inStagger: StaggerPRFRatio.S2_3, inGateSize: 75));
            ProjectPulses.Add(new PulseConfiguration(inPulseWidth: 333, inPRF: 3000, inStagger: StaggerPRFRatio.S1_1, inGateSize: 50));
            ProjectPulses.Add(new PulseConfiguration(inPulseWidth: 333, inPRF: 3000, inStagger: StaggerPRFRatio.S1_1, inGateSize: 25));
            ProjectPulses.Add(new PulseConfiguration(inPulseWidth: 333, inPRF: 3750, inStagger: StaggerPRFRatio.S2_3, inGateSize: 50));
            ProjectPulses.Add(new PulseConfiguration(inPulseWidth: 333, inPRF: 2500, inStagger: StaggerPRFRatio.S2_3, inGateSize: 50));
            ProjectPulses.Add(new PulseConfiguration(inPulseWidth: 167, inPRF: 5000, inStagger: StaggerPRFRatio.S2_3, inGateSize: 25));
            ProjectPulses.Add(new PulseConfiguration(inPulseWidth: 500, inPRF: 2000, inStagger: StaggerPRFRatio.S1_1, inGateSize: 75));
            ProjectPulses.Add(new PulseConfiguration(inPulseWidth: 1000, inPRF: 1000, inStagger: StaggerPRFRatio.S2_3, inGateSize: 150));

            // Seven frequencies times thirteen pulses give seven arrays of thirteen DOWPulse
            // objects each.
            foreach(string s in DOWFrequencies.Keys)
            {
                DOWPulse[] p = new DOWPulse[ProjectPulses.Count];
                for (int i = 0; i < ProjectPulses.Count; i++) p[i] = new DOWPulse(DOWFrequencies[s], ProjectPulses[i]);
                DOWPulseProperties.Add(s, p);
            }
        }

        /// <summary>
        /// PRF·λ/4. Example: 9.448 GHz gives λ ≈ 0.03173 m, so PRF 1000 gives ≈ 7.93 m/s.
        /// </summary>
        public static double GetNyquist(double FrequencyGHz, double PRF)
        {
            double WavelengthMeters = c / (FrequencyGHz * 1000000000);
            return PRF * WavelengthMeters / 4d;
        }

        /// <summary>
        /// λ/(4·|PRT1 − PRT2|); Abs makes the order of the two PRTs irrelevant. Example: 9.448 GHz
        /// with PRTs of 0.001 s and 0.0015 s gives 0.03173/0.002 ≈ 15.87 m/s.
        /// </summary>
        public static double GetCombinedNyquist(double FrequencyGHz, double PRT1, double PRT2)
        {
            double WavelengthMeters = c / (FrequencyGHz * 1000000000);
            return Math.Abs(WavelengthMeters / (4 * (PRT1 - PRT2)));
        }
    }
}
