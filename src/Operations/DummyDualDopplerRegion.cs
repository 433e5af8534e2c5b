/*
 * Names a pair of radars for a dual-Doppler region. The two names are stored in sorted order, so
 * (A, B) and (B, A) give the same RadarA, RadarB and Name.
 */
using System.Collections.Generic;
using System.Linq;

namespace GURU2.Operations {
    public class DummyDualDopplerRegion {
        public string Name = "";

        public string RadarA;
        public string RadarB;

        public DummyDualDopplerRegion(string RadarA, string RadarB) {
            var ar = new List<string>();
                ar.Add(RadarA);
                ar.Add(RadarB);
            // For example, ("R2", "R1") sorts to RadarA "R1" and RadarB "R2", giving the Name "R1
            // / R2".
            ar = ar.OrderBy(x => x).ToList();
            this.RadarA = ar[0];
            this.RadarB = ar[1];

            Name = ar[0] + " / " + ar[1];
        }

        /// <summary>
        /// Elements[0] is the line tag. The method returns null when fewer than two names follow
        /// it.
        /// </summary>
        public static DummyDualDopplerRegion FromString2(string[] Elements) {
            try {
                var idx = 1;
                return new DummyDualDopplerRegion(
                    Elements[idx++],
                    Elements[idx++]
                );
            } catch { return null; }
        }
    }
}
