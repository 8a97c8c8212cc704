using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
#pragma warning disable 1591

namespace System.Threading.Tasks
{
    /// <summary>
    /// Provides methods for working with Tasks.
    /// </summary>
    public static class TaskEx
    {
        /// <summary>
        /// Gets a task that has already completed successfully.
        /// </summary>        
        public static Task CompletedTask { get; } = FromResult<object>(null);

        /// <summary>
        /// Creates a Task that holds the specified result and has already run to completion.
        /// </summary>
        /// <typeparam name="T">Specifies the type of the task result.</typeparam>
        /// <param name="value">The result to store into the completed task.</param>
        /// <returns>The completed task.</returns>
        public static Task<T> FromResult<T>(T value)
        {
            // The source is completed before it is handed out, so every caller sees a task that is
            // already in the RanToCompletion state and awaits on it continue without waiting.
            var source = new TaskCompletionSource<T>();
            source.SetResult(value);
            return source.Task;
        }

        /// <summary>
        /// Creates a Task that has completed in the Canceled state for the specified CancellationToken.
        /// </summary>
        /// <param name="token"> The CancellationToken with which this Task should be faulted.</param>
        /// <returns>The completed task.</returns>
        public static Task FromCanceled(CancellationToken token)
        {
            // The token argument is not attached to the task. Callers only get the Canceled state,
            // not the token that caused it.
            var source = new TaskCompletionSource<object>();
            source.SetCanceled();
            return source.Task;
        }

        /// <summary>
        /// Creates a Task that has completed in the Faulted state with the specified exception.
        /// </summary>
        /// <param name="exception">The exception with which to complete the task.</param>
        /// <returns>The faulted Task.</returns>
        public static Task FromException(Exception exception)
        {
            // The exception is stored as the single inner exception of the task's
            // AggregateException. Awaiting through TaskResults.ThrowIfFailed rethrows it directly
            // rather than wrapped.
            var source = new TaskCompletionSource<object>();
            source.SetException(exception);
            return source.Task;
        }

        /// <summary>
        /// Queues the specified work to run on a thread pool thread.
        /// </summary>
        /// <param name="action">The Action to execute asynchronously.</param>
        /// <returns>A Task that represents the work queued to execute in the ThreadPool.</returns>
        public static Task Run(Action action)
           => Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);

        /// <summary>
        /// Queues the specified work to run on a thread pool thread.
        /// </summary>
        /// <returns>A Task that represents the work queued to execute in the ThreadPool.</returns>
        public static Task<T> Run<T>(Func<T> function)
            => Task.Factory.StartNew(function, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);

        /// <summary>
        /// Queues the specified work to run on a thread pool thread.
        /// </summary>
        /// <param name="function">A function delegate that returns an awaitable Task.</param>
        /// <returns>A Task or Task(TResult) that represents a proxy for the task returned by function.</returns>
        public static Task Run(Func<Task> function)
            => Run<Task>(function).Unwrap();

        /// <summary>
        /// Queues the specified work to run on a thread pool thread and returns a proxy for the task returned by function.
        /// </summary>
        /// <param name="function">A function delegate to run.</param>
        /// <returns>A Task or Task(TResult) that represents a proxy for the task returned by function.</returns>
        public static Task<T> Run<T>(Func<Task<T>> function)
            => Run<Task<T>>(function).Unwrap();

        /// <summary>
        /// Queues the specified work to run on a thread pool thread;
        /// </summary>
        /// <param name="action">The Action to execute asynchronously.</param>
        public static Task Run(Action action, CancellationToken token)
            => Task.Factory.StartNew(action, token, TaskCreationOptions.None, TaskScheduler.Default);

        /// <summary>
        /// Queues the specified work to run on a thread pool thread and returns a proxy for the task returned by function.
        /// </summary>
        /// <param name="function">A function delegate that returns the future result to be available through the Task.</param>
        /// <param name="token">A cancellation token that can be used to cancel the work.</param>
        /// <returns>A task that represents a proxy for the task returned by function.</returns>
        public static Task Run(Func<Task> function, CancellationToken token)
            => Task.Factory.StartNew(function, token, TaskCreationOptions.None, TaskScheduler.Default).Unwrap();

