/*
 * Turns two-frequency power-versus-azimuth samples into a sun-based heading estimate and a
 * drawable trace of the current scan. AddObservation pools and enqueues each raw sample and
 * schedules ProcessObservations on the thread pool. There, one worker at a time, holding
 * SolarLock, smooths each frequency over a 35-sample window and keeps the last 50 smoothed samples
 * in a ring. It runs a threshold state machine that collects one strong pass and turns its centre
 * into DetectionAzimuth and PlatformHeading, and appends line segments to per-frequency vertex
 * streams. After each drain the buffers in CurrentScanBuffers are rebuilt from those streams and
 * the previous ones disposed.
 */
using GURU.Core.GIS;
using GURU2.GIS.Projections;
using GURU2.Rendering;
using GURU2.Utilities;
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Gavaghan.Geodesy;
using SlimDX;
using SlimDX.Direct3D11;

namespace GURU2.Tools
{
    public class SolarTool : Tool
    {
        /// <summary>
        /// Single shared instance; Get always returns it, and the constructor is protected.
        /// </summary>
        private static SolarTool Instance = new SolarTool();
        public static Tool Get()
        {
            return Instance;
        }

        public float MaxPower = 0f;
        
        /// <summary>
        /// Observer position in degrees. The negative-infinity defaults fail UpdateSunPosition's
        /// range check, which then reports no sun position.
        /// </summary>
        public double Latitude = double.NegativeInfinity;
        public double Longitude = double.NegativeInfinity;
        public float CenterAz = 180f;
        public float HalfAzWindow = 180f;
        public float MinPower = -60f;
        /// <summary>
        /// Power level at or above which a smoothed sample counts as strong; the linear conversions
        /// below treat powers as dB.
        /// </summary>
        public float DetectionThreshold = 0f;
        /// <summary>
        /// How far, in dB, a pass's strongest sample must rise above DetectionThreshold for the
        /// pass to be measured; it also sets the level that finds the pass's edges.
        /// </summary>
        public float MinimumDetectionPeak = 0.5f;
        
        /// <summary>
        /// The smoothing window spans 2 * 17 + 1 = 35 raw samples per frequency.
        /// </summary>
        const int SmoothingRadius = 17;
        /// <summary>
        /// Length of each per-frequency ring of smoothed samples; a pass must also hold more than
        /// this many samples to be measured.
        /// </summary>
        const int PulseWindow = 50;

        // Observation queue
        private ConcurrentQueue<SolarObservation> SolarObs = new ConcurrentQueue<SolarObservation>();
        /// <summary>
        /// Observation objects released from the windows and rings, reused by AddObservation and by
        /// smoothing instead of allocating per sample.
        /// </summary>
        private ConcurrentBag<SolarObservation> SolarRecycle = new ConcurrentBag<SolarObservation>();
            
        /// <summary>
        /// Set by callers to clear both frequencies' windows, rings, traces and detection state
        /// when the next segment is processed.
        /// </summary>
        public bool ResetRequested = false;
        // data for current scan as it stands
        public DataStream[] CurrentScanStreams = new DataStream[2];
        /// <summary>
        /// Vertex buffers the renderer draws, indexed by frequency and replaced wholesale at the
        /// end of every drain.
        /// </summary>
        public SlimDX.Direct3D11.Buffer[] CurrentScanBuffers = new SlimDX.Direct3D11.Buffer[2];
        /// <summary>
        /// Number of 16-byte vertices valid from the start of each stream, capped at 32,000,000 /
        /// 16 = 2,000,000.
        /// </summary>
        public int[] CurrentScanVertexCounts = new int[2];
        /// <summary>
        /// Summed signed azimuth change of each frequency's trace since the last reset; past 360
        /// degrees either way the scan restarts.
        /// </summary>
        public double[] CurrentScanRotations = new double[2];
        /// <summary>
        /// Next write slot in each ring of LastObservations; right after a write it also indexes
        /// the ring's oldest entry.
        /// </summary>
        int[] ObservationCursor = new int[2];
        /// <summary>
        /// Latest smoothed sample per frequency. A reset does not clear it, so the strong test
        /// keeps seeing the other frequency's last value.
        /// </summary>
        SolarObservation[] LastObservation = new SolarObservation[2];
        private SolarObservation[][] LastObservations = new SolarObservation[2][];
        private int[] SmoothingCursor = new int[2];
        private SolarObservation[][] SmoothingWindow = new SolarObservation[2][];

