/*
 * Keeps process-wide overlay collections and a lock-guarded list of high resolution overlay sets
 * grouped by time base, plus a synthetic 4D polygon track overlay for testing. Overlays are filed
 * into a set by time base equality, and snapshots copy the sets under the lock so callers can
 * iterate without holding it. Clearing disposes vehicle overlays and then empties the list. The
 * test overlay builds fixed track fixes into a polygon vertex buffer and draws them in one or two
 * fill passes. Toggle adds the overlay to ALPACASCellOverlays or removes it by swapping in a new
 * bag.
 */
using GURU2.Rendering;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Color = System.Drawing.Color;
using Path = System.IO.Path;

namespace GURU2.GIS
{
    /// <summary>
    /// Shared overlay lists, and the high resolution overlays grouped by time base.
    /// </summary>
    public static class OverlayManager
    {
        public static List<Overlay> TestOverlays = new List<Overlay>();
        /// <summary>
        /// A ConcurrentBag cannot remove single items, so Toggle replaces the whole field; a reader
        /// that already fetched the old bag keeps seeing its old contents.
        /// </summary>
        public static ConcurrentBag<Overlay> ALPACASCellOverlays = new ConcurrentBag<Overlay>();
        public static ConcurrentDictionary<string, Overlay> WinsondOverlays = new ConcurrentDictionary<string, Overlay>();

        public static readonly object HighResolutionLock = new object();
        /// <summary>
        /// Each set holds the overlays for one time base; the list is only touched under
        /// HighResolutionLock, and outside code sees it only through copies.
        /// </summary>
        static readonly List<HighResolutionOverlaySet> HighResolutionOverlaySets = new List<HighResolutionOverlaySet>();
        public static HighResolutionTimeBase DefaultTimeBase = null;

        public static bool HasHighResolutionOverlays
        {
            get
            {
                lock (HighResolutionLock)
                {
                    return HighResolutionOverlaySets.Count > 0;
                }
            }
        }

        public static void AddHighResolutionOverlay(HighResolutionTimeBase TimeBase, Overlay overlay)
        {
            lock (HighResolutionLock)
            {
                // A linear search using Equals, so time base objects that compare equal share one
                // set; a set is created on the first overlay for its base.
                var Set = HighResolutionOverlaySets.FirstOrDefault(x => x.TimeBase.Equals(TimeBase));
                if (Set == null)
                {
                    Set = new HighResolutionOverlaySet(TimeBase);
                    HighResolutionOverlaySets.Add(Set);
                }
                Set.Overlays.Add(overlay);
            }
        }

        /// <summary>
        /// Returns new sets with copied overlay lists, so callers can enumerate after the lock is
        /// released while AddHighResolutionOverlay keeps running; the overlay objects themselves
        /// are shared, not copied.
        /// </summary>
        public static HighResolutionOverlaySet[] GetHighResolutionSnapshot()
        {
            lock (HighResolutionLock)
            {
                return HighResolutionOverlaySets.Select(s =>
                {
                    var Copy = new HighResolutionOverlaySet(s.TimeBase);
                    Copy.Overlays.AddRange(s.Overlays);
                    return Copy;
                }).ToArray();
            }
        }

        public static void ClearHighResolutionOverlays()
        {
            lock (HighResolutionLock)
            {
                // Only VehicleOverlay entries are disposed; other overlays are just dropped, and
                // snapshots taken earlier still reference the disposed vehicles.
                foreach (HighResolutionOverlaySet Set in HighResolutionOverlaySets)
                {
                    foreach (Overlay o in Set.Overlays)
                    {
                        var Vehicle = o as VehicleOverlay;
                        if (Vehicle != null)
                            Vehicle.Dispose();
                    }
                }
                HighResolutionOverlaySets.Clear();
            }
        }
    }

    /// <summary>
    /// A 4D polygon track test. Synthetic fixes run east along a fixed latitude
    /// (asset id 0), north and then east (id 1), east on every other step, 30 s late
    /// (id 2), and two fixes at one time (id 3).
    /// </summary>
    public class Polygon4DTestOverlay : Overlay
    {
        public const int FixCount = 20;
        public const uint Step = 60u;
        public const int ReplaySpeed = 60;

        public const double FillPt = 5d;
        public const double BorderPt = 6.5d;

