/*
 * Runs GPU analysis tasks one at a time, in the order they were submitted. QueueTask gives each
 * task a status, puts it on a shared queue and starts a background processor thread only when none
 * is running. ProcessQueue removes tasks from the queue under QueueLock and passes each one to
 * RunTask. RunTask drives the task's status through start, prelaunch, launch and complete or fail,
 * and reports failures through the task's OnFailed handler. isProcessing is read and written only
 * under QueueLock, so any task added to the queue is always picked up by a running processor.
 */
using Gavaghan.Geodesy;
using GURU.Core.Threading;
using GURU2.Events;
using GURU2.Events.Tasks;
using GURU2.Processing;
using GURU2.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace GURU2.CUDA
{
    /// <summary>
    /// Queued GPU task launcher.
    ///
    /// Analysis tasks are posted to a shared queue and drained by a single
    /// background analysis thread, so concurrent launchers serialize rather
    /// than thrash the GPU. Each task owns a ParallelTask status that reports
    /// queue / running / completion / failure state.
    /// </summary>
    public static class Controller
    {
        /// <summary>
        /// Guards TaskQueue and isProcessing together; the processor clears isProcessing under this
        /// lock, so an enqueue cannot slip in after the processor has decided to exit.
        /// </summary>
        private static readonly object QueueLock = new object();
        private static readonly Queue<Task> TaskQueue = new Queue<Task>();
        private static bool isProcessing = false;
        /// <summary>
        /// Passed by reference to the thread launcher; ProcessQueue reads it to decide whether to
        /// fail the remaining tasks instead of running them.
        /// </summary>
        private static Wrapper<bool> QueueProcessorThreadKill = new Wrapper<bool> { Value = false };

        /// <summary>
        /// Enqueues a task for GPU execution. Never runs two analyses concurrently;
        /// the queue is drained in submission order by a single background thread.
        /// </summary>
        public static void QueueTask(Task QueuedTask)
        {
            if (QueuedTask == null) throw new ArgumentNullException("QueuedTask");

            if (QueuedTask.Status == null)
            {
                // A task submitted without a status is registered under its own name, so RunTask
                // can always rely on Status being set.
                QueuedTask.Status = ParallelTaskManager.Register(QueuedTask.GetName(), 0);
            }

            QueuedTask.Status.SetOperation("Waiting in queue");

            bool launchProcessor = false;

            lock (QueueLock)
            {
                TaskQueue.Enqueue(QueuedTask);

                if (isProcessing == false)
                {
                    isProcessing = true;
                    // The launch itself happens outside the lock; launchProcessor carries the
                    // decision out so that only the caller that flipped isProcessing starts a
                    // thread.
                    launchProcessor = true;
                }
            }

            if (launchProcessor)
            {
                // Reset before every launch, because a true value left from an earlier run would
                // make the new processor fail every queued task.
                QueueProcessorThreadKill.Value = false;
                GURU.Core.Threading.ThreadManager.LaunchThread(ProcessQueue, ref QueueProcessorThreadKill, "Analysis Queue Processor", ThreadPriority.BelowNormal);
            }
        }

        /// <summary>
        /// Number of tasks currently waiting in the queue.
        /// </summary>
        public static int QueuedCount
        {
            get
            {
                lock (QueueLock)
                {
                    // Counts only waiting tasks; the running task has already been dequeued.
                    return TaskQueue.Count;
                }
            }
        }

        private static void ProcessQueue()
        {
            while (true)
            {
                Task QueuedTask = null;

                lock (QueueLock)
                {
                    // The thread exits only while the queue is empty and the lock is held, which
                    // keeps the isProcessing handshake with QueueTask exact.
                    if (TaskQueue.Count == 0)
                    {
                        isProcessing = false;
                        break;
                    }

                    // The stop flag is checked only while tasks remain, and it fails every one of
                    // them with code 3 rather than running them.
                    if (QueueProcessorThreadKill.Value)
                    {
                        while (TaskQueue.Count > 0)
                        {
                            TaskQueue.Dequeue().Status.Fail(3, "GURU2 is shutting down");
                        }

                        isProcessing = false;
                        break;
                    }

                    QueuedTask = TaskQueue.Dequeue();
                }

                // Runs outside the lock, so new tasks can be queued while a long analysis is
                // executing.
                RunTask(QueuedTask);
            }
        }

        private static void RunTask(Task QueuedTask)
        {
            ParallelTask status = QueuedTask.Status;

            // A status that is already finished before Start means the task was ended while it
            // waited; its handler still gets a cancellation exception.
            if (status.IsFinished)
            {
                // Cancelled while still waiting in the queue.
                SafeOnFailed(QueuedTask, new OperationCanceledException("Cancelled before it started"));
                return;
            }

            status.Start("Preparing");

            try
            {
                QueuedTask.ExecutePrelaunch();
                // Gives a cancellation raised during prelaunch a chance to stop the task before
                // Launch submits any GPU work.
                status.ThrowIfCancellationRequested();
                QueuedTask.Launch();
                status.Complete();
            }
            catch (Exception e)
            {
                // The status receives the raw exception, while OnFailed receives the unwrapped
                // one.
                status.Fail(e);
                SafeOnFailed(QueuedTask, Unwrap(e));

                // Log failures, but not cancellations.
                if (Unwrap(e) is OperationCanceledException == false)
                {
                    // Newlines are replaced with " | " so each failure is one log line; a logging
                    // error is swallowed so it cannot stop the processor.
                    try { GURU2.Utilities.Logger.Log("Tasks", QueuedTask.GetName() + " failed: " + e.ToString().Replace("\r", "").Replace("\n", " | ")); } catch { }
                }
            }
        }

        private static void SafeOnFailed(Task QueuedTask, Exception e)
        {
            try
            {
                QueuedTask.OnFailed(e);
            }
            catch
            {
                // A faulty OnFailed handler must not take down the analysis thread
                // or leave the rest of the queue unprocessed.
            }
        }

        /// <summary>
        /// Flattens nested aggregates and prefers a cancellation among the inner exceptions; for
        /// example, inner [IOException, OperationCanceledException] gives the cancellation, so it
        /// is not logged. Any other exception comes back unchanged.
        /// </summary>
        private static Exception Unwrap(Exception e)
        {
            AggregateException ae = e as AggregateException;

            if (ae != null)
            {
                ae = ae.Flatten();
                if (ae.InnerExceptions.Count > 0)
                {
                    return ae.InnerExceptions.FirstOrDefault(x => x is OperationCanceledException) ?? ae.InnerExceptions[0];
                }
            }

            return e;
        }
    }
}
