// Stand-in for UniTask (Cysharp.Threading.Tasks): Forget, cancellation helpers, timeouts and the bridges from Task, AsyncOperation and web requests.
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public static class UniTaskExtensions
    {
        public static void Forget(this UniTask task) =>
            task.OnCompleted(() => { if (task.Status != UniTaskStatus.Succeeded) UniTaskScheduler.Report(task.promise.error.SourceException); });

        public static void Forget<T>(this UniTask<T> task) => task.AsUniTask().Forget();

        public static UniTask AttachExternalCancellation(this UniTask task, CancellationToken cancellationToken)
        {
            if (!cancellationToken.CanBeCanceled || task.Status != UniTaskStatus.Pending) return task;
            if (cancellationToken.IsCancellationRequested) return UniTask.FromCanceled(cancellationToken);
            var p = new VoidPromise();
            var reg = cancellationToken.Register(() => p.TrySetCanceled(cancellationToken));
            task.OnCompleted(() =>
            {
                reg.Dispose();
                try { task.GetAwaiter().GetResult(); p.TrySetResult(); }
                catch (Exception e) { p.TrySetException(e); }
            });
            return new UniTask(p);
        }

        public static UniTask<T> AttachExternalCancellation<T>(this UniTask<T> task, CancellationToken cancellationToken)
        {
            if (!cancellationToken.CanBeCanceled || task.Status != UniTaskStatus.Pending) return task;
            if (cancellationToken.IsCancellationRequested) return UniTask.FromCanceled<T>(cancellationToken);
            var p = new Promise<T>();
            var reg = cancellationToken.Register(() => p.TrySetCanceled(cancellationToken));
            task.OnCompleted(() =>
            {
                reg.Dispose();
                try { p.TrySetResult(task.GetAwaiter().GetResult()); }
                catch (Exception e) { p.TrySetException(e); }
            });
            return new UniTask<T>(p);
        }

        // True when the task was canceled, instead of throwing.
        public static async UniTask<bool> SuppressCancellationThrow(this UniTask task)
        {
            try { await task; return false; }
            catch (OperationCanceledException) { return true; }
        }

        public static async UniTask<(bool IsCanceled, T Result)> SuppressCancellationThrow<T>(this UniTask<T> task)
        {
            try { return (false, await task); }
            catch (OperationCanceledException) { return (true, default); }
        }

        // True when the timeout elapsed first; the task itself keeps running.
        public static async UniTask<bool> TimeoutWithoutException(this UniTask task, TimeSpan timeout, DelayType delayType = DelayType.DeltaTime,
            PlayerLoopTiming timeoutCheckTiming = PlayerLoopTiming.Update, CancellationTokenSource taskCancellationTokenSource = null)
        {
            var timer = new CancellationTokenSource();
            int winner = await UniTask.WhenAny(task, UniTask.Delay(timeout, delayType, timeoutCheckTiming, timer.Token).SuppressCancellationThrow());
            if (winner == 0) { timer.Cancel(); return false; }
            taskCancellationTokenSource?.Cancel();
            return true;
        }

        public static async UniTask<(bool IsTimeout, T Result)> TimeoutWithoutException<T>(this UniTask<T> task, TimeSpan timeout, DelayType delayType = DelayType.DeltaTime,
            PlayerLoopTiming timeoutCheckTiming = PlayerLoopTiming.Update, CancellationTokenSource taskCancellationTokenSource = null)
        {
            bool timedOut = await TimeoutWithoutException(task.AsUniTask(), timeout, delayType, timeoutCheckTiming, taskCancellationTokenSource);
            return timedOut ? (true, default) : (false, task.GetAwaiter().GetResult());
        }

        public static UniTask AsUniTask(this Task task)
        {
            var p = new VoidPromise();
            // The continuation runs on whichever thread finishes the Task in this stub. UniTask's
            // AsUniTask by default resumes on the caller's synchronization context.
            task.ContinueWith(t =>
            {
                if (t.IsCanceled) p.TrySetCanceled();
                else if (t.IsFaulted) p.TrySetException(t.Exception.InnerExceptions.Count == 1 ? t.Exception.InnerException : t.Exception);
                else p.TrySetResult();
            }, TaskContinuationOptions.ExecuteSynchronously);
            return new UniTask(p);
        }

        public static UniTask<T> AsUniTask<T>(this Task<T> task)
        {
            var p = new Promise<T>();
            task.ContinueWith(t =>
            {
                if (t.IsCanceled) p.TrySetCanceled();
                else if (t.IsFaulted) p.TrySetException(t.Exception.InnerExceptions.Count == 1 ? t.Exception.InnerException : t.Exception);
                else p.TrySetResult(t.Result);
            }, TaskContinuationOptions.ExecuteSynchronously);
            return new UniTask<T>(p);
        }

        // Cancels the source after the delay, timed on the player loop.
        public static IDisposable CancelAfterSlim(this CancellationTokenSource cts, TimeSpan delayTimeSpan, DelayType delayType = DelayType.DeltaTime,
            PlayerLoopTiming delayTiming = PlayerLoopTiming.Update)
        {
            var stop = new CancellationTokenSource();
            UniTask.Delay(delayTimeSpan, delayType, delayTiming, stop.Token).SuppressCancellationThrow()
                .ContinueWith(canceled => { if (!canceled) { try { cts.Cancel(); } catch (ObjectDisposedException) { } } }).Forget();
            return stop;
        }

        public static IDisposable CancelAfterSlim(this CancellationTokenSource cts, int millisecondsDelay, DelayType delayType = DelayType.DeltaTime,
            PlayerLoopTiming delayTiming = PlayerLoopTiming.Update) =>
            CancelAfterSlim(cts, TimeSpan.FromMilliseconds(millisecondsDelay), delayType, delayTiming);

        public static async UniTask ContinueWith<T>(this UniTask<T> task, Action<T> continuation) => continuation(await task);
        public static async UniTask ContinueWith(this UniTask task, Action continuation) { await task; continuation(); }
    }

    public static class UnityAsyncExtensions
    {
        // Completes when the operation is done, reporting its progress each frame.
        public static UniTask ToUniTask(this AsyncOperation asyncOperation, IProgress<float> progress = null,
            PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            if (asyncOperation.isDone) return UniTask.CompletedTask;
            return LoopRunner.Poll(timing, cancellationToken, () =>
            {
                progress?.Report(asyncOperation.progress);
                return asyncOperation.isDone;
            });
        }

        public static UniTask WithCancellation(this AsyncOperation asyncOperation, CancellationToken cancellationToken, bool cancelImmediately = false) =>
            ToUniTask(asyncOperation, null, PlayerLoopTiming.Update, cancellationToken);

        public static UniTask.Awaiter GetAwaiter(this AsyncOperation asyncOperation) => ToUniTask(asyncOperation).GetAwaiter();

        // A MonoBehaviour's token is its own destroy token; a GameObject's (or another component's) is its object's.
        public static CancellationToken GetCancellationTokenOnDestroy(this MonoBehaviour monoBehaviour) => monoBehaviour.destroyCancellationToken;
        public static CancellationToken GetCancellationTokenOnDestroy(this Component component) => component.gameObject.GetCancellationTokenOnDestroy();

        public static CancellationToken GetCancellationTokenOnDestroy(this GameObject gameObject)
        {
            var trigger = gameObject.GetComponent<AsyncDestroyTrigger>();
            if (trigger == null) trigger = gameObject.AddComponent<AsyncDestroyTrigger>();
            return trigger.destroyCancellationToken;
        }
    }

    // Added to a GameObject to carry its destroy token.
    public sealed class AsyncDestroyTrigger : MonoBehaviour { }

    public static class Progress
    {
        public static IProgress<T> Create<T>(Action<T> handler) => new Reporter<T>(handler);

        sealed class Reporter<T> : IProgress<T>
        {
            readonly Action<T> _handler;
            public Reporter(Action<T> handler) { _handler = handler; }
            public void Report(T value) => _handler(value);
        }
    }
}
