/*
 * Checks the async helpers: async methods end with their body's result, fault or cancellation;
 * awaits resume on a captured synchronization context; Progress reports land on the context that
 * created them; and TaskEx delays, combinators, timeouts, semaphores and a bounded queue behave as
 * expected. Tests that need a UI-like context run their body inside a Pump, which is driven until
 * a given condition holds. The other tests await directly. Each Caught result is compared with an
 * exception type, so those assertions check how a task ended.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NUnit.Framework;
using static Tests.Run;

namespace Tests;

public class AsyncTests
{
    [Test]
    public async Task AsyncMethodsEndAsTheirBodiesEnd()
    {
        // Each helper awaits before it returns or throws, so its result, exception or cancellation
        // is stored in the returned task and not thrown from the call itself.
        async Task<int> Twice(int x) { await TaskEx.Delay(1); return x * 2; }
        async ValueTask Check(bool fail) { await TaskEx.Yield(); if (fail) throw new InvalidDataException("bad"); }
        async Task Stop(CancellationToken token) { await TaskEx.Yield(); token.ThrowIfCancellationRequested(); }

        Assert.That(await Twice(21), Is.EqualTo(42));
        await Check(false);
        var fault = Check(true).AsTask();
        Assert.That(await Caught(() => fault), Is.TypeOf<InvalidDataException>());
        Assert.That(fault.IsFaulted);
        // The token is already canceled, so Stop throws at its check after the yield. An
        // OperationCanceledException leaving an async Task method ends the task Canceled, not
        // Faulted.
        var canceled = Stop(new CancellationToken(true));
        Assert.That(await Caught(() => canceled), Is.InstanceOf<OperationCanceledException>());
        Assert.That(canceled.IsCanceled);

        // GetResult on a task still running waits, then throws the task's own exception.
        Task<int> Late() => TaskEx.Run(new Func<int>(() => { Thread.Sleep(50); throw new IOException("late"); }));
        // The four actions cover the Task and Task<int> awaiters and their ConfigureAwait forms.
        // Assert.Throws<IOException> passes only if the exception comes out unwrapped, not inside
        // an AggregateException.
        foreach (var getResult in new Action[] { () => ((Task)Late()).GetAwaiter().GetResult(), () => Late().GetAwaiter().GetResult(),
            () => ((Task)Late()).ConfigureAwait(false).GetAwaiter().GetResult(), () => Late().ConfigureAwait(false).GetAwaiter().GetResult() })
            Assert.Throws<IOException>(() => getResult());
    }

    [Test]
    public void AwaitResumesOnTheCapturedContextUnlessConfiguredNot()
    {
        var ui = new Pump();
        int uiThread = Thread.CurrentThread.ManagedThreadId;
        int afterDelay = 0, afterYield = 0, afterFree = 0;
        // async void reports its start and end to the current context, which is how Started and
        // Completed reach the pump. The run stops once Completed is 1.
        async void Click()
        {
            await TaskEx.Delay(10);
            afterDelay = Thread.CurrentThread.ManagedThreadId;
            await TaskEx.Yield();
            afterYield = Thread.CurrentThread.ManagedThreadId;
            await TaskEx.Delay(10).ConfigureAwait(false);
            afterFree = Thread.CurrentThread.ManagedThreadId;
        }
        ui.Run(Click, () => ui.Completed == 1);

        Assert.That(ui.Started, Is.EqualTo(1));
        Assert.That(ui.Completed, Is.EqualTo(1));
        // Two posts: the continuations after Delay and after Yield. A third would mean the
        // ConfigureAwait(false) continuation was posted as well.
        Assert.That(ui.Posts, Is.EqualTo(2));
        Assert.That(afterDelay, Is.EqualTo(uiThread));
        Assert.That(afterYield, Is.EqualTo(uiThread));
        // Not 0 also proves the last continuation ran before Run returned.
        Assert.That(afterFree, Is.Not.EqualTo(uiThread).And.Not.EqualTo(0));
    }

    [Test]
    public void ProgressReportsRunOnTheCreatingContext()
    {
        var ui = new Pump();
        int uiThread = Thread.CurrentThread.ManagedThreadId, handled = 0;
        ui.Run(() =>
        {
            // Progress<T> captures the current context when it is constructed, here the pump's.
            // The Report made on a pool thread is therefore posted back to it.
            IProgress<int> progress = new Progress<int>(p => handled = Thread.CurrentThread.ManagedThreadId);
            TaskEx.Run(() => progress.Report(5));
        }, () => handled != 0);
        Assert.That(handled, Is.EqualTo(uiThread));
    }

    [Test]
    public async Task TaskExDelaysCombinesAndTimesOut()
    {
        Assert.That(TaskEx.Delay(0).IsCompleted);
        Assert.That(TaskEx.Delay(0, new CancellationToken(true)).IsCanceled);
        // -1 waits forever, so only the token canceled after 30 ms can end it.
        var forever = TaskEx.Delay(-1, CancelSource.After(30).Token);
        Assert.That(await Caught(() => forever), Is.InstanceOf<OperationCanceledException>());
        Assert.That(forever.IsCanceled);

        // A token canceled from another thread while Delay sets up gives a canceled task, never a throw.
        for (int i = 0; i < 500; i++)
        {
            // Cancel runs on another thread and may land before, during or after Delay registers
            // on the token. 500 rounds give that race many chances.
            var source = new CancellationTokenSource();
            TaskEx.Run(source.Cancel);
            var delay = TaskEx.Delay(1000, source.Token);
            Assert.That(await Caught(() => delay), Is.InstanceOf<OperationCanceledException>());
        }

        // Results come back in argument order, not in completion order.
        Assert.That(await TaskEx.WhenAll(TaskEx.Run(() => 1), TaskEx.FromResult(2)), Is.EqualTo(new[] { 1, 2 }));
        // One fault, one cancellation and another fault: the task ends faulted with the two
        // exceptions, and the canceled input adds none.
        var faults = TaskEx.WhenAll(TaskEx.FromException(new IOException("a")), TaskEx.FromCanceled(default),
            TaskEx.Run(new Action(() => throw new FormatException("b"))));
        await Caught(() => faults);
        Assert.That(faults.Exception!.InnerExceptions, Has.Count.EqualTo(2));
        // With no fault among the inputs, one canceled input makes the whole task canceled.
        var canceled = TaskEx.WhenAll(TaskEx.CompletedTask, TaskEx.FromCanceled(default));
        await Caught(() => canceled);
        Assert.That(canceled.IsCanceled);

        // slow stays pending for the rest of the test, so every wait on it below can only end by
        // timeout or token.
        var slow = TaskEx.Delay(5000);
        var first = TaskEx.Delay(1);
        Assert.That(await TaskEx.WhenAny(slow, first), Is.SameAs(first));
        Assert.That(await Caught(() => slow.WaitAsync(TimeSpan.FromMilliseconds(20))), Is.TypeOf<TimeoutException>());
        Assert.That(await Caught(() => slow.WaitAsync(CancelSource.After(20).Token)), Is.InstanceOf<OperationCanceledException>());
        Assert.That(await TaskEx.FromResult(5).WaitAsync(TimeSpan.FromSeconds(1)), Is.EqualTo(5));
        // A task that wins leaves no timer behind, even with a token that never fires.
        var pending = PendingTimers;
        await TaskEx.CompletedTask.WaitAsync(new CancellationTokenSource().Token);
        Assert.That(PendingTimers, Is.LessThanOrEqualTo(pending));

        var later = new CancellationTokenSource();
        later.CancelAfter(10_000);
        // The second call replaces the 10 s deadline with 20 ms. If it started a separate timer
        // instead, the handle would stay unset past the 2 s wait and the check would fail.
        later.CancelAfter(20);
        Assert.That(later.Token.WaitHandle.WaitOne(2000), "CancelAfter again moves the same timer");
    }

    [Test]
    public async Task SemaphoresWaitAndBoundedQueueWritersWaitWhileFull()
    {
        var gate = new SemaphoreSlim(0);
        // With a count of zero the 30 ms wait times out and yields false instead of throwing.
        Assert.That(await gate.WaitAsync(30), Is.False);
        gate.Release();
        Assert.That(await gate.WaitAsync(TimeSpan.FromSeconds(1)), Is.True);

        // Capacity 1: the first write fits, and the second has to wait for room.
        var queue = new BoundedQueue<int>(1);
        await queue.WriteAsync(1, default);
        var second = queue.WriteAsync(2, default);
        await TaskEx.Delay(50);
        // After 50 ms the second write is still pending, so the writer is held while the queue is
        // full.
        Assert.That(second.IsCompleted, Is.False);
        Assert.That(await queue.ReadAsync(default), Is.EqualTo(1));
        // Reading 1 frees the slot. WaitAsync bounds the wait, so a writer that never wakes fails
        // the test instead of hanging it.
        await second.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.That(await queue.ReadAsync(default), Is.EqualTo(2));
    }
}
