// Stand-in for UniTask (Cysharp.Threading.Tasks): awaitable task structs over a small promise; continuations resume on the player's main thread.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Cysharp.Threading.Tasks
{
    public enum UniTaskStatus { Pending = 0, Succeeded = 1, Faulted = 2, Canceled = 3 }

    // The completion state shared by every copy of a UniTask; several awaiters may wait on it.
    internal class Promise
    {
        readonly object _gate = new object();
        List<Action> _continuations;
        internal volatile UniTaskStatus status;
        internal ExceptionDispatchInfo error;
        internal Action moveNext; // the boxed async state machine of the method that completes this promise

        internal bool IsCompleted => status != UniTaskStatus.Pending;

        internal bool TrySetException(Exception e)
        {
            if (e is OperationCanceledException) return Complete(UniTaskStatus.Canceled, e);
            return Complete(UniTaskStatus.Faulted, e);
        }

        internal bool TrySetCanceled(CancellationToken token = default) =>
            Complete(UniTaskStatus.Canceled, new OperationCanceledException(token));

        protected bool Complete(UniTaskStatus s, Exception e)
        {
            List<Action> run;
            lock (_gate)
            {
                if (status != UniTaskStatus.Pending) return false;
                if (e != null) error = ExceptionDispatchInfo.Capture(e);
                status = s;
                run = _continuations;
                _continuations = null;
            }
            if (run != null) foreach (var c in run) Dispatch(c);
            return true;
        }

        internal void OnCompleted(Action continuation)
        {
            lock (_gate)
            {
                if (status == UniTaskStatus.Pending)
                {
                    (_continuations ??= new List<Action>()).Add(continuation);
                    return;
                }
            }
            Dispatch(continuation);
        }

        internal void ThrowIfNotSucceeded()
        {
            switch (status)
            {
                case UniTaskStatus.Succeeded: return;
                case UniTaskStatus.Pending: throw new InvalidOperationException("The task has not completed yet.");
                default: error.Throw(); return;
            }
        }

        // Continuations run on the player's main thread: inline when already there, else posted between frames.
        internal static void Dispatch(Action a)
        {
            // UniTask itself does not switch threads: a continuation runs on whatever thread
            // completes the source. Work finished on a pool thread resumes there, not on the main
            // thread as in this stub.
            if (UnityEngine.StandInPlayer.IsMainThread) a();
            else UnityEngine.StandInPlayer.Post(a);
        }
    }

    internal class VoidPromise : Promise
    {
        internal bool TrySetResult() => Complete(UniTaskStatus.Succeeded, null);
    }

    internal class Promise<T> : Promise
    {
        internal T result;
        internal bool TrySetResult(T value)
        {
            if (IsCompleted) return false;
            result = value;
            return Complete(UniTaskStatus.Succeeded, null);
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly partial struct UniTask
    {
        internal readonly Promise promise;
        internal UniTask(Promise p) { promise = p; }

        public UniTaskStatus Status => promise == null ? UniTaskStatus.Succeeded : promise.status;
        public Awaiter GetAwaiter() => new Awaiter(this);
        // Promises here may be awaited any number of times.
        public UniTask Preserve() => this;

        internal void OnCompleted(Action a) { if (promise == null) a(); else promise.OnCompleted(a); }

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly UniTask _task;
            public Awaiter(UniTask task) { _task = task; }
            public bool IsCompleted => _task.promise == null || _task.promise.IsCompleted;
            public void GetResult() => _task.promise?.ThrowIfNotSucceeded();
            public void OnCompleted(Action continuation) => _task.OnCompleted(continuation);
            public void UnsafeOnCompleted(Action continuation) => _task.OnCompleted(continuation);
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        internal readonly Promise<T> promise;
        readonly T _result;
        public UniTask(T result) { promise = null; _result = result; }
        internal UniTask(Promise<T> p) { promise = p; _result = default; }

        public UniTaskStatus Status => promise == null ? UniTaskStatus.Succeeded : promise.status;
        public Awaiter GetAwaiter() => new Awaiter(this);
        /// <summary>
        /// UniTask may throw when a task is awaited twice without Preserve. Here every copy shares
        /// one promise and any number of awaits succeed, so this just returns the same task.
        /// </summary>
        public UniTask<T> Preserve() => this;
        public UniTask AsUniTask() => new UniTask(promise);
        public static implicit operator UniTask(UniTask<T> task) => task.AsUniTask();

        internal void OnCompleted(Action a) { if (promise == null) a(); else promise.OnCompleted(a); }
        internal T Result { get { if (promise == null) return _result; promise.ThrowIfNotSucceeded(); return promise.result; } }

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly UniTask<T> _task;
            public Awaiter(UniTask<T> task) { _task = task; }
            public bool IsCompleted => _task.promise == null || _task.promise.IsCompleted;
            public T GetResult() => _task.Result;
            public void OnCompleted(Action continuation) => _task.OnCompleted(continuation);
            public void UnsafeOnCompleted(Action continuation) => _task.OnCompleted(continuation);
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget() { }
    }

    public class UniTaskCompletionSource
    {
        readonly VoidPromise _promise = new VoidPromise();
        public UniTask Task => new UniTask(_promise);
        public bool TrySetResult() => _promise.TrySetResult();
        public bool TrySetException(Exception exception) => _promise.TrySetException(exception);
        public bool TrySetCanceled(CancellationToken cancellationToken = default) => _promise.TrySetCanceled(cancellationToken);
    }

    public class UniTaskCompletionSource<T>
    {
        readonly Promise<T> _promise = new Promise<T>();
        public UniTask<T> Task => new UniTask<T>(_promise);
        public bool TrySetResult(T result) => _promise.TrySetResult(result);
        public bool TrySetException(Exception exception) => _promise.TrySetException(exception);
        public bool TrySetCanceled(CancellationToken cancellationToken = default) => _promise.TrySetCanceled(cancellationToken);
    }
}
