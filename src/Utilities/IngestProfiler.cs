using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace GURU2.Utilities
{
    /// <summary>
    /// Opt-in phase timing for the ingest pipeline. Each <see cref="Scope"/> adds its elapsed
    /// time and one call to the total of its phase while <see cref="Enabled"/> is set;
    /// <see cref="ReportAndReset"/> lists the totals. Times are wall clock, so a phase that waits
    /// on other threads is charged for the wait.
    /// </summary>
    public static class IngestProfiler
    {
        /// <summary>
        /// Every Scope reads this when it starts and again when it is disposed.
        /// </summary>
        public static bool Enabled = true;

        private static readonly ConcurrentDictionary<string, long[]> Totals
            = new ConcurrentDictionary<string, long[]>();

        /// <summary>
        /// A phase to time: dispose it at the end of the phase
        /// (<c>using (IngestProfiler.Measure("/par/setup")) {…}</c>).
        /// </summary>
        public struct Scope : IDisposable
        {
            /// <summary>
            /// A struct, so a Measure inside a using block allocates nothing.
            /// </summary>
            private readonly string name;
            private readonly long start;

            public Scope(string n)
            {
                name = n;
                start = Enabled ? Stopwatch.GetTimestamp() : 0;
            }

            public void Dispose()
            {
                // name is null only for default(Scope), which records nothing.
                if (!Enabled || name == null)
                    return;
                long t = Stopwatch.GetTimestamp() - start;
                // Slot [0] holds summed ticks and [1] holds the call count. Interlocked keeps
                // concurrent scopes from losing updates.
                long[] slot = Totals.GetOrAdd(name, k => new long[2]);
                Interlocked.Add(ref slot[0], t);
                Interlocked.Increment(ref slot[1]);
            }
        }

        public static Scope Measure(string name)
        {
            return new Scope(name);
        }

        /// <summary>
        /// Cumulative ms and call count per phase, most expensive first. Resets totals.
        /// </summary>
        public static string ReportAndReset()
        {
            var sb = new StringBuilder();
            foreach (var kv in Totals.OrderByDescending(k => k.Value[0]))
                sb.Append(string.Format("{0,-28} {1,8:0.0} ms  n={2}\n",
                    kv.Key, kv.Value[0] * 1000.0 / Stopwatch.Frequency, kv.Value[1]));
            // A Scope that ends between the listing and Clear is counted in neither report.
            Totals.Clear();
            return sb.ToString();
        }
    }
}
