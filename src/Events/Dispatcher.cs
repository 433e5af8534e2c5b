/*
 * Provides a process-wide publish/subscribe hub. Producers on any thread call SendEvent, which
 * only enqueues. One background thread, started by Initialize, drains the queue and offers each
 * event to every registered Listener. The event's GetMessage text is printed before any listener
 * runs. The listener list is shared state guarded by ListenerLock and copied before each delivery.
 * Failures are contained per event and per listener, so one bad handler never stops the loop. Each
 * Event subclass sets its EventType in its constructor, which is what listeners filter on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Threading;
using GURU.Core.Threading;
using GURU2.Data;

namespace GURU2.Events
{
    public class Dispatcher
    {
        /// <summary>
        /// Unbounded; events sent before Initialize wait here until the processor thread starts.
        /// </summary>
        public static ConcurrentQueue<Event> EventQueue = new ConcurrentQueue<Event>();

        /// <summary>
        /// Passed by reference to ThreadManager.LaunchThread. Setting Value to true ends
        /// EventQueueProcessor, but only after it finishes draining what is currently queued.
        /// </summary>
        public static Wrapper<bool> ThreadKill = new Wrapper<bool> { Value = false };

        private static ConcurrentQueue<ConsoleEntry> MessageQueue = new ConcurrentQueue<ConsoleEntry>();

        /// <summary>
        /// Guards Listeners for registration, removal and the snapshot taken in ProcessEvent.
        /// </summary>
        private static readonly object ListenerLock = new object();
        private static List<Listener> Listeners = new List<Listener>();

        public static void Initialize()
        {
            // Nothing is delivered until this starts the processor thread; until then SendEvent
            // only fills the queue.
            ThreadManager.LaunchThread(EventQueueProcessor, ref ThreadKill, "Dispatcher");
        }

        public static void SendEvent(Event e)
        {
             EventQueue.Enqueue(e);
        }

        private static void EventQueueProcessor()
        {
            while (!ThreadKill.Value)
            {
                Event e;
                // Drains everything queued before checking the kill flag again. Events keep their
                // enqueue order because one thread does all delivery.
                while (EventQueue.TryDequeue(out e))
                {
                    try
                    {
                        ProcessEvent(e);
                    }
                    catch (Exception ex)
                    {
                        // Reached when GetMessage throws, since listener failures are already
                        // caught inside ProcessEvent.
                        Program.Print(Color.Red, "Dispatcher", "Event failed: " + ex.Message);
                        // Line breaks in the stack trace become " | " so the whole exception fits
                        // on one log line.
                        GURU2.Utilities.Logger.Log("Dispatcher", ex.ToString().Replace("\r", "").Replace("\n", " | "));
                    }
                }

                // A 1 ms idle poll instead of a blocking wait; it bounds how long new events and
                // the kill flag go unnoticed.
                Thread.Sleep(1);
            }
        }

        private static void ProcessEvent(Event e)
        {
            // Printed first, so if GetMessage throws, no listener sees the event.
            Print(e.GetMessage());

            Listener[] snapshot;
            // Copies the list under the lock and delivers without holding it. A task can then
            // register or unregister listeners from inside Trigger without altering the collection
            // being enumerated.
            lock (ListenerLock) snapshot = Listeners.ToArray();
            foreach (var L in snapshot)
            {
                // Every listener is offered every event and filters by type itself. A throwing
                // listener is reported by its task name and the rest still run. Tasks that run
                // inline execute on this thread, so a slow one delays all later events.
                try { L.Trigger(e); } catch (Exception ex) { Program.Print(Color.Red, "Dispatcher", L.Task.Name + " failed: " + ex.Message); }
            }
        }
        
        public static void RegisterListener(Listener L)
        {
            // No duplicate check: a listener added twice is triggered twice per event.
            lock (ListenerLock) Listeners.Add(L);
        }
        
        public static void UnregisterListener(Listener L)
        {
            // Removes one occurrence, matched by reference since Listener does not override
            // Equals; removing a listener that is not registered does nothing.
            lock (ListenerLock) Listeners.Remove(L);
        }

        public static Listener CreateListener(EventType Event, TriggerableTask Task)
        {
            // Builds and registers in one step; keep the returned Listener to pass to
            // UnregisterListener later.
            var L = new Listener(Event, Task);
            lock (ListenerLock) Listeners.Add(L);
            return L;
        }

        private static void Print(string text)
        {
            Program.Print(Color.FromArgb(242, 185, 54), "Dispatcher", text);
        }
    }

    public abstract class Event
    {
        /// <summary>
        /// Set by each subclass constructor; Listener.Trigger compares it to decide delivery.
        /// </summary>
        public EventType Type;

        protected Event()
        {
        }

        public abstract string GetMessage();
    }

    public class RadarVolumeLoadedEvent : Event
    {
        public DataSeries DataSeries;
        public RadarVolume RadarVolume;
        
        public RadarVolumeLoadedEvent(DataSeries DS, RadarVolume RV)
        {
            Type = EventType.RadarVolumeLoaded;
            DataSeries = DS;
            RadarVolume = RV;
        }
        
        public override string GetMessage()
        {
            // Reads DataSeries and RadarVolume, so a null in either throws on the dispatcher
            // thread and the event reaches no listener.
            return "(" + DataSeries.SensorName + ")  Radar volume loaded: " + RadarVolume.Name;
        }
    }
    
    public class CutLoadedEvent : Event
    {
        public DataSeries DataSeries;
        public Cut Cut;
        
        public CutLoadedEvent(DataSeries DS, Cut C)
        {
            Type = EventType.CutLoaded;
            DataSeries = DS;
            Cut = C;
        }
        
        public override string GetMessage()
        {
            string Message = "";

            // Picks singular or plural. For example, 3 sweeps at angle 0.5 gives "Cut loaded: 3
            // sweeps at 0.50°" with the current culture's decimal separator, while counts of 1 and
            // also 0 use "sweep".
            if (Cut.Sweeps.Count > 1)
            {
                Message = "(" + DataSeries.SensorName + ")  Cut loaded: " + Cut.Sweeps.Count + " sweeps at " +
                    Cut.FixedAngle.ToString("0.00") + "°";
            }
            else
            {
                Message = "(" + DataSeries.SensorName + ")  Cut loaded: " + Cut.Sweeps.Count + " sweep at " +
                    Cut.FixedAngle.ToString("0.00") + "°";
            }

            return Message;
        }
    }
    
    public class SweepLoadedEvent : Event
    {
        public DataSeries DataSeries;
        public Sweep Sweep;
        
        public SweepLoadedEvent(DataSeries DS, Sweep S)
        {
            Type = EventType.SweepLoaded;
            DataSeries = DS;
            Sweep = S;
        }
        
        public override string GetMessage()
        {
            return "(" + DataSeries.SensorName + ")  Sweep loaded: " + Sweep.Name;
        }
    }
    
    public class DataSourcePolledEvent : Event
    {
        public DataSeries DataSeries;
        
        public DataSourcePolledEvent(DataSeries DS)
        {
            Type = EventType.DataSourcePolled;
            DataSeries = DS;
        }
        
        public override string GetMessage()
        {
            return "(" + DataSeries.SensorName + ")  Polled";
        }
    }
}