        /// <summary>
        /// Queues the specified work to run on a thread pool thread and returns a Task(TResult) handle for that work.
        /// </summary>
        /// <param name="function">A function delegate that returns the future result to be available through the Task(TResult).</param>
        /// <param name="token">A cancellation token that can be used to cancel the work.</param>
        /// <returns>A Task(TResult) that represents the work queued to execute in the ThreadPool.</returns>
        public static Task<T> Run<T>(Func<T> function, CancellationToken token)
            => Task.Factory.StartNew(function, token, TaskCreationOptions.None, TaskScheduler.Default);

        /// <summary>
        /// Queues the specified work to run on a thread pool thread and returns a proxy for the returned task.
        /// </summary>
        /// <param name="function">A function delegate that returns a future result to be available through the Task(TResult).</param>
        /// <param name="token">A cancellation token that can be used to cancel the work.</param>
        /// <returns>A Task (TResult) that represents a proxy for the Task(TResult) returned by function.</returns>
        public static Task<T> Run<T>(Func<Task<T>> function, CancellationToken token)
            => Task.Factory.StartNew(function, token, TaskCreationOptions.None, TaskScheduler.Default).Unwrap();

        /// <summary>
        /// Creates a task that will complete after a specified time delay.
        /// </summary>
        /// <param name="milliseconds">The time delay in milliseconds.</param>
        /// <returns>A task that represents the time delay.</returns>
        public static Task Delay(int milliseconds)
            => Delay(milliseconds, CancellationToken.None);

        /// <summary>
        /// Creates a task that will complete after a specified time delay.
        /// </summary>
        /// <param name="delay">The time span to wait before completing the returned task, or -1 to wait indefinitely.</param>
        /// <returns>A task that represents the time delay.</returns>
        public static Task Delay(TimeSpan delay)
            => Delay(delay, CancellationToken.None);

        /// <summary>
        /// Creates a task that will complete after a specified time delay.
        /// </summary>
        /// <param name="delay">The time span to wait before completing the returned task, or -1 to wait indefinitely.</param>
        /// <param name="token">A cancellation token that can be used to cancel the wait operation.</param>
        /// <returns>A task that represents the time delay.</returns>
        public static Task Delay(TimeSpan delay, CancellationToken token)
            => Delay(delay < TimeSpan.Zero ? Timeout.Infinite : (int)Math.Min(int.MaxValue, delay.TotalMilliseconds), token);

