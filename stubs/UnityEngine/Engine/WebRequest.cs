// Stand-in for UnityEngine.Networking.UnityWebRequest: real HTTP through HttpClient; the operation completes on the main thread, between frames, once the response has arrived.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public abstract class DownloadHandler : IDisposable
    {
        internal abstract Stream Open();
        internal virtual void Done(bool success) { }
        public virtual byte[] data => null;
        public virtual string text => null;
        public bool isDone { get; internal set; }
        public string error { get; internal set; }
        public virtual void Dispose() { }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream buffer = new MemoryStream();
        internal override Stream Open() => buffer;
        public override byte[] data => buffer.ToArray();
        public override string text => Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        FileStream file;
        public DownloadHandlerFile(string path) { this.path = path; }
        public bool removeFileOnAbort { get; set; }
        internal override Stream Open()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            return file = new FileStream(path, FileMode.Create, FileAccess.Write);
        }
        internal override void Done(bool success)
        {
            file?.Dispose(); file = null;
            if (!success && removeFileOnAbort && File.Exists(path)) File.Delete(path);
        }
        public override void Dispose() { file?.Dispose(); file = null; }
    }

    public sealed class DownloadHandlerTexture : DownloadHandlerBuffer
    {
        Texture2D texture;
        public Texture2D texture2D => texture ? texture : (texture = Decode());
        Texture2D Decode()
        {
            var t = new Texture2D(2, 2);
            return t.LoadImage(data) ? t : null;
        }
        public static Texture2D GetContent(UnityWebRequest www)
        {
            if (!(www.downloadHandler is DownloadHandlerTexture h)) throw new InvalidOperationException("The request's download handler is not a DownloadHandlerTexture.");
            return h.texture2D;
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(), null);
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        public const string kHttpVerbGET = "GET";

        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        CancellationTokenSource cancel;
        UnityWebRequestAsyncOperation operation;
        long received;
        bool aborted, sent;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        { this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;

        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref received);

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a header with a null or empty name");
            if (sent) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot modify headers");
            requestHeaders[name] = value;
        }
        public string GetRequestHeader(string name) => requestHeaders.TryGetValue(name, out var v) ? v : null;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);

        public static string EscapeURL(string s) => s == null ? null : WebUtility.UrlEncode(s);

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (sent) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin request");
            sent = true;
            operation = new UnityWebRequestAsyncOperation { webRequest = this };
            cancel = new CancellationTokenSource();
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            Task.Run(() => Run(cancel.Token));
            return operation;
        }

        public void Abort()
        {
            if (isDone || cancel == null) return;
            aborted = true;
            try { cancel.Cancel(); } catch (ObjectDisposedException) { }
        }

        async Task Run(CancellationToken token)
        {
            Result outcome = Result.Success; long code = 0; string err = null;
            Stream sink = null;
            try
            {
                using (var handler = new HttpClientHandler { AllowAutoRedirect = redirectLimit > 0, MaxAutomaticRedirections = Math.Max(1, redirectLimit) })
                using (var client = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan })
                using (var request = new HttpRequestMessage(new HttpMethod(method), url))
                {
                    if (uploadHandler?.data != null)
                    {
                        request.Content = new ByteArrayContent(uploadHandler.data);
                        string type = GetRequestHeader("Content-Type") ?? uploadHandler.contentType ?? "application/octet-stream";
                        request.Content.Headers.TryAddWithoutValidation("Content-Type", type);
                    }
                    foreach (var h in requestHeaders)
                    {
                        if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                        if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value)) request.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    // A host name that cannot be resolved fails inside SendAsync as an
                    // HttpRequestException wrapping a socket error, which the catch below reports
                    // as "Cannot connect to destination host"; Unity reports that case as "Cannot
                    // resolve destination host".
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token))
                    {
                        code = (int)response.StatusCode;
                        if (downloadHandler != null) sink = downloadHandler.Open();
                        using (var body = await response.Content.ReadAsStreamAsync(token))
                        {
                            var chunk = new byte[16384];
                            int n;
                            while ((n = await body.ReadAsync(chunk, 0, chunk.Length, token)) > 0)
                            {
                                sink?.Write(chunk, 0, n);
                                Interlocked.Add(ref received, n);
                            }
                        }
                        if (code >= 400) { outcome = Result.ProtocolError; err = $"HTTP/1.1 {code} {response.ReasonPhrase}"; }
                        else if (code >= 300 && redirectLimit <= 0 && response.Headers.Location != null) { outcome = Result.ConnectionError; err = "Redirect limit exceeded"; }
                    }
                }
            }
            catch (OperationCanceledException) { outcome = Result.ConnectionError; err = aborted ? "Request aborted" : "Request timeout"; }
            catch (HttpRequestException e) { outcome = Result.ConnectionError; err = e.InnerException is System.Net.Sockets.SocketException ? "Cannot connect to destination host" : e.Message; }
            catch (Exception e) when (e is IOException || e is UriFormatException || e is ArgumentException || e is InvalidOperationException)
            { outcome = Result.ConnectionError; err = e is IOException ? "Unable to write data" : "Cannot resolve destination host"; }

            StandInPlayer.Post(() =>
            {
                responseCode = code;
                result = outcome;
                error = err;
                if (downloadHandler != null)
                {
                    downloadHandler.Done(outcome == Result.Success || outcome == Result.ProtocolError);
                    downloadHandler.isDone = true;
                }
                isDone = true;
                operation.Complete();
            });
        }

        public void Dispose()
        {
            Abort();
            // Both handlers are always disposed here. Unity disposes them only while
            // disposeDownloadHandlerOnDispose and disposeUploadHandlerOnDispose are true (both
            // default to true), and this stub has no such switches.
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
            cancel?.Dispose(); cancel = null;
        }
    }
}
