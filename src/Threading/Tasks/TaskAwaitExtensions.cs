/*
 * Supplies GetAwaiter and ConfigureAwait as extension methods on Task, and a CancelAfter for
 * CancellationTokenSource built on a timer. Each source gets one Timer, kept in a
 * ConditionalWeakTable keyed by the source, so later calls rearm the same timer. The int overload
 * converts to a TimeSpan and delegates.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace System.Threading.Tasks
{
    public static class TaskAwaitExtensions
    {
        public static TaskAwaiter GetAwaiter(this Task task)
        {
            return new TaskAwaiter(task);
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this Task<TResult> task)
        {
            return new TaskAwaiter<TResult>(task);
        }

        public static ConfiguredTaskAwaitable ConfigureAwait(this Task task, bool continueOnCapturedContext)
        {
            return new ConfiguredTaskAwaitable(task, continueOnCapturedContext);
        }

        public static ConfiguredTaskAwaitable<TResult> ConfigureAwait<TResult>(this Task<TResult> task, bool continueOnCapturedContext)
        {
            return new ConfiguredTaskAwaitable<TResult>(task, continueOnCapturedContext);
        }

        /// <summary>
        /// Weak keys let a timer entry go away once its source is no longer referenced.
        /// </summary>
        private static readonly ConditionalWeakTable<CancellationTokenSource, Timer> CancelTimers = new ConditionalWeakTable<CancellationTokenSource, Timer>();

        public static void CancelAfter(this CancellationTokenSource source, TimeSpan delay)
        {
            // An already cancelled source needs no timer.
            if (source.IsCancellationRequested)
                return;

            // A negative delay maps to -1, which Timer treats as never firing; otherwise fractions
            // are truncated, e.g. 2.7 ms becomes 2.
            long msec = delay < TimeSpan.Zero ? -1L : (long)delay.TotalMilliseconds;

            // The lock stops two concurrent first calls from creating two timers for one source.
            lock (CancelTimers)
            {
                if (CancelTimers.TryGetValue(source, out Timer timer))
                {
                    // Rearms the existing timer, replacing any earlier delay.
                    timer.Change(msec, Timeout.Infinite);
                }
                else
                {
                    // Created disarmed and started only after it is stored; if the source was
                    // disposed before the timer fires, Cancel's ObjectDisposedException is
                    // ignored.
                    var newTimer = new Timer(state =>
                    {
                        var cts = (CancellationTokenSource)state;
                        try
                        {
                            cts.Cancel();
                        }
                        catch (ObjectDisposedException)
                        {
                        }
                    }, source, Timeout.Infinite, Timeout.Infinite);

                    CancelTimers.Add(source, newTimer);
                    newTimer.Change(msec, Timeout.Infinite);
                }
            }
        }

        public static void CancelAfter(this CancellationTokenSource source, int milliseconds)
        {
            source.CancelAfter(TimeSpan.FromMilliseconds(milliseconds));
        }
    }
}
