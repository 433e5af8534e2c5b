/*
 * Stands in for the application host. DispatchProxy generates a GURUApplication whose every method
 * call lands in Invoke, and Install hands that proxy to Interface.Initialize.
 */
using System.Collections.Concurrent;
using System.Reflection;
using GURU.Core;

namespace GURU2.Tests.Instruments
{
    /// <summary>
    /// A GURUApplication that records every hook call (name and arguments).
    /// </summary>
    public class HostRecorder : DispatchProxy
    {
        public ConcurrentQueue<(string Name, object[] Args)> Calls = new ConcurrentQueue<(string, object[])>();

        public static HostRecorder Install()
        {
            GURUApplication app = Create<GURUApplication, HostRecorder>();
            Interface.Initialize(app);
            return (HostRecorder)(object)app;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            Calls.Enqueue((targetMethod.Name, args));
            // Every call returns null, so hooks are only recorded, never acted on.
            return null;
        }
    }
}
