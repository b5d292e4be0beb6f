// Stand-in for UniTask (Cysharp.Threading.Tasks): the async method builders behind `async UniTask`, `async UniTask<T>` and `async UniTaskVoid`.
using System;
using System.Runtime.CompilerServices;

namespace Cysharp.Threading.Tasks
{
    internal static class BuilderHelper
    {
        // Boxes the state machine once (the builder's promise is set first, so the box shares it) and hands back its MoveNext.
        internal static Action MoveNextOf<TStateMachine>(Promise promise, ref TStateMachine stateMachine)
            where TStateMachine : IAsyncStateMachine
        {
            if (promise.moveNext == null)
            {
                IAsyncStateMachine box = stateMachine;
                promise.moveNext = box.MoveNext;
            }
            return promise.moveNext;
        }
    }

    public struct AsyncUniTaskMethodBuilder
    {
        VoidPromise _promise;
        Exception _syncError;

        public static AsyncUniTaskMethodBuilder Create() => default;

        public UniTask Task
        {
            get
            {
                if (_promise != null) return new UniTask(_promise);
                if (_syncError == null) return UniTask.CompletedTask;
                _promise = new VoidPromise();
                _promise.TrySetException(_syncError);
                return new UniTask(_promise);
            }
        }

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void SetResult() => _promise?.TrySetResult();
        public void SetException(Exception exception)
        {
            if (_promise == null) _syncError = exception;
            else _promise.TrySetException(exception);
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            _promise ??= new VoidPromise();
            awaiter.OnCompleted(BuilderHelper.MoveNextOf(_promise, ref stateMachine));
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            _promise ??= new VoidPromise();
            awaiter.UnsafeOnCompleted(BuilderHelper.MoveNextOf(_promise, ref stateMachine));
        }
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        Promise<T> _promise;
        Exception _syncError;
        T _syncResult;

        public static AsyncUniTaskMethodBuilder<T> Create() => default;

        public UniTask<T> Task
        {
            get
            {
                if (_promise != null) return new UniTask<T>(_promise);
                if (_syncError == null) return new UniTask<T>(_syncResult);
                _promise = new Promise<T>();
                _promise.TrySetException(_syncError);
                return new UniTask<T>(_promise);
            }
        }

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void SetResult(T result)
        {
            if (_promise == null) _syncResult = result;
            else _promise.TrySetResult(result);
        }
        public void SetException(Exception exception)
        {
            if (_promise == null) _syncError = exception;
            else _promise.TrySetException(exception);
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            _promise ??= new Promise<T>();
            awaiter.OnCompleted(BuilderHelper.MoveNextOf(_promise, ref stateMachine));
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            _promise ??= new Promise<T>();
            awaiter.UnsafeOnCompleted(BuilderHelper.MoveNextOf(_promise, ref stateMachine));
        }
    }

    // Fire and forget: an exception that escapes the method is logged, a cancellation is dropped.
    public struct AsyncUniTaskVoidMethodBuilder
    {
        Promise _runner;

        public static AsyncUniTaskVoidMethodBuilder Create() => default;
        public UniTaskVoid Task => default;

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void SetResult() { }
        public void SetException(Exception exception) => UniTaskScheduler.Report(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            _runner ??= new Promise();
            awaiter.OnCompleted(BuilderHelper.MoveNextOf(_runner, ref stateMachine));
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            _runner ??= new Promise();
            awaiter.UnsafeOnCompleted(BuilderHelper.MoveNextOf(_runner, ref stateMachine));
        }
    }

    internal static class UniTaskScheduler
    {
        // Unobserved errors go to the log; cancellations are not errors.
        internal static void Report(Exception e)
        {
            if (e is OperationCanceledException) return;
            // Every error except a cancellation always goes to the log in this stub. UniTask's
            // scheduler also offers an UnobservedTaskException event that can take these errors
            // instead.
            UnityEngine.Debug.LogException(e);
        }
    }
}
