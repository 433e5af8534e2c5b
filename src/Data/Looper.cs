/*
 * Plays a time cursor through the combined time span of one or more data bindings on a background
 * thread. Refresh computes that span from the first and last dataset of each binding, and computes
 * the step from the app's frame interval and speed. Begin launches Loop, which advances the cursor
 * each frame, holds at the end for the configured pause, then wraps back to the start.
 * SetCursorTime clamps the cursor and pushes it to the location sets and bindings. End stops the
 * thread through a shared kill flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GURU2.Rendering;
using GURU2.GIS;
using GURU2.Data.Datasets;
using GURU.Core.Threading;

namespace GURU2.Data
{
    public class Looper
    {
        #region Data members
        public DateTime DataStart;
        public DateTime DataEnd;
        public TimeSpan DataDuration;

        public DateTime CursorTime;
        public TimeSpan CursorStep;

        public List<DataBinding> Bindings;

        public volatile bool isLooping;
        public volatile bool Suspend;

        public object Lock = new object();

        /// <summary>
        /// Passed by ref to ThreadManager with the thread; Loop exits once End sets its Value to
        /// true.
        /// </summary>
        private Wrapper<bool> ThreadKill = new Wrapper<bool>();
        #endregion

        #region Construction and fields refresh
        public Looper(DataBinding db)
        {
            Bindings = new List<DataBinding>(new DataBinding[] { db });
            Refresh();
        }

        public Looper(List<DataBinding> bindings)
        {
            Bindings = bindings;
            Refresh();
        }


        public void Refresh()
        {
            lock (Lock)
            {
                // Frame interval in ms times speed times 10000 ticks per ms, never below one tick.
                // For example, 100 ms at speed 2 gives 2,000,000 ticks, a 0.2 s step.
                CursorStep = TimeSpan.FromTicks(Math.Max(1, (long)App.Loop_FrameInterval * App.Loop_Speed * 10000));

                // Start begins a century ahead and end at tick zero, so any dataset replaces them.
                // If no binding has data, they stay inverted and the else branch resets everything
                // to zero.
                DateTime start = DateTime.UtcNow.AddYears(100);
                DateTime end = new DateTime(0);

                for (int i = 0; i < Bindings.Count; i++)
                {
                    List<Dataset> data = Bindings[i].GetDataSeries().Datasets;
                    if (data.Count > 0)
                    {
                        Dataset first = data.First();
                        Dataset last = data.Last();

                        // Series are taken as time ordered: only the first dataset's start and the
                        // last dataset's end are compared.
                        if (first.GetStartTime() < start)
                        {
                            start = first.GetStartTime();
                        }
                        if (last.GetEndTime() > end)
                        {
                            end = last.GetEndTime();
                        }
                    }
                }

                if (end - start >= new TimeSpan(0))
                {
                    DataStart = start;
                    DataEnd = end;
                    DataDuration = DataEnd - DataStart;

                    // A step longer than the whole span is cut to a tenth of it; for example, a 2
                    // s step over 1 s of data becomes 0.1 s.
                    if (CursorStep > DataDuration)
                    {
                        CursorStep = new TimeSpan(DataDuration.Ticks / 10);
                    }

                    // The cursor is moved back to the start only if it lies outside a span of
                    // nonzero length.
                    if (DataStart.Ticks != DataEnd.Ticks && (CursorTime < DataStart || CursorTime > DataEnd))
                        CursorTime = new DateTime(DataStart.Ticks);
                }
                else
                {
                    DataStart = new DateTime(0);
                    DataEnd = new DateTime(0);
                    DataDuration = new TimeSpan(0);
                    CursorTime = DataStart;
                }
            }
            // Called outside the lock. The ?. skips the update while the main window does not
            // exist.
            Program.winMain?.RequestLooperControlsUpdate();
        }
        #endregion

        #region Thread management
        public void Begin()
        {
            if (DataStart.Ticks != DataEnd.Ticks)
            {
                if (CursorTime < DataStart || CursorTime > DataEnd) CursorTime = new DateTime(DataStart.Ticks);
            }
            ThreadKill.Value = false;
            ThreadManager.LaunchThread(new ThreadStart(Loop), ref ThreadKill, "Looper", ThreadPriority.Normal);
            isLooping = true;
        }

        public void End()
        {
            ThreadKill.Value = true;
            isLooping = false;
        }
        #endregion

        #region Core loop
        public void Loop()
        {
            double EndPauseLeft = 0;
            DateTime time = DateTime.UtcNow;
            while (!ThreadKill.Value)
            {
                bool end = false;

                if (Bindings != null && Bindings.Count > 0)
                {
                    if (!Suspend && CursorTime < DataEnd)
                    {
                        //only increment time if we're not suspended
                        DateTime newTime = CursorTime.Add(CursorStep);
                        CursorTime = newTime.AddSeconds(0);
                        SetCursorTime(newTime, false);
                    }

                    // The cursor is clamped to DataEnd and flagged, so the end-pause logic below
                    // runs instead of another step.
                    if (CursorTime >= DataEnd)
                    {
                        CursorTime = new DateTime(DataEnd.Ticks);
                        end = true;
                    }

                    if (!Suspend)
                    {
                        Program.winMain.RequestLooperControlsUpdate();
                    }

                    //handle end pause
                    if (end)
                    {
                        // EndPauseLeft counts the ms since its last reset. Once it reaches
                        // Loop_EndPause and playback is not suspended, the cursor wraps to
                        // DataStart.
                        if (EndPauseLeft >= App.Loop_EndPause && !Suspend)
                        {
                            EndPauseLeft = 0;

                            //start looping the data again
                            SetCursorTime(DataStart, false);
                        }
                    }
                    else if (!Suspend)
                    {
                        EndPauseLeft = 0;

                        //we're still iterating & looping
                        SetCursorTime(CursorTime, false);
                    }
                }

                if (!Suspend)
                {
                    // Wall time since the previous pass, sleep included, so the end pause follows
                    // real time rather than frame count.
                    EndPauseLeft += (DateTime.UtcNow - time).TotalMilliseconds;
                }

                time = DateTime.UtcNow;

                //sleep to correct refresh interval
                Thread.Sleep(App.Loop_FrameInterval);
                
            }
        }
        #endregion

        /// <summary>
        /// Clamps the time into DataStart..DataEnd, then sets the selection on every location set
        /// and on each binding that has data. It rerenders when forced, when Loop_RenderEachStep is
        /// 1, or when high-resolution overlays exist.
        /// </summary>
        public void SetCursorTime(DateTime time, bool ForceRerender = false)
        {
            if (time >= DataEnd)
            {
                time = new DateTime(DataEnd.Ticks);
            }

            if (time < DataStart)
            {
                time = new DateTime(DataStart.Ticks);
            }

            CursorTime = new DateTime(time.Ticks);
            
            foreach (var locations in BasicLocationSet.All)
            {
                locations.SetSelected(time);
            }

            //data selection
            for (int i = 0; i < Bindings.Count; i++)
            {
                DataBinding db = Bindings[i];
                if (db.GetDataSeries().Datasets.Count > 0)
                {
                    db.SelectByTimeLooper(CursorTime, 300);
                }
            }

            if (ForceRerender || App.Loop_RenderEachStep == 1 || OverlayManager.HasHighResolutionOverlays)
            {
                Renderer.RerenderAll();
            }
        }
    }
}
