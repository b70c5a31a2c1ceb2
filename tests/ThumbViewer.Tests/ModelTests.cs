/*
 * Checks that ThumbnailModel.ClearThumbEntries, called right after LoadThumbEntries on a thread
 * whose synchronization context never runs posted work, still returns instead of blocking.
 */
using System.IO;
using System.Threading;
using ThumbViewer.Models;
using Xunit;

namespace ThumbViewer.Tests
{
    public class ModelTests
    {
        // Keeps posted continuations without running them, like a UI thread that is busy.
        private class HeldContext : SynchronizationContext
        {
            /// <summary>
            /// Dropping every callback means work that continues through this context never runs.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) { }
        }

        [Fact]
        public void ClearAfterALoadOnTheSameContextThreadReturns()
        {
            var model = new ThumbnailModel();
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new HeldContext());
                model.LoadThumbEntries("dir", new MemoryStream(new byte[4]));
                model.ClearThumbEntries();
            }) { IsBackground = true };
            thread.Start();
            // The five-second Join turns a hang into a test failure.
            Assert.True(thread.Join(5000));
        }
    }
}
