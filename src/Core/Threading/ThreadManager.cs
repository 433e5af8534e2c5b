using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace GURU.Core.Threading
{
    /// <summary>
    /// Registry of the program's background threads, each under an id with the stop flag it
    /// polls. A thread leaves the registry when its body returns or throws.
    /// </summary>
    public static class ThreadManager
    {
        private class ManagedThread
        {
            public Thread Thread;
            public Wrapper<bool> Kill;
        }

        private static readonly object RegistryLock = new object();
        private static readonly Dictionary<int, ManagedThread> Threads = new Dictionary<int, ManagedThread>();
        private static int NextID = 0;

        public static void Initialize()
        {
            lock (RegistryLock)
            {
                Threads.Clear();
            }
        }

        /// <summary>
        /// Starts body on a named background thread. A null kill flag is created here, so the
        /// caller's reference then points at the registered flag.
        /// </summary>
        public static Thread LaunchThread(ThreadStart body, ref Wrapper<bool> kill, string name, ThreadPriority priority = ThreadPriority.Normal)
        {
            return Launch(() => body(), ref kill, name, priority);
        }

        public static Thread LaunchThread(ParameterizedThreadStart body, object arg, ref Wrapper<bool> kill, string name, ThreadPriority priority)
        {
            return Launch(() => body(arg), ref kill, name, priority);
        }

        private static Thread Launch(Action body, ref Wrapper<bool> kill, string name, ThreadPriority priority)
        {
            if (kill == null) kill = new Wrapper<bool>();

            ManagedThread entry = new ManagedThread { Kill = kill };
            entry.Thread = new Thread(() => Run(entry, body)) { Name = name, Priority = priority, IsBackground = true };
            // Threads may open windows (the splash screen), which needs a single-threaded apartment.
            if (OperatingSystem.IsWindows()) entry.Thread.SetApartmentState(ApartmentState.STA);

            lock (RegistryLock)
            {
                Threads.Add(NextID++, entry);
            }
            entry.Thread.Start();
            return entry.Thread;
        }

        private static void Run(ManagedThread entry, Action body)
        {
            try
            {
                body();
            }
            catch (Exception e)
            {
                string message = "Thread '" + entry.Thread.Name + "' failed: " + e;
                if (Interface.Application != null) Interface.Application.Print("ThreadManager", message);
                else Console.Error.WriteLine(message);
            }
            finally
            {
                lock (RegistryLock)
                {
                    foreach (KeyValuePair<int, ManagedThread> pair in Threads)
                    {
                        if (pair.Value == entry) { Threads.Remove(pair.Key); break; }
                    }
                }
            }
        }

        /// <summary>
        /// One line per registered thread: "id: name (state)".
        /// </summary>
        public static string[] GetThreadList()
        {
            lock (RegistryLock)
            {
                return Threads.OrderBy(p => p.Key).Select(p => p.Key + ": " + p.Value.Thread.Name + " (" + p.Value.Thread.ThreadState + ")").ToArray();
            }
        }

        /// <summary>
        /// Sets the thread's stop flag; the thread ends when it next polls it. An unknown id does
        /// nothing.
        /// </summary>
        public static void RequestTerminateThread(int id)
        {
            lock (RegistryLock)
            {
                if (Threads.TryGetValue(id, out ManagedThread entry)) entry.Kill.Value = true;
            }
        }

        /// <summary>
        /// Sets every stop flag, then waits up to 2 s in all for the threads to end (the calling
        /// thread is not waited for).
        /// </summary>
        public static void TerminateAll()
        {
            List<Thread> running = new List<Thread>();
            lock (RegistryLock)
            {
                foreach (ManagedThread entry in Threads.Values)
                {
                    entry.Kill.Value = true;
                    running.Add(entry.Thread);
                }
            }

            DateTime deadline = DateTime.UtcNow.AddSeconds(2);
            foreach (Thread thread in running)
            {
                TimeSpan left = deadline - DateTime.UtcNow;
                if (thread != Thread.CurrentThread && left > TimeSpan.Zero) thread.Join(left);
            }
        }
    }
}
