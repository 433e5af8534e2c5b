using System.Threading;

namespace GURU.Core.Threading
{
    /// <summary>
    /// A value shared by reference between threads, e.g. a worker's stop flag. Reads and writes
    /// are fenced so a polling loop always sees the latest value.
    /// </summary>
    public class Wrapper<T>
    {
        private T value;

        public T Value
        {
            get { Interlocked.MemoryBarrier(); return value; }
            set { this.value = value; Interlocked.MemoryBarrier(); }
        }
    }
}