        readonly bool Replay;   // a zero start time replays in a loop
        readonly uint Start;    // the replay loop start, in synthetic time
        readonly long CreatedAt;          // replay time-scaling baseline

        PolygonGeometry4D Polygons;       // Close sets to null
        readonly object DrawLock = new object();
        DispatcherTimer Ticker;

        public Polygon4DTestOverlay(double Latitude, double Longitude, uint StartUnixTime)
        {
            Name = "poly4d-test";
            FileName = "";
            // Whole seconds since the Unix epoch at construction; ReplayTime measures elapsed wall
            // time from this point.
            CreatedAt = (long)(DateTime.UtcNow - new DateTime (1970, 1, 1)).TotalSeconds;

            Replay = StartUnixTime == 0;  // a zero start time replays in a loop
            // In replay mode the tracks start at a fixed synthetic time, whatever the current time
            // is.
            Start = Replay ? 1_000_000_000 : StartUnixTime;


            var Fixes = new List<TrackFix>();
            for (int i = 0; i < FixCount; i++)
            {
                // Fixes are ReplaySpeed (60) seconds apart, so the 20 fixes run from Start to
                // Start + 1140.
                uint T = Start + (uint)(i * ReplaySpeed);

                // Asset 0 runs east along a fixed latitude.
                Fixes.Add(new TrackFix(0, T, i, Latitude, Longitude + i * 0.01));

                // Asset 1 runs north for ten fixes, then east.
                if (i < 10)
                    Fixes.Add(new TrackFix(1, T, i,
                        Latitude - 0.05 + i * 0.01, Longitude));
                else
                    Fixes.Add(new TrackFix(1, T, i,
                        Latitude - 0.05 + 0.09, Longitude + (i - 9) * 0.01));

                // Asset 2 is only sampled on even steps, 30 s late.
                if (i % 2 == 0)
                    Fixes.Add(new TrackFix(2, T + 30, i, Latitude + 0.05, Longitude + i * 0.01));
            }

            // Asset 3: two fixes at the same time.
            Fixes.Add(new TrackFix(3, Start + 300, 0, Latitude + 0.08, Longitude));
            Fixes.Add(new TrackFix(3, Start + 300, 1, Latitude + 0.08, Longitude + 0.02));

            var Style = new PolygonTrackStyle
            {
                Shape = PolygonShapes.Triacontagon,
                FillRadiusPt = FillPt,
                BorderRadiusPt = BorderPt,
                Fill = Color.Yellow,
                Border = Color.Black,
                InvertOnBlink = true
            };

            // The geometry's LastEnd sets Duration below, and ReplayTime uses that Duration as the
            // length of its loop.
            Polygons = PolygonTrackBuilder.Build(Fixes, Style, Step);

            UnixTime = Start;
            Duration = Polygons.LastEnd - Start;

            if (Replay)
            {
                // The timer needs Application.Current to exist. It ticks each second and forces a
                // rerender, because replay time advances even when the caller's time does not.
                Ticker = new DispatcherTimer(DispatcherPriority.Background, Application.Current.Dispatcher) { Interval = TimeSpan.FromSeconds(1) };
                Ticker.Tick += (s, e) =>
                {
                    Program.Print(Color.Gray, "poly4d", "t = +" + (ReplayTime() - Start) + " s");
                    Renderer.ForceRerenderAll();
                };
                Ticker.Start();
            }
        }

        uint ReplayTime()
        {
            // Example: if Duration were 1140, Total is 1200; after 25 wall seconds, 25 × 60 = 1500
            // and 1500 % 1200 = 300, so the replay shows Start + 300. The multiplication happens
            // before the modulo.
            long Total = Duration + Step;  // a step of idle before the loop restarts
            long Elapsed = (long)(DateTime.UtcNow - new DateTime (1970, 1, 1)).TotalSeconds - CreatedAt;
            return (uint)((long)Start + Elapsed * ReplaySpeed % Total);
        }

