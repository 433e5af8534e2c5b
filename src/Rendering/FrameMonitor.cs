using GURU.Core;
using GURU.Core.Threading;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace GURU2.Rendering
{
    /// <summary>
    /// A class to serve the purpose of counting rendering time and current framerate
    /// </summary>
    public class FrameMonitor
    {
        //The rendersurface to monitor
        private RenderSurface RenderSurface;

        //Value to set when killing the thread
        private Wrapper<bool> FrameMonKill = new Wrapper<bool>();

        //timestamps of most recent frames
        public List<Int64> FrameTimes = new List<long>();

        //Time of each frame
        public List<double> FrameDurations = new List<double>();

        //Current average frame time
        public volatile float AvgTime;

        //Number of frames considered to compute the average
        public volatile int nFrames;



        //Constructor, sets the rendersurface
        public FrameMonitor(RenderSurface rs)
        {
            RenderSurface = rs;
        }

        //Main thread function
        private void Begin()
        {
            // The kill flag is checked once per pass, so stopping can lag by up to one sleep of
            // about 30 ms.
            while (!FrameMonKill.Value)
            {
                // The FrameTimes lock also guards FrameDurations. The lists are trimmed in step,
                // so writers must add to both under this lock to keep index i referring to the
                // same frame. 10000000 ticks of 100 ns each is one second.
                lock (FrameTimes)
                {
                    //This pair of loops removes frames from the timers. 
                    //Oldest frames get removed until the remaining ones span no more than one second.
                    //If even the most recent frame is more than a second old, all frames get removed.
                    while (FrameTimes.Count > 1 && (FrameTimes.Last() - FrameTimes.First()) > 10000000)
                    {
                        FrameTimes.RemoveAt(0);
                        FrameDurations.RemoveAt(0);
                    }
                    //the condition says, if the most recent frame were older than one second, it's considered too old for the average and gets removed.
                    while (FrameTimes.Count > 0 && DateTime.Now.Ticks - FrameTimes.Last() > 10000000)
                    {
                        FrameTimes.RemoveAt(0);
                        FrameDurations.RemoveAt(0);
                    }
                    //compute the average based on number of frames
                    if (FrameDurations.Count > 0)
                    {
                        // The average is in whatever unit the durations were added in.
                        AvgTime = (float)FrameDurations.Average();
                        nFrames = FrameDurations.Count;
                    }
                    else
                    {
                        // Negative infinity together with nFrames of 0 means no frame in the last
                        // second. Readers should check for this before displaying a rate.
                        AvgTime = float.NegativeInfinity;
                        nFrames = 0;
                    }
                }
                Thread.Sleep(30); //Giving it a 30 ms sleep, it'll run a bit over 30Hz.
            }
        }
    }
}
