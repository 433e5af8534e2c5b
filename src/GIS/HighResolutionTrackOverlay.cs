/*
 * Builds a point-and-label overlay for a track whose sample times are millisecond offsets from a
 * shared time base. The constructor checks the input arrays and keeps only samples whose offsets
 * rise strictly. Each kept sample gets a visibility window that ends where the next kept sample
 * starts. Positions, start times and windows are then packed into point geometry and temporal
 * label geometry.
 */
using GURU2.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GURU2.GIS
{
    /// <summary>
    /// Location overlay with millisecond-accurate playback timing.
    /// </summary>
    public class HighResolutionTrackOverlay : VehicleOverlay
    {
        public readonly HighResolutionTimeBase TimeBase;
        /// <summary>
        /// Span of the kept samples in milliseconds: the first kept offset, and the last kept
        /// offset plus that sample's window, so LastOffsetMs includes the final hold.
        /// </summary>
        public readonly long FirstOffsetMs;
        public readonly long LastOffsetMs;

        public HighResolutionTrackOverlay(
            string Name,
            HighResolutionTimeBase TimeBase,
            long[] OffsetsMs,
            double[] Latitudes,
            double[] Longitudes,
            string[] Labels,
            long FinalHoldMs)
        {
            if (TimeBase == null) throw new ArgumentNullException("TimeBase");
            if (OffsetsMs.Length == 0 ||
                OffsetsMs.Length != Latitudes.Length ||
                OffsetsMs.Length != Longitudes.Length)
                throw new ArgumentException("High-resolution track arrays must be non-empty and the same length.");

            FileName = "";
            this.Name = Name;

            this.TimeBase = TimeBase;

            // Indexes of the kept samples, in input order. A sample is kept only if its offset is
            // greater than the last kept one, so duplicates and backward steps are dropped;
            // offsets 0, 500, 300, 800 keep indexes 0, 1 and 3.
            List<int> ordered = new List<int>(OffsetsMs.Length);
            for (int i = 0; i < OffsetsMs.Length; ++i)
            {
                if (!HighResolutionTimeBase.IsValidOffset(OffsetsMs[i]))
                    throw new ArgumentOutOfRangeException("OffsetsMs", "Sample " + i + " is before the time base or more than ~24.8 days after it.");
                if (ordered.Count == 0 || OffsetsMs[i] > OffsetsMs[ordered[ordered.Count - 1]])
                    ordered.Add(i);
            }

            int count = ordered.Count;
            // A positive FinalHoldMs sets how long the last sample stays shown. Otherwise the hold
            // is the median gap between kept samples, or 1000 ms with a single sample. Offsets 0,
            // 1000, 3000, 3500 give sorted gaps 500, 1000, 2000, and the middle one gives 1000.
            // With an even gap count the upper middle is taken, and the result is at least 1.
            long holdMs = FinalHoldMs;
            if (holdMs <= 0)
            {
                holdMs = 1000;
                if (count > 1)
                {
                    long[] gaps = new long[count - 1];
                    for (int i = 0; i < count - 1; ++i)
                        gaps[i] = OffsetsMs[ordered[i + 1]] - OffsetsMs[ordered[i]];
                    Array.Sort(gaps);
                    holdMs = Math.Max(1, gaps[gaps.Length / 2]);
                }
            }

            int[] latvals = new int[count];
            int[] lonvals = new int[count];
            double[][] coords = new double[count][];
            int[] vertexIDs = new int[count];
            uint[] vertexUT = new uint[count];
            uint[] vertexFade = new uint[count];
            string[] vertexText = new string[count];
            float[] vertexScale = new float[count];

            for (int i = 0; i < count; ++i)
            {
                int source = ordered[i];
                long start = OffsetsMs[source];
                // Each sample lasts until the next kept sample starts, and the last one lasts
                // holdMs. The end is capped at int.MaxValue - 1, and the fade window is at least 1
                // ms.
                long end = i < count - 1 ? OffsetsMs[ordered[i + 1]] : start + holdMs;
                if (end > int.MaxValue - 1L) end = int.MaxValue - 1L;

                latvals[i] = (int)(Latitudes[source] * 23860929.422222223);
                lonvals[i] = (int)(Longitudes[source] * 11930464.711111112);
                coords[i] = new double[] { Longitudes[source], Latitudes[source] };
                vertexIDs[i] = i;
                vertexUT[i] = HighResolutionTimeBase.ToGpuTime(start);
                vertexFade[i] = (uint)Math.Max(1L, end - start);
                // Labels may be null as a whole or per entry; either case falls back to the
                // overlay name.
                vertexText[i] = Labels != null && Labels[source] != null ? Labels[source] : Name;
                vertexScale[i] = 14;
            }

            FirstOffsetMs = OffsetsMs[ordered[0]];
            LastOffsetMs = OffsetsMs[ordered[count - 1]] + vertexFade[count - 1];
            UnixTime = vertexUT[0];
            Duration = (uint)(LastOffsetMs - FirstOffsetMs);

            PointGeometry = new GISGeometry4D(GISTopology.Points, IndexBitWidth.int32, latvals, lonvals, vertexIDs, vertexUT, vertexFade);
            LabelGeometry = Renderer.OpenSans.labelFactory.GenerateTemporalPlaceLabelVBO(coords.ToList(), vertexScale.ToList(), vertexText.ToList(), vertexUT.ToList(), vertexFade.ToList());
        }
    }
}