        // State
        public SolarToolStatus State = SolarToolStatus.UNSET;

        // Detection
        public DateTime DetectionTime;
        /// <summary>
        /// Results of the last measured pass, in degrees: the pass's centre azimuth, the sun
        /// azimuth computed for its time, their difference, and that difference bounded as a
        /// heading.
        /// </summary>
        public double DetectionAzimuth = 0f;
        public double ExpectedAzimuth = 0f;
        public double AzimuthOffset = 0f;
        public double PlatformHeading = 0f;
        /// <summary>
        /// Smoothed samples collected while State is DETECTION; the ring-recycling step skips any
        /// sample still listed here.
        /// </summary>
        private List<SolarObservation> DetectionObs = new List<SolarObservation>();

        // Thread lock, to contain critical renderer operations
        private int ThreadActive = 0;
        /// <summary>
        /// Held by ProcessObservations for the whole drain, including the buffer swap, so code that
        /// also takes it sees buffers and results between drains.
        /// </summary>
        public object SolarLock = new object();

        // Indications
        public double LastPower0 = double.NegativeInfinity;
        /// <summary>
        /// Raw power of the latest sample per frequency, written on the caller's thread by
        /// AddObservation before any smoothing.
        /// </summary>
        public double LastPower1 = double.NegativeInfinity;
        public double SunAzimuth = double.NegativeInfinity;
        public double SunElevation = double.NegativeInfinity;

        protected SolarTool()
        {
            LastObservations[0] = new SolarObservation[PulseWindow];
            LastObservations[1] = new SolarObservation[PulseWindow];
            SmoothingWindow[0] = new SolarObservation[SmoothingRadius * 2 + 1];
            SmoothingWindow[1] = new SolarObservation[SmoothingRadius * 2 + 1];

            // Each stream holds 32,000,000 bytes, room for 1,000,000 two-vertex segments, and
            // ProcessObservations writes it as a ring.
            CurrentScanStreams[0] = new DataStream(32000000, true, true);
            CurrentScanStreams[1] = new DataStream(32000000, true, true);
        }

        /// <summary>
        /// Frequency 0 updates LastPower0 and any other value LastPower1. ProcessObservations
        /// indexes two-element arrays with Frequency, so only 0 and 1 can be processed.
        /// </summary>
        public void AddObservation(DateTime Time, byte Frequency, float Azimuth, float Power)
        {
            SolarObservation NewObs;
            // Reuse a pooled object when one is available, overwriting all four of its fields.
            if (!SolarRecycle.TryTake(out NewObs))
            {
                NewObs = new SolarObservation(Time, Frequency, Azimuth, Power);
            }
            else
            {
                NewObs.Time = Time;
                NewObs.Frequency = Frequency;
                NewObs.Azimuth = Azimuth;
                NewObs.Power = Power;
            }
            
            SolarObs.Enqueue(NewObs);
            // Every sample schedules a work item. Items that arrive while another worker is
            // draining return at once, and the running worker keeps looping while the queue is
            // non-empty.
            ThreadPool.QueueUserWorkItem(ProcessObservations);
            
            if (Frequency == 0)
            {
                LastPower0 = Power;
            }
            else
            {
                LastPower1 = Power;
            }
        }

