/*
 * Checks that ObjectPool reuses instances that are given back, bounds how many instances it
 * queues, and on Dispose treats queued instances differently from checked-out ones.
 */
using System;
using System.IO;
using SyriVik.Collections;
using Xunit;

namespace SyriVik.Tests
{
    public class ObjectPoolTests
    {
        [Fact]
        public void GivenBackInstanceIsHandedOutAgainAndInitialized()
        {
            var pool = new ObjectPool<object>(() => new object());
            int initialized = 0;
            object first;
            // Disposing the handle gives the instance back, and the callback runs on each
            // hand-out, so it counts to 2 after two hand-outs.
            using (var item = pool.GetObject(o => initialized++))
                first = item.Instance;
            Assert.Equal(1, pool.PoolSize);
            using (var item = pool.GetObject(o => initialized++))
                Assert.Same(first, item.Instance);
            Assert.Equal(2, initialized);
        }

        [Fact]
        public void MaximumPoolSizeBoundsTheQueue()
        {
            // The pool starts with 2 instances and is capped at 3, so the first put reaches the
            // cap and the second leaves the size at 3.
            var pool = new ObjectPool<object>(() => new object(), 2, 3);
            Assert.Equal(2, pool.PoolSize);
            pool.PutObject(new object());
            pool.PutObject(new object());
            Assert.Equal(3, pool.PoolSize);
            // Lowering the maximum below the current size trims the queue to 1 at the next put.
            pool.MaximumPoolSize = 1;
            pool.PutObject(new object());
            Assert.Equal(1, pool.PoolSize);
            Assert.Throws<ArgumentOutOfRangeException>(() => new ObjectPool<object>(() => new object(), 3, 2));
        }

        [Fact]
        public void DisposeClosesQueuedStreamsOnly()
        {
            var pool = new ObjectPool<Stream>(() => new MemoryStream(), 2);
            var checkedOut = pool.GetObject();
            var givenBack = pool.GetObject();
            var queued = givenBack.Instance;
            givenBack.Dispose();
            pool.Dispose();
            Assert.False(queued.CanRead);
            Assert.True(checkedOut.Instance.CanRead);
        }
    }
}
