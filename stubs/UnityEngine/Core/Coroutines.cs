// Stand-in for Unity's coroutine yields and Awaitable: resumed by the headless player loop on the main thread.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction { internal bool done; }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float _seconds) { seconds = _seconds; } }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : System.Collections.IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        readonly double until;
        /// <summary>
        /// The deadline is fixed at construction and never reset, unlike Unity, which sets it at
        /// the first keepWaiting check and resets it once it passes so the same object can be
        /// yielded again; when yielded from a coroutine, the player loop here ignores this deadline
        /// and times the wait from waitTime.
        /// </summary>
        public WaitForSecondsRealtime(float _time) { waitTime = _time; until = Time.realtimeSinceStartupAsDouble + _time; }
        public override bool keepWaiting => Time.realtimeSinceStartupAsDouble < until;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> _predicate) { predicate = _predicate; }
        public override bool keepWaiting => !predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> _predicate) { predicate = _predicate; }
        public override bool keepWaiting => predicate();
    }

    /// <summary>Unity's Awaitable: a task whose continuations come back on the main thread.</summary>
    [AsyncMethodBuilder(typeof(AwaitableMethodBuilder))]
    public class Awaitable
    {
        internal Task task;
        internal Awaitable(Task _task) { task = _task; }
        public TaskAwaiter GetAwaiter() => task.GetAwaiter();
        public bool IsCompleted => task.IsCompleted;
        /// <summary>
        /// The empty body cancels nothing, unlike Unity, where Cancel ends the awaitable and its
        /// awaiters get an OperationCanceledException.
        /// </summary>
        public void Cancel() { }

        public static Awaitable NextFrameAsync(CancellationToken _cancel = default) => FromFrames(1, _cancel);

        static Awaitable FromFrames(int _frames, CancellationToken _cancel)
        {
            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            int target = Time.frameCount + _frames;
            void Check() { if (_cancel.IsCancellationRequested) tcs.TrySetCanceled(); else if (Time.frameCount >= target) tcs.TrySetResult(); else Headless.onUpdate += Once(Check); }
            Headless.onUpdate += Once(Check);
            return new Awaitable(tcs.Task);
        }

        static Action Once(Action _a)
        {
            Action wrapper = null;
            wrapper = () => { Headless.onUpdate -= wrapper; _a(); };
            return wrapper;
        }

    }

    [AsyncMethodBuilder(typeof(AwaitableMethodBuilder<>))]
    public class Awaitable<T>
    {
        internal Task<T> task;
        internal Awaitable(Task<T> _task) { task = _task; }
        public TaskAwaiter<T> GetAwaiter() => task.GetAwaiter();
        public bool IsCompleted => task.IsCompleted;
    }

    /// <summary>Unity's AwaitableCompletionSource: an Awaitable finished by hand; Reset starts a fresh one.</summary>
    public class AwaitableCompletionSource
    {
        TaskCompletionSource source = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Awaitable Awaitable => new Awaitable(source.Task);
        public void SetResult() => source.SetResult();
        public bool TrySetResult() => source.TrySetResult();
        public void SetException(Exception _e) => source.SetException(_e);
        public void SetCanceled() => source.SetCanceled();
        public void Reset() => source = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public class AwaitableCompletionSource<T>
    {
        TaskCompletionSource<T> source = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Awaitable<T> Awaitable => new Awaitable<T>(source.Task);
        public void SetResult(T _value) => source.SetResult(_value);
        public bool TrySetResult(T _value) => source.TrySetResult(_value);
        public void SetException(Exception _e) => source.SetException(_e);
        public void SetCanceled() => source.SetCanceled();
        public void Reset() => source = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public struct AwaitableMethodBuilder
    {
        AsyncTaskMethodBuilder inner;
        public static AwaitableMethodBuilder Create() => new AwaitableMethodBuilder { inner = AsyncTaskMethodBuilder.Create() };
        public Awaitable Task => new Awaitable(inner.Task);
        public void Start<TStateMachine>(ref TStateMachine _sm) where TStateMachine : IAsyncStateMachine => inner.Start(ref _sm);
        public void SetStateMachine(IAsyncStateMachine _sm) => inner.SetStateMachine(_sm);
        public void SetResult() => inner.SetResult();
        public void SetException(Exception _e) => inner.SetException(_e);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter _a, ref TStateMachine _sm) where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitOnCompleted(ref _a, ref _sm);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter _a, ref TStateMachine _sm) where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitUnsafeOnCompleted(ref _a, ref _sm);
    }

    public struct AwaitableMethodBuilder<T>
    {
        AsyncTaskMethodBuilder<T> inner;
        public static AwaitableMethodBuilder<T> Create() => new AwaitableMethodBuilder<T> { inner = AsyncTaskMethodBuilder<T>.Create() };
        public Awaitable<T> Task => new Awaitable<T>(inner.Task);
        public void Start<TStateMachine>(ref TStateMachine _sm) where TStateMachine : IAsyncStateMachine => inner.Start(ref _sm);
        public void SetStateMachine(IAsyncStateMachine _sm) => inner.SetStateMachine(_sm);
        public void SetResult(T _result) => inner.SetResult(_result);
        public void SetException(Exception _e) => inner.SetException(_e);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter _a, ref TStateMachine _sm) where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitOnCompleted(ref _a, ref _sm);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter _a, ref TStateMachine _sm) where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitUnsafeOnCompleted(ref _a, ref _sm);
    }
}