        private void ProcessObservations(object StateInfo)
        {
            // Only one worker processes the queue at a time
            if (Interlocked.CompareExchange(ref ThreadActive, 1, 0) == 1)
            {
                return;
            }

            lock (SolarLock)
            {
                while (SolarObs.Count > 0)
                {
                    SolarObservation NextObs = null;
                    if (SolarObs.TryDequeue(out NextObs))
                    {
                        // The raw sample about to be overwritten in the smoothing window goes back
                        // to the pool.
                        if (SmoothingWindow[NextObs.Frequency][SmoothingCursor[NextObs.Frequency]] != null)
                        {
                            SolarRecycle.Add(SmoothingWindow[NextObs.Frequency][SmoothingCursor[NextObs.Frequency]]);
                        }

                        // The smoothed sample in the ring slot at the cursor also goes back to the
                        // pool, unless the current or last pass still lists it in DetectionObs.
                        if (LastObservations[NextObs.Frequency][ObservationCursor[NextObs.Frequency]] != null)
                        {
                            if (!DetectionObs.Contains(LastObservations[NextObs.Frequency][ObservationCursor[NextObs.Frequency]]))
                            {
                                SolarRecycle.Add(LastObservations[NextObs.Frequency][ObservationCursor[NextObs.Frequency]]);
                            }
                        }

                        // First, smooth over time
                        SmoothingWindow[NextObs.Frequency][SmoothingCursor[NextObs.Frequency]++] = NextObs;
                        // Wrapping at 35 leaves the cursor pointing at the oldest raw sample after
                        // each write.
                        if (SmoothingCursor[NextObs.Frequency] == SmoothingRadius * 2 + 1)
                        {
                            SmoothingCursor[NextObs.Frequency] = 0;
                        }

                        SolarObservation CompletedObs = NextObs;
                        NextObs = null;
                        // A smoothed value is produced only once all 35 slots are filled, so from
                        // the 35th raw sample of a frequency onward.
                        if (SmoothingWindow[CompletedObs.Frequency].Where((x) => x == null).Count() == 0)
                        {
                            // HalfTime is the sample 16 positions behind the newest. With the
                            // cursor at 20, the newest is at 19 and the index is 20 - 17 = 3. With
                            // the cursor at 5, it is 5 - 17 + 35 = 23.
                            SolarObservation HalfTime = SmoothingWindow[CompletedObs.Frequency][(SmoothingCursor[CompletedObs.Frequency] >= SmoothingRadius) ? SmoothingCursor[CompletedObs.Frequency] - SmoothingRadius : SmoothingCursor[CompletedObs.Frequency] - SmoothingRadius + (SmoothingRadius * 2 + 1)];
                            // In both branches power is averaged in linear units and converted
                            // back to dB. For example, 34 samples at 0 dB and one at 10 dB give 10
                            // * log10(44 / 35) ≈ 0.99 dB, where a plain dB average would give
                            // about 0.29.
                            if (!SolarRecycle.TryTake(out NextObs))
                            {
                                // A newly allocated result takes the centred sample's time and
                                // passes every window azimuth to AngleMath.AverageAngles.
                                NextObs = new SolarObservation(HalfTime.Time, CompletedObs.Frequency, AngleMath.AverageAngles(SmoothingWindow[CompletedObs.Frequency].Select((x) => x.Azimuth)), (float)(10.0 * Math.Log10(SmoothingWindow[CompletedObs.Frequency].Select((x) => Math.Pow(10.0, x.Power / 10.0)).Sum() / (SmoothingRadius * 2 + 1))));
                            }
                            else
                            {
                                NextObs.Time = HalfTime.Time;
                                NextObs.Frequency = CompletedObs.Frequency;
                                NextObs.Azimuth = HalfTime.Azimuth;
                                NextObs.Power = (float)(10.0 * Math.Log10(SmoothingWindow[CompletedObs.Frequency].Select((x) => Math.Pow(10.0, x.Power / 10.0)).Sum() / (SmoothingRadius * 2 + 1)));
                            }
                        }
                        CompletedObs = null;

                        // Add new observation to rolling window and take the oldest one in it
                        SolarObservation OldObs = null;
                        // NextObs is now the smoothed sample, or null while the window is still
                        // filling, in which case the raw sample only feeds the window.
                        if (NextObs != null)
                        {
                            // After the write the cursor, wrapped at 50, indexes the oldest entry,
                            // so OldObs stays null until the ring has been filled once.
                            LastObservations[NextObs.Frequency][ObservationCursor[NextObs.Frequency]++] = NextObs;
                            LastObservation[NextObs.Frequency] = NextObs;
                            if (ObservationCursor[NextObs.Frequency] == PulseWindow)
                            {
                                ObservationCursor[NextObs.Frequency] = 0;
                            }
                            OldObs = LastObservations[NextObs.Frequency][ObservationCursor[NextObs.Frequency]];
                        }

                        if (NextObs != null && OldObs != null)
                        {
                            // Make line
                            SolarObservation Older = null;
                            // The newest sample sits at cursor - 1, so cursor - 2, wrapped, is the
                            // previous smoothed sample; each segment joins two consecutive
                            // smoothed samples.
                            int OlderInd = ObservationCursor[NextObs.Frequency] - 2;
                            if (OlderInd < 0)
                            {
                                OlderInd += PulseWindow;
                            }
                            Older = LastObservations[NextObs.Frequency][OlderInd];
                            // dT spans the whole 50-sample ring, from oldest to newest.
                            double dT = (NextObs.Time - OldObs.Time).TotalSeconds;
                            double Sep = AngleMath.GetSignedAzimuthalSeparation(Older.Azimuth, NextObs.Azimuth);

                            // A gap of more than 5 s across the ring, more than a full turn of
                            // accumulated rotation, or a requested reset clears both frequencies
                            // and restarts detection. The current segment is still drawn, from
                            // stream position 0.
                            if (dT > 5 || Math.Abs(CurrentScanRotations[NextObs.Frequency]) > 360.0 || ResetRequested)
                            {
                                LastObservations[0] = LastObservations[0].Select((x) => (SolarObservation)null).ToArray();
                                SmoothingWindow[0] = SmoothingWindow[0].Select((x) => (SolarObservation)null).ToArray();
                                ObservationCursor[0] = 0;
                                SmoothingCursor[0] = 0;
                                CurrentScanStreams[0].Position = 0;
                                CurrentScanVertexCounts[0] = 0;
                                CurrentScanRotations[0] = 0;
                                LastObservations[1] = LastObservations[1].Select((x) => (SolarObservation)null).ToArray();
                                SmoothingWindow[1] = SmoothingWindow[1].Select((x) => (SolarObservation)null).ToArray();
                                ObservationCursor[1] = 0;
                                SmoothingCursor[1] = 0;
                                CurrentScanStreams[1].Position = 0;
                                CurrentScanVertexCounts[1] = 0;
                                CurrentScanRotations[1] = 0;
                                ResetRequested = false;
                                State = SolarToolStatus.UNSET;
                            }

                            // Detect Sun
                            SolarObservation OtherFreqLast = LastObservation[((int)NextObs.Frequency) * -1 + 1];
                            bool Strong = LastObservation[NextObs.Frequency].Power >= DetectionThreshold;
                            if (OtherFreqLast != null)
                            {
                                Strong |= OtherFreqLast.Power >= DetectionThreshold;
                            }
                            // Starting inside a strong stretch first waits for it to end, so a
                            // pass is only collected from a rising edge.
                            if (State == SolarToolStatus.UNSET)
                            {
                                if (Strong)
                                {
                                    State = SolarToolStatus.AWAITING__LOW;
                                }
                                else
                                {
                                    State = SolarToolStatus.AWAITING__HIGH;
                                }
                            }

                            if (State == SolarToolStatus.AWAITING__LOW && !Strong)
                            {
                                State = SolarToolStatus.AWAITING__HIGH;
                            }
                            // On a rising edge, samples from the previous pass that neither ring
                            // still holds return to the pool before the list is cleared.
                            if (State == SolarToolStatus.AWAITING__HIGH && Strong)
                            {
                                // The previous pass's samples that have left the ring go back to
                                // the pool when a new pass begins.
                                if (DetectionObs.Count > 0)
                                {
                                    DetectionObs.ForEach((x) =>
                                    {
                                        if (!LastObservations[x.Frequency].Contains(x))
                                        {
                                            SolarRecycle.Add(x);
                                        }
                                    });
                                }
                                DetectionObs.Clear();
                                State = SolarToolStatus.DETECTION;
                            }
                            // A falling edge ends the pass. The pass is measured only if it holds
                            // more than 50 samples and its peak exceeds the threshold by more than
                            // MinimumDetectionPeak.
                            if (State == SolarToolStatus.DETECTION && !Strong)
                            {
                                State = SolarToolStatus.AWAITING__HIGH;
                                // Process Detection Buffer
                                if (DetectionObs.Count > PulseWindow)
                                {
                                    if (DetectionObs.Select((x) => x.Power).Max() - DetectionThreshold > MinimumDetectionPeak)
                                    {
                                        // Apply a threshold
                                        double OldRadThreshold = Math.Pow(10.0, (double)DetectionThreshold / 10.0);
                                        // MinRadPk lies halfway, in linear power, between the
                                        // threshold and threshold + MinimumDetectionPeak. With 0
                                        // dB and 0.5 dB that is (1.122 - 1) * 0.5 + 1 ≈ 1.061,
                                        // about 0.26 dB.
                                        double MinRadPk = (Math.Pow(10.0, (double)(DetectionThreshold + MinimumDetectionPeak) / 10.0) - OldRadThreshold) * 0.5 + OldRadThreshold;
                                        double[] Rad = DetectionObs.Select((x) => Math.Pow(10.0, (double)x.Power / 10.0)).ToArray();

                                        bool PeakAccepted = false;
                                        if (DetectionObs.Select((x) => x.Frequency).Distinct().Count() > 1)
                                        {
                                            PeakAccepted = true;
                                        }
                                        else
                                        {
                                            PeakAccepted = true;
                                        }


                                        if (PeakAccepted)
                                        {
                                            int FirstThrInd = -1;
                                            int LastThrInd = -1;
                                            // FirstThrInd is the first index whose sample and its
                                            // predecessor both exceed MinRadPk. LastThrInd,
                                            // searched backwards, is the last index whose sample
                                            // and its successor both do, so a lone spike cannot
                                            // set either edge.
                                            for (int i = 1; i < DetectionObs.Count; i++)
                                            {
                                                if (Rad[i - 1] > MinRadPk && Rad[i] > MinRadPk)
                                                {
                                                    FirstThrInd = i;
                                                    break;
                                                }
                                            }
                                            for (int i = DetectionObs.Count - 2; i >= 0; i--)
                                            {
                                                if (Rad[i + 1] > MinRadPk && Rad[i] > MinRadPk)
                                                {
                                                    LastThrInd = i;
                                                    break;
                                                }
                                            }

                                            // Select index of half time value from FirstThr -> LastThr
                                            if (FirstThrInd > -1 && LastThrInd > -1)
                                            {
                                                // The pass centre is the midpoint index under
                                                // integer division: edges 10 and 41 give 10 + 31 / 2
                                                // = 25.
                                                int HalfTimeValue = (FirstThrInd + (LastThrInd - FirstThrInd) / 2);
                                                double vak = AngleMath.BoundAngle(DetectionObs[HalfTimeValue].Azimuth);
                                                DateTime vad = DetectionObs[HalfTimeValue].Time;
                                                // The sun azimuth for the centre's time and the
                                                // observer position is the expected bearing.
                                                // Expected minus measured (for example 200 - 30 =
                                                // 170) is the offset, and that plus 360, passed
                                                // through BoundAngle, becomes PlatformHeading.
                                                double[] sunPos = SunPosition.CalculateSunPosition(vad, Latitude, Longitude);
                                                DetectionAzimuth = vak; 
                                                DetectionTime = vad;
                                                ExpectedAzimuth = sunPos[0];
                                                AzimuthOffset = ExpectedAzimuth - DetectionAzimuth;
                                                PlatformHeading = AngleMath.BoundAngle(360.0 + AzimuthOffset);
                                            }
                                        }
                                    }
                                }
                            }
                            // Samples are appended after the transitions, so the sample that
                            // starts a pass is included and the one that ends it is not.
                            if (State == SolarToolStatus.DETECTION)
                            {
                                DetectionObs.Add(NextObs);
                            }

                            // Each segment is two 16-byte vertices (int 0, int frequency, float
                            // azimuth, float power), Older first and then NextObs, matching the
                            // 16-byte stride of the buffers built below.
                            CurrentScanStreams[NextObs.Frequency].Write<int>(0);
                            CurrentScanStreams[NextObs.Frequency].Write<int>((int)Older.Frequency);
                            CurrentScanStreams[NextObs.Frequency].Write<float>(Older.Azimuth);
                            CurrentScanStreams[NextObs.Frequency].Write<float>(Older.Power);
                            CurrentScanStreams[NextObs.Frequency].Write<int>(0);
                            CurrentScanStreams[NextObs.Frequency].Write<int>((int)NextObs.Frequency);
                            CurrentScanStreams[NextObs.Frequency].Write<float>(NextObs.Azimuth);
                            CurrentScanStreams[NextObs.Frequency].Write<float>(NextObs.Power);

                            // The count grows by 2 per segment up to the stream's 2,000,000-vertex
                            // capacity, so once the stream has wrapped, all of it is drawn.
                            CurrentScanVertexCounts[NextObs.Frequency] = Math.Min(CurrentScanVertexCounts[NextObs.Frequency] + 2, (int)(CurrentScanStreams[NextObs.Frequency].Length / 16));
                            CurrentScanRotations[NextObs.Frequency] += Sep;
                            // 32,000,000 bytes is exactly 1,000,000 segments of 32 bytes, so
                            // Position lands on Length and wraps to 0, overwriting the oldest
                            // segments.
                            if (CurrentScanStreams[NextObs.Frequency].Position == CurrentScanStreams[NextObs.Frequency].Length)
                            {
                                CurrentScanStreams[NextObs.Frequency].Position = 0;
                            }
                        }
                    }
                }
                SlimDX.Direct3D11.Buffer NewDrawBuffer0 = null;

                if (CurrentScanVertexCounts[0] > 0)
                {
                    // The buffer is filled from offset 0 with the counted vertices. Position is
                    // then restored so later segments keep appending where writing stopped.
                    long P = this.CurrentScanStreams[0].Position;
                    CurrentScanStreams[0].Position = 0;
                    NewDrawBuffer0 = new SlimDX.Direct3D11.Buffer(GURU2.Rendering.Renderer.device, CurrentScanStreams[0], new BufferDescription(CurrentScanVertexCounts[0] * 16, ResourceUsage.Default, BindFlags.VertexBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 16));
                    CurrentScanStreams[0].Position = P;
                }
                SlimDX.Direct3D11.Buffer NewDrawBuffer1 = null;

                if (CurrentScanVertexCounts[1] > 0)
                {
                    long P = this.CurrentScanStreams[1].Position;
                    CurrentScanStreams[1].Position = 0;
                    NewDrawBuffer1 = new SlimDX.Direct3D11.Buffer(GURU2.Rendering.Renderer.device, CurrentScanStreams[1], new BufferDescription(CurrentScanVertexCounts[1] * 16, ResourceUsage.Default, BindFlags.VertexBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 16));
                    CurrentScanStreams[1].Position = P;
                }

                // New buffers are published before the old ones are disposed, all inside
                // SolarLock; a frequency with no vertices ends up with a null buffer.
                SlimDX.Direct3D11.Buffer OldDrawBuffer0 = CurrentScanBuffers[0];
                SlimDX.Direct3D11.Buffer OldDrawBuffer1 = CurrentScanBuffers[1];
                CurrentScanBuffers[0] = NewDrawBuffer0;
                CurrentScanBuffers[1] = NewDrawBuffer1;
                if (OldDrawBuffer0 != null)
                {
                    OldDrawBuffer0.Dispose();
                }
                if (OldDrawBuffer1 != null)
                {
                    OldDrawBuffer1.Dispose();
                }
            }
            // Cleared only after the lock is released, so a later work item can start the next
            // drain.
            Interlocked.Exchange(ref ThreadActive, 0);
        }

