/*
 * Names the states of a queued parallel task, from waiting to its outcome.
 */
namespace GURU2.Processing
{
    public enum ParallelTaskState
    {
        Queued,
        Running,
        Completed,
        Cancelled,
        Failed
    }
}
