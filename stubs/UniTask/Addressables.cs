// Stand-in for UniTask (Cysharp.Threading.Tasks): awaiting Addressables handles.
using System;
using System.Threading;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Cysharp.Threading.Tasks
{
    public static class AddressablesAsyncExtensions
    {
        // Completes with the handle's result; a failed handle throws its exception.
        public static UniTask<T> ToUniTask<T>(this AsyncOperationHandle<T> handle, IProgress<float> progress = null,
            PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            // progress, timing and cancelImmediately are ignored in this stub. UniTask reports the
            // handle's progress to progress while waiting.
            var p = new Promise<T>();
            handle.Completed += h =>
            {
                if (h.Status == AsyncOperationStatus.Succeeded) p.TrySetResult(h.Result);
                else p.TrySetException(h.OperationException ?? new Exception("Addressables operation failed."));
            };
            return new UniTask<T>(p).AttachExternalCancellation(cancellationToken);
        }

        public static UniTask<T>.Awaiter GetAwaiter<T>(this AsyncOperationHandle<T> handle) => handle.ToUniTask().GetAwaiter();

        public static UniTask<T> WithCancellation<T>(this AsyncOperationHandle<T> handle, CancellationToken cancellationToken, bool cancelImmediately = false) =>
            handle.ToUniTask(null, PlayerLoopTiming.Update, cancellationToken);

        public static UniTask ToUniTask(this AsyncOperationHandle handle, IProgress<float> progress = null,
            PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            var p = new VoidPromise();
            handle.Completed += h =>
            {
                if (h.Status == AsyncOperationStatus.Succeeded) p.TrySetResult();
                else p.TrySetException(h.OperationException ?? new Exception("Addressables operation failed."));
            };
            return new UniTask(p).AttachExternalCancellation(cancellationToken);
        }

        public static UniTask.Awaiter GetAwaiter(this AsyncOperationHandle handle) => handle.ToUniTask().GetAwaiter();
    }
}
