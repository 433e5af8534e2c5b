/*
 * Checks that ThreadManager keeps a registry of launched threads, listed by id and name. It also
 * checks that entries leave the registry both when a thread is asked to stop through its kill
 * wrapper and when it dies by throwing.
 */
using System;
using System.Linq;
using System.Threading;
using GURU.Core.Threading;
using Xunit;

namespace GURU2.Tests.Core
{
    public class ThreadManagerTests
    {
        [Fact]
        public void ListedThreadStopsWhenItsIdIsTerminated()
        {
            Wrapper<bool> kill = null;
            // The lambda captures the local kill itself, so it sees the wrapper LaunchThread
            // assigns through ref. List lines start with the numeric id and a colon.
            Thread worker = ThreadManager.LaunchThread(() => { while (!kill.Value) Thread.Sleep(5); }, ref kill, "tm-test-worker");
            Assert.NotNull(kill);

            string line = ThreadManager.GetThreadList().Single(l => l.Contains("tm-test-worker"));
            ThreadManager.RequestTerminateThread(int.Parse(line.Substring(0, line.IndexOf(':'))));

            Assert.True(worker.Join(2000));
            Assert.True(kill.Value);
            // Removal from the list can trail the thread's exit, so the test waits up to two
            // seconds before asserting.
            SpinWait.SpinUntil(() => !ThreadManager.GetThreadList().Any(l => l.Contains("tm-test-worker")), 2000);
            Assert.DoesNotContain(ThreadManager.GetThreadList(), l => l.Contains("tm-test-worker"));
        }

        [Fact]
        public void ThreadThatThrowsLeavesTheRegistry()
        {
            Wrapper<bool> kill = new Wrapper<bool>();
            // The launcher has to catch this exception, because an unhandled exception on a thread
            // would end the test process.
            Thread worker = ThreadManager.LaunchThread(o => throw new InvalidOperationException((string)o), "boom", ref kill, "tm-test-throws", ThreadPriority.Normal);

            Assert.True(worker.Join(2000));
            SpinWait.SpinUntil(() => !ThreadManager.GetThreadList().Any(l => l.Contains("tm-test-throws")), 2000);
            Assert.DoesNotContain(ThreadManager.GetThreadList(), l => l.Contains("tm-test-throws"));
        }
    }
}
