#pragma warning disable 1591
using System.Threading;
using System.Threading.Tasks;

namespace System.Runtime.Versioning
{
    // Note this is used to indicate that a public API surface area requires preview opt in by the consumer.
    [AttributeUsage(AttributeTargets.Assembly |
                    AttributeTargets.Module |
                    AttributeTargets.Class |
                    AttributeTargets.Struct |
                    AttributeTargets.Enum |
                    AttributeTargets.Constructor |
                    AttributeTargets.Method |
                    AttributeTargets.Property |
                    AttributeTargets.Field |
                    AttributeTargets.Event |
                    AttributeTargets.Interface |
                    AttributeTargets.Delegate,
                    Inherited = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class RequiresPreviewFeaturesAttribute : Attribute
    {
        /// <summary>
        /// Attribute arguments come only from constant expressions at the use site. No validation
        /// is needed.
        /// </summary>
        public RequiresPreviewFeaturesAttribute() { }

        /// <summary>
        /// Message may be null, and the property then reports null.
        /// </summary>
        public RequiresPreviewFeaturesAttribute(string? message) { Message = message; }

        public string? Message { get; }

        /// <summary>
        /// Optional and settable only as a named argument in the attribute usage.
        /// </summary>
        public string? Url { get; set; }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Holds the generated state machine type for an async method. The compiler finds it by full
    /// name, so the namespace must stay System.Runtime.CompilerServices.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    public sealed class AsyncStateMachineAttribute : Attribute
    {
        /// <summary>
        /// The type is stored as given. Null is not rejected here.
        /// </summary>
        public AsyncStateMachineAttribute(Type stateMachineType)
        {
            StateMachineType = stateMachineType;
        }

        public Type StateMachineType { get; }
    }

    /// <summary>
    /// Names the builder type used for async methods that return the decorated type. As with the
    /// attribute above, it is found by its full name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate, Inherited = false)]
    public sealed class AsyncMethodBuilderAttribute : Attribute
    {
        /// <summary>
        /// The builder type must expose the Create, Start, Await* and Set* members the compiler
        /// calls, as the builders below do.
        /// </summary>
        public AsyncMethodBuilderAttribute(Type builderType)
        {
            BuilderType = builderType;
        }

        public Type BuilderType { get; }
    }

    /// <summary>
    /// The state machine the compiler generates for each async method; the builders resume it
    /// through MoveNext.
    /// </summary>
    public interface IAsyncStateMachine
    {
        void MoveNext();
        void SetStateMachine(IAsyncStateMachine stateMachine);
    }

    /// <summary>
    /// An awaiter: OnCompleted schedules the continuation for when the awaited operation ends.
    /// </summary>
    public interface INotifyCompletion
    {
        void OnCompleted(Action continuation);
    }

    public interface ICriticalNotifyCompletion : INotifyCompletion
    {
        void UnsafeOnCompleted(Action continuation);
    }

    /// <summary>
    /// Names the elements of a tuple in a signature; the compiler reads it by full name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property | AttributeTargets.Field |
        AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class TupleElementNamesAttribute : Attribute
    {
        public TupleElementNamesAttribute(string?[] transformNames)
        {
            TransformNames = transformNames;
        }

        public Collections.Generic.IList<string?> TransformNames { get; }
    }

    /// <summary>
    /// Marks init accessors, which records and init-only properties use.
    /// </summary>
    public static class IsExternalInit { }

    /// <summary>
    /// Boxes a struct state machine once, so every await in the method resumes the same copy with
    /// the same locals.
    /// </summary>
    internal static class StateMachineBox
    {
        /// <summary>
        /// The box field lives in the builder, which itself sits inside the state machine. After
        /// boxing, the copy in the box is the one that keeps running.
        /// </summary>
        public static IAsyncStateMachine Get<TStateMachine>(ref IAsyncStateMachine? box, ref TStateMachine stateMachine)
            where TStateMachine : IAsyncStateMachine
        {
            // Any await after the first reuses the existing box instead of boxing again. Boxing
            // again would split the state.
            if (box != null)
                return box;
            // Casting a struct to the interface copies it into a new heap object. Any later change
            // made to the original stack copy would be lost, which is why only the box is resumed.
            var unboxed = (IAsyncStateMachine)stateMachine!;
            box = unboxed;
            // Hands the box back to the machine so its builder copy can record it through
            // SetStateMachine. Without this, later awaits from inside the box would see a null box
            // and box again.
            unboxed.SetStateMachine(unboxed);
            return unboxed;
        }
    }

    public struct AsyncVoidMethodBuilder
    {
        private Threading.SynchronizationContext? context;
        private IAsyncStateMachine? box;

        /// <summary>
        /// The context is captured here and tracked with OperationStarted, so the context can count
        /// the operation as running until SetResult or SetException.
        /// </summary>
        public static AsyncVoidMethodBuilder Create()
        {
            // We take the current synchronization context when calling Create.  This will correspond to the caller,
            // as the compiler-generated code will have called Create up front from the synchronous method, before
            // invoking any user logic that might change the synchronization context.  If/when AwaitOnCompleted is
            // used, we'll have a single box allocated to propagate to all transitions, and thus just one callback
            // delegate used to track all awaits.
            var context = Threading.SynchronizationContext.Current;
            // Balanced by OperationCompleted in SetResult or in SetException. Without a context,
            // nothing is counted.
            context?.OperationStarted();
            return new AsyncVoidMethodBuilder() { context = context };
        }

        /// <summary>
        /// Runs the first segment synchronously on the caller's thread up to the first await that
        /// is not yet complete.
        /// </summary>
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            stateMachine.MoveNext();
        }

        /// <summary>
        /// Only the first box is kept. Later calls cannot replace the copy that awaits are
        /// resuming.
        /// </summary>
        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
            if (box == null)
            {
                box = stateMachine;
            }
        }

        /// <summary>
        /// Any exception from registering the continuation is routed to SetException rather than
        /// thrown into generated code.
        /// </summary>
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion
            where TStateMachine : IAsyncStateMachine
        {
            try
            {
                // The continuation is MoveNext on the shared box, so every resume runs the same
                // state machine instance.
                awaiter.OnCompleted(StateMachineBox.Get(ref box, ref stateMachine).MoveNext);
            }
            catch (Exception e)
            {
                SetException(e);
            }
        }

        /// <summary>
        /// Same behavior as AwaitOnCompleted; only the interface method used to register differs.
        /// </summary>
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion
            where TStateMachine : IAsyncStateMachine
        {
            try
            {
                awaiter.UnsafeOnCompleted(StateMachineBox.Get(ref box, ref stateMachine).MoveNext);
            }
            catch (Exception e)
            {
                SetException(e);
            }
        }

        /// <summary>
        /// Ends the operation on the captured context. Nothing else happens, because an async void
        /// method has no task to complete.
        /// </summary>
        public void SetResult()
        {
            context?.OperationCompleted();
        }

        public void SetException(Exception exception)
        {
            // Unlike with Task methods, if the synchronization context is null,
            // we don't want to fail fast, as we don't know whether our caller is an "async void"
            // method, whereas Task is only used in methods returning Task (or in custom builders,
            // and then whatever they do is their responsibility).  So, if the context is null,
            // we ignore it and rethrow on the ThreadPool, to not ever inadvertently cause fail fast behavior.
            if (context != null)
            {
                // On platforms with SynchronizationContext support, we use the context's Post
                // method to re-throw the exception on the captured synchronization context.
                context.Post(s =>
                {
                    // The state object is always the exception passed to SetException, so this
                    // cast cannot fail.
                    var e = (Exception)s!;
                    // Wrapping keeps the original exception as InnerException, so its details
                    // still reach the handler that observes the failure.
                    throw new InvalidOperationException(e.Message, e); // stack trace will be lost
                }, exception);
                // Called on the posting thread, not inside the posted callback, so the count is
                // released even though the callback throws.
                context.OperationCompleted();
            }
            else
            {
                // If no synchronization context was found on the current thread, we regress
                // to throwing the exception on the ThreadPool.
                ThreadPool.QueueUserWorkItem(s =>
                {
                    var e = (Exception)s!;
                    // An unhandled exception on a pool thread ends the process under default
                    // runtime policy. A failed async void method without a context is therefore
                    // fatal.
                    throw new InvalidOperationException(e.Message, e);
                }, exception);
            }
        }
    }

    /// <summary>
    /// Backs async methods that return Task. The completion source is created lazily so that the
    /// builder can stay a default-initialized struct.
    /// </summary>
    public struct AsyncTaskMethodBuilder
    {
        private TaskCompletionSource<object?>? source;
        private IAsyncStateMachine? box;

        /// <summary>
        /// Returns a default struct. Allocation is deferred until Task, an await, or a result needs
        /// the source.
        /// </summary>
        public static AsyncTaskMethodBuilder Create() => default(AsyncTaskMethodBuilder);

        /// <summary>
        /// Lazy initialization writes into this struct copy. The write is kept only when called on
        /// the builder field itself, which the compiler does through refs.
        /// </summary>
        private TaskCompletionSource<object?> Source => source ?? (source = new TaskCompletionSource<object?>());

        /// <summary>
        /// Reading Task first creates the source, so the caller and the state machine share the
        /// same instance.
        /// </summary>
        public Task Task => Source.Task;

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            stateMachine.MoveNext();
        }

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
            if (box == null)
            {
                box = stateMachine;
            }
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion
            where TStateMachine : IAsyncStateMachine
        {
            // The source must exist before boxing. Otherwise the boxed copy and the original would
            // each create a different source, and the task the caller holds would never complete.
            _ = Source; // force initialization
            try
            {
                // Exceptions from hooking the continuation fault the method's task instead of
                // escaping.
                awaiter.OnCompleted(StateMachineBox.Get(ref box, ref stateMachine).MoveNext);
            }
            catch (Exception e)
            {
                SetException(e);
            }
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion
            where TStateMachine : IAsyncStateMachine
        {
            // Same reason as in AwaitOnCompleted: create the source before the state machine is
            // boxed.
            _ = Source; // force initialization
            try
            {
                awaiter.UnsafeOnCompleted(StateMachineBox.Get(ref box, ref stateMachine).MoveNext);
            }
            catch (Exception e)
            {
                SetException(e);
            }
        }

        public void SetResult()
        {
            // Try* ignores a second completion, so a result after an earlier failure does not
            // throw.
            Source.TrySetResult(null);
        }

        public void SetException(Exception exception)
        {
            // Cancellation exceptions turn the task Canceled, and any other exception faults it.
            TaskResults.Fail(Source, exception);
        }
    }

    /// <summary>
    /// Generic form of the Task builder, with the same lazy source and box rules.
    /// </summary>
    public struct AsyncTaskMethodBuilder<TResult>
    {
        private TaskCompletionSource<TResult>? source;
        private IAsyncStateMachine? box;

        public static AsyncTaskMethodBuilder<TResult> Create() => default(AsyncTaskMethodBuilder<TResult>);

        /// <summary>
        /// Same lazy source as the non-generic builder. It must be touched before boxing for the
        /// same reason.
        /// </summary>
        private TaskCompletionSource<TResult> Source => source ?? (source = new TaskCompletionSource<TResult>());

        public Task<TResult> Task => Source.Task;

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            stateMachine.MoveNext();
        }

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
            if (box == null)
            {
                box = stateMachine;
            }
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion
            where TStateMachine : IAsyncStateMachine
        {
            // Creating the source here keeps the caller's Task and the boxed machine on one shared
            // source.
            _ = Source; // force initialization
            try
            {
                awaiter.OnCompleted(StateMachineBox.Get(ref box, ref stateMachine).MoveNext);
            }
            catch (Exception e)
            {
                SetException(e);
            }
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion
            where TStateMachine : IAsyncStateMachine
        {
            // Same pre-boxing initialization as AwaitOnCompleted.
            _ = Source; // force initialization
            try
            {
                awaiter.UnsafeOnCompleted(StateMachineBox.Get(ref box, ref stateMachine).MoveNext);
            }
            catch (Exception e)
            {
                SetException(e);
            }
        }

        public void SetResult(TResult result)
        {
            // Completes the caller's task with the method's return value. A repeated call is
            // ignored.
            Source.TrySetResult(result);
        }

        public void SetException(Exception exception)
        {
            TaskResults.Fail(Source, exception);
        }
    }

    /// <summary>
    /// Backs async methods that return ValueTask by handing on to the Task builder, so the
    /// ValueTask completes, faults or cancels as the method does.
    /// </summary>
    public struct AsyncValueTaskMethodBuilder
    {
        private AsyncTaskMethodBuilder builder;

        public static AsyncValueTaskMethodBuilder Create() => default(AsyncValueTaskMethodBuilder);

        public ValueTask Task => new ValueTask(builder.Task);

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
            => builder.Start(ref stateMachine);

        public void SetStateMachine(IAsyncStateMachine stateMachine) => builder.SetStateMachine(stateMachine);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion
            where TStateMachine : IAsyncStateMachine
            => builder.AwaitOnCompleted(ref awaiter, ref stateMachine);

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion
            where TStateMachine : IAsyncStateMachine
            => builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);

        public void SetResult() => builder.SetResult();

        public void SetException(Exception exception) => builder.SetException(exception);
    }

