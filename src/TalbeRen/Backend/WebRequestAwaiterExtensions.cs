/*
 * Makes a UnityWebRequestAsyncOperation awaitable by passing its completion into a
 * TaskCompletionSource whose task yields the request.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace TalbeRen.Backend
{
    /// <summary>
    /// UnityWebRequestAsyncOperation'ı await edilebilir yapar: istek bittiğinde
    /// tamamlanan bir UnityWebRequest görevi döner.
    /// </summary>
    public static class WebRequestAwaiterExtensions
    {
        public static TaskAwaiter<UnityWebRequest> GetAwaiter(this UnityWebRequestAsyncOperation op)
        {
            var tcs = new TaskCompletionSource<UnityWebRequest>();

            // A finished operation sets the result at once; otherwise the completed callback does
            // it.
            if (op.isDone)
                tcs.TrySetResult(op.webRequest);
            else
                op.completed += _ => tcs.TrySetResult(op.webRequest);

            return tcs.Task.GetAwaiter();
        }
    }
}
