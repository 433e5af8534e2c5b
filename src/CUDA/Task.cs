using GURU2.Processing;
using System;

namespace GURU2.CUDA
{
    /// <summary>
    /// Base class for GPU work units.
    ///
    /// Tasks are queued through CUDA.Controller.QueueTask and drained by a
    /// single background analysis thread.
    /// </summary>
    public abstract class Task
    {
        /// <summary>
        /// Lifecycle status reported by the queue / running / completed / failed states.
        /// Assigned by CUDA.Controller.QueueTask if not already set.
        /// </summary>
        public ParallelTask Status;

        /// <summary>
        /// Prepares device / native state before the GPU work is submitted.
        /// Called on the queue processing thread, not the caller thread.
        /// </summary>
        public abstract void ExecutePrelaunch();

        /// <summary>
        /// Submits the GPU work. Called on the queue processing thread after Prelaunch.
        /// </summary>
        public abstract void Launch();

        /// <summary>
        /// Name reported when the task is queued or fails.
        /// </summary>
        public abstract string GetName();

        /// <summary>
        /// Called on the queue processing thread if the task throws or is cancelled
        /// before it runs.
        /// </summary>
        /// <param name="Error">The exception raised by the task, or an OperationCanceledException.</param>
        public virtual void OnFailed(Exception Error)
        {
        }
    }
}