    internal static class TaskResults
    {
        public static void Fail<T>(TaskCompletionSource<T> source, Exception exception)
        {
            // Any OperationCanceledException, including TaskCanceledException, gives a Canceled
            // task. The exception object itself is then discarded.
            if (exception is OperationCanceledException)
            {
                source.TrySetCanceled();
            }
            else
            {
                source.TrySetException(exception);
            }
        }

        /// <summary>
        /// Makes await throw one exception rather than an AggregateException when a task failed for
        /// a single reason.
        /// </summary>
        public static void ThrowIfFailed(Task task)
        {
            // Checked first, because a canceled task has a null Exception.
            if (task.IsCanceled)
            {
                throw new TaskCanceledException(task);
            }
            if (task.IsFaulted)
            {
                var ae = task.Exception!.InnerExceptions;
                // With two or more inner exceptions the whole AggregateException is thrown, so
                // none is lost.
                throw ae.Count == 1 ? Rethrowable(ae[0]) : task.Exception;
            }
        }

        /// <summary>
        /// Returns the same object, and throwing it then resets its stack trace.
        /// </summary>
        private static Exception Rethrowable(Exception e)
        {
            return e;
        }

        /// <summary>
        /// Schedules an await continuation, optionally back on the caller's synchronization
        /// context.
        /// </summary>
        public static void Continue(Task task, Action continuation, bool captureContext)
        {
            // The context is read at the moment of registration, which is the thread doing the
            // await.
            var context = captureContext ? SynchronizationContext.Current : null;
            // Normalize no-op contexts to null so they aren't pointlessly subject to use in a post
            if (context != null && context.GetType() == typeof(SynchronizationContext))
            {
                // The base SynchronizationContext posts to the thread pool. Running the
                // continuation directly behaves the same without the extra queue hop.
                context = null;
            }
            // ExecuteSynchronously with the default scheduler runs the check on the thread that
            // completed the task, or inline if the task was already complete.
            task.ContinueWith(_ =>
            {
                if (context != null)
                    context.Post(state => ((Action)state!).Invoke(), continuation);
                else
                    continuation();
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Awaiter returned by GetAwaiter. It routes continuations through TaskResults.Continue and
    /// surfaces failures through ThrowIfFailed.
    /// </summary>
    public readonly struct TaskAwaiter : ICriticalNotifyCompletion
    {
        private readonly Task task;
        public TaskAwaiter(Task task)
        {
            this.task = task;
        }

        /// <summary>
        /// When true, generated code calls GetResult directly and skips registering a continuation.
        /// </summary>
        public bool IsCompleted => task.IsCompleted;

        public void OnCompleted(Action continuation)
        {
            TaskResults.Continue(task, continuation, true);
        }

        public void UnsafeOnCompleted(Action continuation)
        {
            // Captures the context exactly like OnCompleted, so both registration paths resume in
            // the same place.
            TaskResults.Continue(task, continuation, true);
        }

        public void GetResult()
        {
            // GetResult can be called on a task that has not finished. Waiting on its handle blocks
            // the calling thread until it finishes without throwing, so the exception thrown is
            // always the unwrapped one.
            if (!task.IsCompleted) ((IAsyncResult)task).AsyncWaitHandle.WaitOne(); // ensure it's completed
            TaskResults.ThrowIfFailed(task);
        }
    }

    /// <summary>
    /// Generic awaiter with the same rules, and it also returns the task's result.
    /// </summary>
    public readonly struct TaskAwaiter<TResult> : ICriticalNotifyCompletion
    {
        private readonly Task<TResult> task;
        public TaskAwaiter(Task<TResult> task)
        {
            this.task = task;
        }

        public bool IsCompleted => task.IsCompleted;

        public void OnCompleted(Action continuation)
        {
            TaskResults.Continue(task, continuation, true);
        }

        public void UnsafeOnCompleted(Action continuation)
        {
            TaskResults.Continue(task, continuation, true);
        }

        public TResult GetResult()
        {
            // Blocks only when called before completion. The normal await path calls this after
            // the continuation has run.
            if (!task.IsCompleted) ((IAsyncResult)task).AsyncWaitHandle.WaitOne(); // ensure it's completed
            TaskResults.ThrowIfFailed(task);
            // Reached only for a task that ran to completion, so Result does not throw here.
            return task.Result;
        }
    }

    /// <summary>
    /// What TaskEx.Yield returns. Awaiting it always yields: the rest of the method is posted to
    /// the current synchronization context when it is not the default one, else queued to the
    /// thread pool.
    /// </summary>
    public readonly struct YieldAwaitable
    {
        public YieldAwaiter GetAwaiter() => default(YieldAwaiter);

        public readonly struct YieldAwaiter : ICriticalNotifyCompletion
        {
            public bool IsCompleted => false;

            public void OnCompleted(Action continuation) => UnsafeOnCompleted(continuation);

            public void UnsafeOnCompleted(Action continuation)
            {
                var context = SynchronizationContext.Current;
                if (context != null && context.GetType() != typeof(SynchronizationContext))
                    context.Post(state => ((Action)state!).Invoke(), continuation);
                else
                    ThreadPool.QueueUserWorkItem(state => ((Action)state!).Invoke(), continuation);
            }

            public void GetResult() { }
        }
    }

    /// <summary>
    /// Result of ConfigureAwait. With captureContext false, continuations run on the thread that
    /// completed the task.
    /// </summary>
    public readonly struct ConfiguredTaskAwaitable
    {
        private readonly Task task;
        private readonly bool captureContext;
        public ConfiguredTaskAwaitable(Task task, bool captureContext)
        {
            this.task = task;
            this.captureContext = captureContext;
        }

        /// <summary>
        /// Each await gets a new awaiter carrying the same task and flag.
        /// </summary>
        public Awaiter GetAwaiter()
        {
            return new Awaiter(task, captureContext);
        }

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly Task task;
            private readonly bool captureContext;
            public Awaiter(Task task, bool captureContext)
            {
                this.task = task;
                this.captureContext = captureContext;
            }

            public bool IsCompleted => task.IsCompleted;

            public void OnCompleted(Action continuation)
            {
                // The flag from ConfigureAwait decides whether the continuation is posted back to
                // the captured context.
                TaskResults.Continue(task, continuation, captureContext);
            }

            public void UnsafeOnCompleted(Action continuation)
            {
                TaskResults.Continue(task, continuation, captureContext);
            }

            public void GetResult()
            {
                // Same blocking fallback as TaskAwaiter.GetResult.
                if (!task.IsCompleted) ((IAsyncResult)task).AsyncWaitHandle.WaitOne(); // ensure it's completed
                TaskResults.ThrowIfFailed(task);
            }
        }
    }

    /// <summary>
    /// Generic form of ConfiguredTaskAwaitable, keeping the result type through the await.
    /// </summary>
    public readonly struct ConfiguredTaskAwaitable<TResult>
    {
        private readonly Task<TResult> task;
        private readonly bool captureContext;
        public ConfiguredTaskAwaitable(Task<TResult> task, bool captureContext)
        {
            this.task = task;
            this.captureContext = captureContext;
        }

        public Awaiter GetAwaiter()
        {
            return new Awaiter(task, captureContext);
        }

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly Task<TResult> task;
            private readonly bool captureContext;
            public Awaiter(Task<TResult> task, bool captureContext)
            {
                this.task = task;
                this.captureContext = captureContext;
            }

            public bool IsCompleted => task.IsCompleted;

            public void OnCompleted(Action continuation)
            {
                // Honors the ConfigureAwait flag on this registration path.
                TaskResults.Continue(task, continuation, captureContext);
            }

            public void UnsafeOnCompleted(Action continuation)
            {
                // Same flag on the unsafe path, so both paths resume in the same place.
                TaskResults.Continue(task, continuation, captureContext);
            }

            public TResult GetResult()
            {
                // Blocks only if called before completion.
                if (!task.IsCompleted) ((IAsyncResult)task).AsyncWaitHandle.WaitOne(); // ensure it's completed
                TaskResults.ThrowIfFailed(task);
                // Only reached after ThrowIfFailed, so the task ran to completion.
                return task.Result;
            }
        }
    }
}
#pragma warning restore 1591
