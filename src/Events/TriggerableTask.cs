/*
 * Base for work run in response to events. Trigger applies ConditionsMet, then either runs the
 * task on the caller's thread or, when RunsOnOwnWorker is overridden to true, queues the event for
 * a dedicated worker thread started on first use.
 */
using System;
using System.Collections.Concurrent;
using GURU.Core.Threading;

namespace GURU2.Events
{
    public abstract class TriggerableTask
    {
        public Wrapper<bool> ThreadKill = new Wrapper<bool>();
        private BlockingCollection<Event> backlog;
        private readonly object workerLock = new object();

        public string Name = "Generic Task";

        public abstract void Run(object e); // HAS TO BE THREADSAFE!!
        public abstract bool ConditionsMet(Event e);

        protected virtual bool RunsOnOwnWorker => false;
        // How many undelivered events to keep per task; the oldest ones are dropped first.
        protected virtual int MaxBacklog => 4;

        public void Trigger(Event e)
        {
            if (!ConditionsMet(e)) return;
            if (!RunsOnOwnWorker)
            {
                Run(e);
                return;
            }
            // Serialises worker creation and the trim-and-add, so concurrent triggers start a
            // single worker and never push the backlog past MaxBacklog.
            lock (workerLock)
            {
                if (backlog == null)
                {
                    backlog = new BlockingCollection<Event>();
                    ThreadManager.LaunchThread(WorkerLoop, ref ThreadKill, Name);
                }
                // With MaxBacklog 4 and four events queued, the oldest one is taken out before
                // adding, leaving four.
                while (backlog.Count >= MaxBacklog && backlog.TryTake(out _)) { }
                backlog.Add(e);
            }
        }

        private void WorkerLoop()
        {
            while (!ThreadKill.Value)
            {
                // The 250 ms timeout lets the loop notice ThreadKill while idle.
                if (backlog.TryTake(out Event e, 250))
                {
                    try { Run(e); }
                    catch (Exception ex) { Program.Print(System.Drawing.Color.Red, Name, "Failed: " + ex.Message); }
                }
            }
        }
    }
}