        public override void Draw(float WindowWidth, float WindowHeight, int UnixTime, RenderSurface rs)
        {
            lock (DrawLock)
            {
                // Draw runs under DrawLock, so Close cannot dispose the buffer in the middle of a
                // draw; it returns early once closed or when the renderer lacks 4D polygon
                // support.
                if (Polygons == null || !Renderer.Polygon4DAvailable)
                    return;

                // In replay mode the caller's UnixTime is ignored for drawing.
                int T = Replay ? (int)ReplayTime() : UnixTime;

                Renderer.TXT_MetersPerPoint.Set((float)rs.viewport.GetScale(Data.DatasetLayerType.GeoPPI));
                Renderer.TXT_CurrentTime.Set(T);
                Renderer.TXT_FilterVisibility.Set(0f);
                Renderer.TXT_DrawDepth.Set(0);
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.PointList;
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_GeographicalPolygon4DInputLayout;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new SlimDX.Direct3D11.VertexBufferBinding(Polygons.VertexBuffer, Polygons.VertexSize, 0));

                // When breadcrumbs are on, an extra pass first draws every vertex with temporal
                // filter mode 1, scaled sizes and override colours of white fill and black border;
                // the main pass then draws over it.
                if (App.ALPACAS_PositionBreadcrumbs > 0) {
                    Renderer.ResetPolygon4DVariables();
                    Renderer.TXT_PolyTemporalFilterMode.Set(1f);
                    Renderer.TXT_PolyFillScale.Set(0.4f);
                    Renderer.TXT_PolyBorderScale.Set(0.34615386f);
                    Renderer.TXT_PolyOverrideColors.Set(1f);
                    Renderer.TXT_PolyOverrideFill.Set(new SlimDX.Vector4(1, 1, 1, 1));
                    Renderer.TXT_PolyOverrideBorder.Set(new SlimDX.Vector4(0, 0, 0, 1));
                    Renderer.TXT_RenderGeographicalPolygon4DFill.GetPassByIndex(0).Apply(Renderer.device.ImmediateContext);
                    Renderer.device.ImmediateContext.Draw(Polygons.VertexCount, 0);
                }
                // Resetting here keeps the breadcrumb settings out of the main pass. Colours
                // invert only when blinking is enabled and the blink state is on.
                Renderer.ResetPolygon4DVariables();
                Renderer.TXT_PolyInvertColors.Set((App.ALPACAS_BlinkTrackingAssets > 0 && App.ALPACAS_BlinkState > 0) ? 1f : 0f);
                Renderer.TXT_RenderGeographicalPolygon4DFill.GetPassByIndex(0).Apply(Renderer.device.ImmediateContext);
                Renderer.device.ImmediateContext.Draw(Polygons.VertexCount, 0);
                Renderer.ResetPolygon4DVariables();
                // Restores the caller's time, so later overlays are not drawn at the replay time.
                Renderer.TXT_CurrentTime.Set(UnixTime);
            }
        }

        /// <summary>
        /// Stops the ticker first, then disposes the geometry under DrawLock; calling Close again
        /// is harmless because Polygons is then null.
        /// </summary>
        void Close()
        {
            if (Ticker != null)
                Ticker.Stop();

            lock (DrawLock)
            {
                if (Polygons != null)
                    Polygons.Dispose();
                Polygons = null;
            }
        }

        /// <summary>
        /// Adds the test overlay, or removes it if it is already showing. A zero
        /// StartUnixTime replays the tracks in a loop; any other value places them
        /// from that time on. Returns whether it is now showing.
        /// </summary>
        public static bool Toggle(double Latitude, double Longitude, uint StartUnixTime)
        {
            // If any instance is present the call removes every instance; otherwise it adds
            // exactly one.
            var Existing = OverlayManager.ALPACASCellOverlays.OfType<Polygon4DTestOverlay>().ToList();

            if (Existing.Count > 0)
            {
                var Remaining = OverlayManager.ALPACASCellOverlays
                    .Where(o => !(o is Polygon4DTestOverlay)).ToList();

                // Builds the replacement bag from the remaining overlays and swaps it in
                // atomically.
                Interlocked.Exchange(ref OverlayManager.ALPACASCellOverlays, new ConcurrentBag<Overlay>(Remaining));

                // The overlays are closed only after they leave the shared bag, and Draw returns
                // early on a closed overlay.
                foreach (Polygon4DTestOverlay o in Existing)
                    o.Close();

                Renderer.RerenderAll();
                return false;
            }

            // A zero StartUnixTime starts the looping replay timer inside the constructor.
            OverlayManager.ALPACASCellOverlays.Add(new Polygon4DTestOverlay(Latitude, Longitude, StartUnixTime));
            Renderer.RerenderAll();
            return true;
        }
    }
}