        /// <summary>
        /// Computes sun azimuth and elevation only for a latitude strictly within ±90, a longitude
        /// strictly within ±180 and a year after 2000. Otherwise both become negative infinity,
        /// which is also what the unset Latitude and Longitude produce.
        /// </summary>
        public void UpdateSunPosition(DateTime dt)
        {
            if (Latitude < 90 && Latitude > -90 && Longitude < 180 && Longitude > -180 && dt.Year > 2000)
            {
                double[] sunPos = SunPosition.CalculateSunPosition(dt, Latitude, Longitude);
                SunAzimuth = sunPos[0];
                SunElevation = sunPos[1];
            }
            else
            {
                SunAzimuth = double.NegativeInfinity;
                SunElevation = double.NegativeInfinity;
            }
        }


        /// <summary>
        /// The remaining Tool overrides have empty bodies or return false: the tool draws no
        /// overlay and its input handlers do nothing.
        /// </summary>
        public override void OnSelect()
        {

        }

        public override void OnChangeTab(int NewTab, string Tab)
        {

        }

        public override void OnChangeDataset(GURU2.Data.DataBinding db, GURU2.Data.Dataset ds)
        {

        }

        public override void DrawOverlay(RenderSurface RenderSurface)
        {
			
        }

        public override bool SuppressDrag()
        {
            return false;
        }

        public override bool SuppressMouseWheel()
        {
            return false;
        }

        public override bool MouseDown()
        {
            return false;
        }

        public override bool MouseUp()
        {
            return false;
        }

        public override bool MouseMove(RenderSurface RenderSurface)
        {
            return false;
        }

        public override bool MouseWheel()
        {
            return false;
        }

        public override bool MouseEnter(RenderSurface RenderSurface)
        {
            return false;
        }

        public override bool MouseLeave(RenderSurface RenderSurface)
        {
            return false;
        }

        public override bool KeyDown()
        {
            return false;
        }

        public override bool KeyUp()
        {
            return false;
        }
    }
}
