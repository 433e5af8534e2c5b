using System;
using System.Threading.Tasks;

namespace GURU2.Utilities
{
    /// <summary>
    /// Degree of parallelism used during ingest.
    /// </summary>
    public static class IngestOptions
    {
        /// <summary>
        /// Threads to dedicate to ingest - one, unless <see cref="App.Parallelize_Ingest"/>
        /// is on, in which case one per processor less one.
        /// </summary>
        public static int MaxWorkers => App.Parallelize_Ingest > 0
            ? Math.Max(1, Environment.ProcessorCount - 1)
            : 1;

        /// <summary>
        /// A new instance is built on each call, so it follows the current setting.
        /// </summary>
        public static ParallelOptions Options() => new ParallelOptions { MaxDegreeOfParallelism = MaxWorkers };
    }
}