        /// <summary>
        /// Creates a task that will complete after a specified time delay.
        /// </summary>
        /// <param name="milliseconds">The time span to wait before completing the returned task, or -1 to wait indefinitely.</param>
        /// <param name="token">A cancellation token that can be used to cancel the wait operation.</param>
        /// <returns>A task that represents the time delay.</returns>
        public static Task Delay(int milliseconds, CancellationToken token)
        {
            // One completion source backs every outcome: canceled, completed at once, timer fired,
            // or token fired. Only the first Try* call wins.
            var source = new TaskCompletionSource<object>();
            // A token that is already canceled takes priority over a zero delay, so Delay(0,
            // canceledToken) is canceled, not completed.
            if (token.IsCancellationRequested)
            {
                // If already cancelled, return a canceled task
                source.SetCanceled();
                return source.Task;
            }
            // Zero returns a finished task without creating a timer or touching PendingTimers.
            if (milliseconds == 0)
            {
                // If no delay, return immediatly
                source.SetResult(null);
                return source.Task;
            }
            // A negative delay with a token that can never be canceled has no way to finish. No
            // timer or registration is created, so nothing is left pinned in PendingTimers.
            if (milliseconds < 0 && !token.CanBeCanceled)
            {
                // The task is never finish so it's useless to continue by now
                return source.Task;
            }
            // Initialize res and timer for cleanup
            Timer timer = null;
            // Both locals are assigned before either callback can run: the timer starts disarmed
            // and the registration is made before Change. Cleanup therefore sees the real values.
            CancellationTokenRegistration registration = default(CancellationTokenRegistration);

            // Create the timer
            timer = new Timer(_ =>
            {
                // Only the callback that wins the race on the source runs Cleanup. The timer and
                // the token cannot both dispose the same resources twice.
                if (source.TrySetResult(null))
                    Cleanup();
            }, null, Timeout.Infinite, Timeout.Infinite);

            // Register the timer so the system can track it
            lock (PendingTimers)
            {
                // The set holds a strong reference to the timer. Without it the timer could be
                // collected before it fires, and the returned task would never complete.
                PendingTimers.Add(timer);
            }

            // Register the cancellation support
            if (token.CanBeCanceled)
                registration = token.Register(() =>
                {
                    // If the token is already canceled, Register runs this callback at once on
                    // this thread. The task becomes canceled and the timer is removed before it is
                    // armed.
                    if (source.TrySetCanceled())
                        Cleanup();
                });

            // Lastly, change the timer to start at the right interval. A token canceled by then
            // (on this thread or another) has disposed the timer, and the task is already
            // canceled.
            if (milliseconds >= 0)
                try { timer.Change(milliseconds, Timeout.Infinite); } catch (ObjectDisposedException) { }
            // For a negative delay the timer stays disarmed, so only the token can complete the
            // task. The entry stays in PendingTimers until that happens.
            return source.Task;

            // Local function over the captured timer and registration. It is called at most once
            // per Delay call because of the TrySet* guards.
            void Cleanup()
            {
                // Cleanup the timer
                lock (PendingTimers)
                {
                    // Removal takes the same lock as Add, because timer and token callbacks may
                    // run on different threads.
                    PendingTimers.Remove(timer);
                }
                timer.Dispose();
                // Disposing a default registration (no token registered) does nothing, so this is
                // valid for tokens that cannot be canceled.
                registration.Dispose();
            }
        }

        // Keeps pending timers referenced until they fire or are canceled.
        private static readonly HashSet<Timer> PendingTimers = new HashSet<Timer>();

        /// <summary>
        /// Creates a task that will complete when any of the supplied tasks have completed.
        /// </summary>
        /// <param name="tasks">The tasks to wait on for completion.</param>
        /// <returns>A task that represents the completion of any of the supplied tasks.</returns>
        public static Task<Task> WhenAny(params Task[] tasks)
        {
            // The result is the first task to finish, whatever its state. A faulted or canceled
            // input still completes the returned task successfully with that input as its value.
            var source = new TaskCompletionSource<Task>();
            // With an empty array no continuation is attached and the returned task never
            // completes.
            foreach (var task in tasks)
                task.ContinueWith(t => source.TrySetResult(t), TaskContinuationOptions.ExecuteSynchronously);
            return source.Task;
        }

        /// <summary>
        /// Creates a task that will complete when any of the supplied tasks have completed.
        /// </summary>
        /// <param name="tasks">The tasks to wait on for completion.</param>
        /// <returns>A task that represents the completion of any of the supplied tasks.</returns>
        public static Task<Task<T>> WhenAny<T>(params Task<T>[] tasks)
        {
            // Same rules as the non-generic overload: the first finished input wins regardless of
            // its state, and an empty array never completes.
            var source = new TaskCompletionSource<Task<T>>();
            foreach (var task in tasks)
                task.ContinueWith(t => source.TrySetResult(t), TaskContinuationOptions.ExecuteSynchronously);
            return source.Task;
        }

        /// <summary>
        /// Creates a task that will complete when any of the supplied tasks have completed.
        /// </summary>
        /// <param name="tasks">The tasks to wait on for completion.</param>
        /// <returns>A task that represents the completion of any of the supplied tasks.</returns>
        public static Task<Task> WhenAny(IEnumerable<Task> tasks)
            => TaskEx.WhenAny(tasks.ToArray());

