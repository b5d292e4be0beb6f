// Stand-in for UniTask (Cysharp.Threading.Tasks): awaiting UnityWebRequest operations with cancellation.
using System;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;

namespace Cysharp.Threading.Tasks
{
    public static class UnityWebRequestAsyncExtensions
    {
        // Completes with the request; a canceled wait aborts it, a failed request throws UnityWebRequestException.
        public static async UniTask<UnityWebRequest> ToUniTask(this UnityWebRequestAsyncOperation asyncOperation, IProgress<float> progress = null,
            PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            var request = asyncOperation.webRequest;
            try { await UnityAsyncExtensions.ToUniTask(asyncOperation, progress, timing, cancellationToken); }
            catch (OperationCanceledException) { request.Abort(); throw; }
            if (request.result == UnityWebRequest.Result.ConnectionError || request.result == UnityWebRequest.Result.ProtocolError
                || request.result == UnityWebRequest.Result.DataProcessingError)
                throw new UnityWebRequestException(request);
            return request;
        }

        public static UniTask<UnityWebRequest> WithCancellation(this UnityWebRequestAsyncOperation asyncOperation, CancellationToken cancellationToken, bool cancelImmediately = false) =>
            ToUniTask(asyncOperation, null, PlayerLoopTiming.Update, cancellationToken);

    }

    /// <summary>
    /// Unlike UniTask's exception, this one has no Text or ResponseHeaders, and its message is only
    /// the request's error, without the response body.
    /// </summary>
    public class UnityWebRequestException : Exception
    {
        public UnityWebRequest UnityWebRequest { get; }
        public UnityWebRequest.Result Result { get; }
        public string Error { get; }
        public long ResponseCode { get; }

        public UnityWebRequestException(UnityWebRequest request) : base(request.error)
        {
            UnityWebRequest = request;
            Result = request.result;
            Error = request.error;
            ResponseCode = request.responseCode;
        }
    }

}
