using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Steamworks;

namespace ObveRa.Platforms.Steam
{
    /// <summary>
    /// Awaits Steamworks.NET call results and callbacks as UniTasks, with a timeout.
    /// </summary>
    /// <remarks>
    /// A result that never arrives surfaces as a <see cref="TimeoutException"/>, and the
    /// CallResult or Callback is disposed on every exit path.
    /// </remarks>
    public static class SteamAsync
    {
        public const float DefaultTimeoutSeconds = 30f;

        /// <summary>
        /// Issues <paramref name="call"/> and waits for the matching CallResult.
        /// An <c>ioFailure</c> and a timeout both surface as exceptions, never as a null result.
        /// The CallResult is disposed on every exit path, completed or not.
        /// </summary>
        public static async UniTask<T> CallAsync<T>(SteamAPICall_t call, CancellationToken ct = default,
                                                    float timeoutSeconds = DefaultTimeoutSeconds) where T : struct
        {
            // An invalid handle fails at once instead of waiting out the timeout.
            if (call == SteamAPICall_t.Invalid)
                throw new SteamCallException(typeof(T).Name, "the SDK returned an invalid call handle");

            var tcs = new UniTaskCompletionSource<T>();
            // TrySet is used so a result landing after the wait has ended does not throw.
            CallResult<T> callResult = CallResult<T>.Create((result, ioFailure) =>
            {
                if (ioFailure)
                    tcs.TrySetException(new SteamCallException(typeof(T).Name, "Steam reported an IO failure"));
                else
                    tcs.TrySetResult(result);
            });

            try
            {
                callResult.Set(call);
                return await AwaitWithTimeout(tcs.Task, typeof(T).Name, ct, timeoutSeconds);
            }
            finally
            {
                // Disposing unregisters the CallResult, so a late answer is not delivered
                // anywhere.
                callResult.Dispose();
            }
        }

        /// <summary>
        /// Waits for the next matching callback of type <typeparamref name="T"/>, for SDK calls
        /// that answer through a callback rather than a CallResult, e.g. GetTicketForWebApi.
        /// The callback is disposed on every exit path.
        /// </summary>
        public static async UniTask<T> NextCallbackAsync<T>(Action trigger, Func<T, bool> match = null,
                                                           CancellationToken ct = default,
                                                           float timeoutSeconds = DefaultTimeoutSeconds) where T : struct
        {
            var tcs = new UniTaskCompletionSource<T>();
            // match filters out answers to other requests. With no match, the first callback of
            // this type is taken.
            Callback<T> callback = Callback<T>.Create(value =>
            {
                if (match == null || match(value))
                    tcs.TrySetResult(value);
            });

            try
            {
                // The callback is registered before the trigger runs, so an immediate answer is
                // not missed.
                trigger?.Invoke();
                return await AwaitWithTimeout(tcs.Task, typeof(T).Name, ct, timeoutSeconds);
            }
            finally
            {
                callback.Dispose();
            }
        }

        private static async UniTask<T> AwaitWithTimeout<T>(UniTask<T> task, string what,
                                                            CancellationToken ct, float timeoutSeconds)
        {
            // Linked source so a timeout can be told apart from the caller's own cancellation.
            var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                // A timeout of zero or less waits only on the caller's token.
                if (timeoutSeconds > 0f)
                    linked.CancelAfterSlim(TimeSpan.FromSeconds(timeoutSeconds));

                try
                {
                    // Cancellation ends this wait only; the completion source itself is left as
                    // is. When the caller's own token was cancelled, the
                    // OperationCanceledException passes through unchanged.
                    return await task.AttachExternalCancellation(linked.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Only the local timer fired, so this was a missed answer, not an abandonment.
                    throw new TimeoutException($"Steam did not answer {what} within {timeoutSeconds:0.#}s.");
                }
            }
            finally
            {
                // Releases the linked source and its timer.
                linked?.Dispose();
            }
        }
    }
}