        /// <summary>
        /// Creates a task that will complete when all of the supplied tasks have completed.
        /// </summary>
        /// <param name="tasks">The tasks to wait on for completion.</param>
        /// <returns>A task that represents the completion of all of the supplied tasks.</returns>
        public static Task WhenAll(params Task[] tasks)
        {
            // ContinueWhenAll rejects an empty array, so empty input returns the shared completed
            // task instead.
            if (tasks.Length == 0)
                return CompletedTask;
            var source = new TaskCompletionSource<object>();
            // The outcome is decided only after every input has finished, so no input is abandoned
            // early.
            Task.Factory.ContinueWhenAll(tasks, done =>
            {
                // All inner exceptions of all faulted inputs are flattened into one list. For
                // example, two faulted tasks with one exception each produce one
                // AggregateException holding two exceptions.
                var exceptions = done.Where(t => t.IsFaulted).SelectMany(t => t.Exception.InnerExceptions).ToList();
                // Faults take priority over cancellation. A mix of faulted and canceled inputs
                // ends faulted, and cancellation is reported only when no input faulted.
                if (exceptions.Count > 0)
                    source.TrySetException(exceptions);
                else if (done.Any(t => t.IsCanceled))
                    source.TrySetCanceled();
                else
                    source.TrySetResult(null);
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            // The same ordering (fault, then cancel, then success) decides what an await of this
            // task throws.
            return source.Task;
        }

        /// <summary>
        /// Creates a task that will complete when all of the supplied tasks have completed.
        /// </summary>
        /// <param name="tasks">The tasks to wait on for completion.</param>
        /// <returns>A task that represents the completion of all of the supplied tasks.</returns>
        public static Task WhenAll(IEnumerable<Task> tasks)
            => TaskEx.WhenAll(tasks.ToArray());

        /// <summary>
        /// Creates a task that will complete when all of the supplied tasks have completed.
        /// </summary>
        /// <param name="tasks">The tasks to wait on for completion.</param>
        /// <returns>A task that represents the completion of all of the supplied tasks.</returns>
        public static Task<T[]> WhenAll<T>(params Task<T>[] tasks)
            => TaskEx.WhenAll((Task[])tasks).ContinueWith(t =>
            {
                // Public API shall match `Task.WhenAll(Task[])`
                // or multiple inner exceptions are suppressed.
                TaskResultsPublic.ThrowIfFailed(t);

                // We know all tasks succeeded, extract the resulting array
                return tasks.Select(x => x.Result).ToArray();
            }, TaskContinuationOptions.ExecuteSynchronously);

        /// <summary>
        /// Creates an awaitable task that asynchronously yields back to the current context when awaited.
        /// </summary>
        /// <returns>
        /// A context that, when awaited, will asynchronously transition back into the current context at the
        /// time of the await. If the current SynchronizationContext is non-null, that is treated as the current context.
        /// Otherwise, TaskScheduler.Current is treated as the current context.
        /// </returns>
        public static YieldAwaitable Yield()
            => default(YieldAwaitable);

        /// <summary>
        /// Creates a task that times out after a certain TimeSpan, or completes if previous task completes or is canceled.
        /// </summary>
        /// <param name="task">The task to wait upon</param>
        /// <param name="timeout">Duration to wait before timing out. Using <see cref="TimeSpan.MaxValue"/> will enable the
        /// task to never timeout.</param>
        /// <param name="token">Cancellation token representing cancelling the task.</param>
        /// <returns>Task which completes after the given task or timeout</returns>
        public static async Task WaitAsync(this Task task, TimeSpan timeout, CancellationToken token = default)
        {
            // If the token fires, Delay is canceled and WhenAny still returns the Delay task, so
            // both timeout and cancellation take this branch. An infinite timeout becomes -1 in
            // Delay, so only the token can win against the task.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
            if (await WhenAny(task, Delay(timeout, stop.Token)) != task)
            {
                // Checked before the timeout so that cancellation surfaces as
                // OperationCanceledException rather than TimeoutException.
                token.ThrowIfCancellationRequested();
                throw new TimeoutException();
            }
            // The task won the race: stopping the Delay takes its timer out of PendingTimers.
            stop.Cancel();
            // The task is awaited only once it has finished, so this rethrows its fault or
            // cancellation instead of completing silently.
            await task;
        }

        /// <summary>
        /// Creates a task that completes after the given task, or that is canceled at the given token.
        /// </summary>
        /// <param name="task">The task to wait upon</param>
        /// <param name="token">Cancellation token representing cancelling the task.</param>
        /// <returns>Task which completes after the given task or cancellation</returns>
        public static Task WaitAsync(this Task task, CancellationToken token)
            => task.WaitAsync(TimeSpan.FromMilliseconds(Timeout.Infinite), token);

        /// <summary>
        /// Creates a task that completes after the given task, or that is canceled at the given token.
        /// </summary>
        /// <typeparam name="T">Result type of the task.</typeparam>
        /// <param name="task">The task to wait upon</param>
        /// <param name="token">Cancellation token representing cancelling the task.</param>
        /// <returns>Task which completes after the given task or cancellation</returns>
        public static Task<T> WaitAsync<T>(this Task<T> task, CancellationToken token)
            => task.WaitAsync(TimeSpan.FromMilliseconds(Timeout.Infinite), token);

        /// <summary>
        /// Creates a task that times out after a certain TimeSpan, or completes if previous task completes or is canceled.
        /// </summary>
        /// <typeparam name="T">Result type of the task.</typeparam>
        /// <param name="task">The task to wait upon</param>
        /// <param name="timeout">Duration to wait before timing out. Using <see cref="TimeSpan.MaxValue"/> will enable the
        /// task to never timeout.</param>
        /// <param name="token">Cancellation token representing cancelling the task.</param>
        /// <returns>Task which completes after the given task or timeout</returns>
        public static async Task<T> WaitAsync<T>(this Task<T> task, TimeSpan timeout, CancellationToken token = default)
        {
            // Same race as the non-generic WaitAsync. Losing to Delay means timeout or
            // cancellation, and the result is read only once the task has won.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
            if (await TaskEx.WhenAny(task, Delay(timeout, stop.Token)) != task)
            {
                // Cancellation is reported ahead of timeout when both could apply.
                token.ThrowIfCancellationRequested();
                throw new TimeoutException();
            }
            stop.Cancel();
            // Awaiting rethrows a fault of the finished task, or gives its result.
            return await task;
        }
    }

    /// <summary>
    /// Used by WhenAll&lt;T&gt; to reproduce the single-versus-many exception shape of a direct
    /// await.
    /// </summary>
    internal static class TaskResultsPublic
    {
        public static void ThrowIfFailed(Task task)
        {
            // Canceled is checked first. A canceled task has no Exception, and reading
            // Exception!.InnerExceptions would throw NullReferenceException.
            if (task.IsCanceled)
            {
                throw new TaskCanceledException(task);
            }
            if (task.IsFaulted)
            {
                // One inner exception is thrown bare. Two or more keep the AggregateException, so
                // no exception is dropped. Throwing the bare one resets its stack trace.
                throw task.Exception!.InnerExceptions.Count == 1
                    ? task.Exception.InnerExceptions[0] : task.Exception;
            }
        }
    }

    [AsyncMethodBuilder(typeof(AsyncValueTaskMethodBuilder))]
    public readonly struct ValueTask
    {
        /// <summary>
        /// Null when the value was created by default(ValueTask), which stands for an already
        /// completed operation.
        /// </summary>
        private readonly Task? _task;
        public ValueTask(Task task) => _task = task;

        /// <summary>
        /// A default instance maps to the shared completed task, so awaiting it never dereferences
        /// null.
        /// </summary>
        public Task AsTask() => _task ?? TaskEx.CompletedTask;
        public TaskAwaiter GetAwaiter() => AsTask().GetAwaiter();
        public ConfiguredTaskAwaitable ConfigureAwait(bool continueOnCapturedContext)
            => AsTask().ConfigureAwait(continueOnCapturedContext);

        public static ValueTask CompletedTask => default(ValueTask);

        /// <summary>
        /// Lets a method returning ValueTask return a Task directly.
        /// </summary>
        public static implicit operator ValueTask(Task task) => new ValueTask(task);
    }

    public static class TaskShims
    {
        /// <summary>
        /// Identity overloads. Code can call AsTask() on either a Task or a ValueTask without
        /// branching on the type.
        /// </summary>
        public static Task AsTask(this Task task) => task;
        public static Task<T> AsTask<T>(this Task<T> task) => task;
    }
}

#pragma warning restore 1591
