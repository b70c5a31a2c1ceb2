/*
 * Exercises ObserveChange against a real temporary folder. Each test starts a watch with
 * StartWatch, makes file changes, and counts callback runs through an Interlocked counter and a
 * semaphore. Timing is measured against the one-second interval: sleeps show what has not happened
 * yet, and semaphore waits show what did. Every watch is stopped by key before the folder is
 * deleted in Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Win32;
using Xunit;

namespace ThumbViewer.Tests
{
    public class ObserveChangeTests : IDisposable
    {
        /// <summary>
        /// Covers creations, deletions, renames, size and write-time changes, so writing or
        /// deleting a file is always seen.
        /// </summary>
        private const FILE_NOTIFY_CHANGE Filter = FILE_NOTIFY_CHANGE.FILE_NAME | FILE_NOTIFY_CHANGE.DIR_NAME | FILE_NOTIFY_CHANGE.SIZE | FILE_NOTIFY_CHANGE.LAST_WRITE;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("observe").FullName;
        /// <summary>
        /// Released once per callback, so a test can wait for a call instead of guessing a delay.
        /// </summary>
        private readonly SemaphoreSlim called = new SemaphoreSlim(0);
        /// <summary>
        /// Incremented with Interlocked because the callback may run on another thread than the
        /// asserts.
        /// </summary>
        private int count;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // Watches the folder with an interval of 1 (second) and arms it, as the callers do after
        // their first scan.
        private int StartWatch()
        {
            int key = -1;
            // The key starts negative; Start has to replace it with a non-negative one, which the
            // next line asserts.
            ObserveChange.Start(dir, Filter, 1, false, () => { Interlocked.Increment(ref count); called.Release(); }, ref key);
            Assert.True(0 <= key);
            ObserveChange.Resume(key);
            return key;
        }

        private void Touch(string name)
        {
            File.WriteAllText(Path.Combine(dir, name), name);
        }

        [Fact]
        public void BurstOfChangesCallsOnceAfterTheInterval()
        {
            int key = StartWatch();
            Touch("a.txt");
            Touch("b.txt");
            File.Delete(Path.Combine(dir, "a.txt"));
            // At 300 ms the one-second interval has not passed, so no call is expected yet.
            Thread.Sleep(300);
            Assert.Equal(0, count);

            Assert.True(called.Wait(5000));
            // The extra 1.5 s shows that the three changes were gathered into one call, not one
            // call each.
            Thread.Sleep(1500);
            Assert.Equal(1, count);
            ObserveChange.Stop(ref key);
        }

        [Fact]
        public void SuspendHoldsUntilResumeAndStopEndsTheWatch()
        {
            int key = StartWatch();
            ObserveChange.Suspend(key);
            Touch("a.txt");
            Thread.Sleep(1500);
            Assert.Equal(0, count);

            // The change seen while suspended is reported after Resume.
            ObserveChange.Resume(key);
            Assert.True(called.Wait(5000));
            Assert.Equal(1, count);

            // Armed again, as the callers do once they have refreshed; then stopped.
            ObserveChange.Resume(key);
            // Stop resets the key through ref, so a later Stop or Resume on it cannot reach the
            // ended watch.
            ObserveChange.Stop(ref key);
            Assert.True(key < 0);
            Touch("b.txt");
            Thread.Sleep(1500);
            // The count stays at 1, so the write after Stop produced no call.
            Assert.Equal(1, count);
        }

        // Records what the watch posts, in place of the UI thread's context.
        private class RecordingContext : SynchronizationContext
        {
            public readonly BlockingCollection<Action> Posted = new BlockingCollection<Action>();
            public override void Post(SendOrPostCallback d, object state) => Posted.Add(() => d(state));
        }

        [Fact]
        public void ChangeIsReportedThroughTheContextOfStart()
        {
            var context = new RecordingContext();
            var saved = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            // StartWatch runs with the recording context set as current, because the watch is
            // expected to capture the context current at Start.
            int key;
            try { key = StartWatch(); }
            finally { SynchronizationContext.SetSynchronizationContext(saved); }

            Touch("a.txt");
            // The change arrives as a posted item, but the count is still 0: the callback has not
            // run until the test runs it.
            Assert.True(context.Posted.TryTake(out var posted, 5000));
            Assert.Equal(0, count);
            posted();
            Assert.Equal(1, count);
            ObserveChange.Stop(ref key);
        }
    }
}
