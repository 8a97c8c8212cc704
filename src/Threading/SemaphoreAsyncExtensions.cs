/*
 * Makes SemaphoreSlim waits awaitable by handing each blocking Wait to TaskEx.Run, and builds a
 * bounded producer-consumer queue on two semaphores. In the queue, free counts open slots and
 * ready counts queued items, so writers wait when the queue is full and readers wait when it is
 * empty.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace System.Threading
{
    public static class SemaphoreAsyncExtensions
    {
        public static Task WaitAsync(this SemaphoreSlim semaphore, CancellationToken token = default)
        {
            return TaskEx.Run(() => semaphore.Wait(token));
        }

        public static Task<bool> WaitAsync(this SemaphoreSlim semaphore, TimeSpan timeout, CancellationToken token = default)
        {
            return TaskEx.Run(() => semaphore.Wait(timeout, token));
        }

        public static Task<bool> WaitAsync(this SemaphoreSlim semaphore, int milliseconds, CancellationToken token = default)
        {
            return TaskEx.Run(() => semaphore.Wait(milliseconds, token));
        }
    }

    public sealed class BoundedQueue<T>
    {
        private readonly System.Collections.Concurrent.ConcurrentQueue<T> items;
        private readonly SemaphoreSlim free;
        private readonly SemaphoreSlim ready;

        public BoundedQueue(int capacity)
        {
            items = new System.Collections.Concurrent.ConcurrentQueue<T>();
            free = new SemaphoreSlim(capacity, capacity);
            ready = new SemaphoreSlim(0, int.MaxValue);
        }

        public async Task WriteAsync(T item, CancellationToken token)
        {
            // Example with capacity 2: two writes pass at once, and a third waits until a read
            // releases a slot.
            await free.WaitAsync(token);
            // The item is enqueued before ready is released, so a woken reader always finds one to
            // dequeue.
            items.Enqueue(item);
            ready.Release();
        }

        public async Task<T> ReadAsync(CancellationToken token)
        {
            await ready.WaitAsync(token);
            items.TryDequeue(out T res);
            free.Release();
            return res;
        }
    }
}
