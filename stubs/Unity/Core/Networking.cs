// Stand-in for the Unity engine: UnityWebRequest handing on to HttpClient, with WEB_HOST_REDIRECT for non-loopback hosts.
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
    public class UploadHandler : IDisposable
    {
        internal byte[] payload;
        public byte[] data => payload;
        public string contentType { get; set; }
        public void Dispose() { }
    }
    public class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { payload = data; } }

    public class DownloadHandler : IDisposable
    {
        internal byte[] body;
        public bool isDone { get; internal set; }
        public virtual byte[] data => body;
        public virtual string text => body == null ? "" : Encoding.UTF8.GetString(body);
        // Called on the worker thread with the whole body; subclasses keep it their own way.
        internal virtual void Receive(byte[] b, UnityWebRequest req) => body = b;
        internal virtual void Aborted() { }
        public virtual void Dispose() { }
    }
    public sealed class DownloadHandlerBuffer : DownloadHandler { }
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        public bool removeFileOnAbort { get; set; }
        public DownloadHandlerFile(string path) { this.path = path; }
        public override byte[] data => throw new NotSupportedException("Raw data access is not supported");
        public override string text => throw new NotSupportedException("String access is not supported");
        internal override void Receive(byte[] b, UnityWebRequest req)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            // The whole body is held in memory and written in one go after the download ends,
            // while Unity's DownloadHandlerFile writes to disk as the data arrives.
            File.WriteAllBytes(path, b);
        }
        internal override void Aborted() { if (removeFileOnAbort && File.Exists(path)) File.Delete(path); }
    }
    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        readonly bool readable;
        Texture2D tex;
        public DownloadHandlerTexture() : this(true) { }
        public DownloadHandlerTexture(bool readable) { this.readable = readable; }
        public Texture2D texture
        {
            get
            {
                if (tex == null && body != null)
                {
                    tex = new Texture2D(2, 2);
                    if (!tex.LoadImage(body, !readable)) { Object.DestroyImmediate(tex); tex = null; }
                }
                return tex;
            }
        }
        public static Texture2D GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerTexture)?.texture;
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbHEAD = "HEAD", kHttpVerbDELETE = "DELETE";

        static readonly HttpClient http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = true, AutomaticDecompression = DecompressionMethods.All }) { Timeout = Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        Dictionary<string, string> responseHeaders;
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        UnityWebRequestAsyncOperation op;
        volatile float progress;
        bool aborted;

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone => op != null && op.isDone;
        public float downloadProgress => isDone ? 1f : progress;
        public ulong downloadedBytes { get; private set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        { this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Put(string uri, byte[] body) => new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(body));
        public static UnityWebRequest Put(string uri, string body) => Put(uri, Encoding.UTF8.GetBytes(body));

        public void SetRequestHeader(string name, string value) => headers[name] = value;
        public string GetResponseHeader(string name) => responseHeaders != null && responseHeaders.TryGetValue(name.ToLowerInvariant(), out var v) ? v : null;
        public Dictionary<string, string> GetResponseHeaders() => responseHeaders;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (op != null) throw new InvalidOperationException("UnityWebRequest has already been sent.");
            op = new UnityWebRequestAsyncOperation { webRequest = this };
            var target = url;
            Task.Run(() => Run(target));
            return op;
        }

        async Task Run(string target)
        {
            Result res; long code = 0; string err = null; byte[] bodyIn = null; Dictionary<string, string> rh = null;
            try
            {
                var uri = new Uri(target);
                if (uri.IsFile)
                {
                    if (File.Exists(uri.LocalPath)) { bodyIn = await File.ReadAllBytesAsync(uri.LocalPath, cancel.Token); code = 200; res = Result.Success; }
                    else { res = Result.ConnectionError; err = "Cannot connect to destination host"; }
                }
                else
                {
                    using var msg = new HttpRequestMessage(new HttpMethod(method), Redirect(uri, out var origHost));
                    // This header and the host rewrite exist only in this stub, while Unity sends
                    // the request to the URL as given.
                    if (origHost != null) msg.Headers.TryAddWithoutValidation("X-Original-Host", origHost);
                    if (uploadHandler?.payload != null)
                    {
                        msg.Content = new ByteArrayContent(uploadHandler.payload);
                        msg.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType ?? "application/octet-stream");
                    }
                    foreach (var h in headers)
                    {
                        if (msg.Content != null && h.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                        { msg.Content.Headers.Remove(h.Key); msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value); }
                        else msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token);
                    if (timeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeout));
                    using var resp = await http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                    code = (long)resp.StatusCode;
                    rh = new Dictionary<string, string>();
                    foreach (var h in resp.Headers) rh[h.Key.ToLowerInvariant()] = string.Join(", ", h.Value);
                    foreach (var h in resp.Content.Headers) rh[h.Key.ToLowerInvariant()] = string.Join(", ", h.Value);
                    long total = resp.Content.Headers.ContentLength ?? -1;
                    using var s = await resp.Content.ReadAsStreamAsync(cts.Token);
                    using var ms = new MemoryStream();
                    var buf = new byte[81920]; int n;
                    while ((n = await s.ReadAsync(buf, 0, buf.Length, cts.Token)) > 0)
                    {
                        ms.Write(buf, 0, n); downloadedBytes = (ulong)ms.Length;
                        if (total > 0) progress = Math.Min(0.999f, (float)ms.Length / total);
                    }
                    bodyIn = ms.ToArray();
                    if (code >= 400) { res = Result.ProtocolError; err = "HTTP/1.1 " + code + " " + resp.ReasonPhrase; }
                    else res = Result.Success;
                }
                if (bodyIn != null && downloadHandler != null) downloadHandler.Receive(bodyIn, this);
            }
            catch (OperationCanceledException) { res = Result.ConnectionError; err = aborted ? "Request aborted" : "Request timeout"; }
            catch (Exception e) when (e is HttpRequestException || e is IOException || e is UriFormatException || e is UnauthorizedAccessException)
            { res = Result.ConnectionError; err = e is UriFormatException ? "Malformed URL" : "Cannot connect to destination host"; }
            if (res == Result.ConnectionError) downloadHandler?.Aborted();
            PlayerHost.Post(() =>
            {
                responseCode = code; result = res; error = err; responseHeaders = rh;
                if (downloadHandler != null) downloadHandler.isDone = true;
                op.FinishNow();
            });
        }

        // WEB_HOST_REDIRECT sends every request for a non-loopback host to that base, same path and query.
        static Uri Redirect(Uri uri, out string originalHost)
        {
            originalHost = null;
            var to = Environment.GetEnvironmentVariable("WEB_HOST_REDIRECT");
            if (string.IsNullOrEmpty(to) || uri.IsLoopback) return uri;
            originalHost = uri.Host;
            return new Uri(to.TrimEnd('/') + uri.PathAndQuery);
        }

        public void Abort()
        {
            if (op == null || isDone) return;
            aborted = true; cancel.Cancel();
        }
        public void Dispose()
        {
            Abort();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => GetTexture(uri, false);
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(!nonReadable), null);
    }
}
