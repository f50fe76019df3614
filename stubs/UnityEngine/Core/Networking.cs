// Stand-in for UnityEngine.Networking (not Unity's code): only what the project calls.
// Real HTTP over HttpClient (file paths are read from disk). A host named in HostSettings.Hosts goes to
// the address given there. The request runs on a background task; the next EngineHost.Step waits for it
// and completes it on the main thread, so a request sent in frame N is done in frame N+1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        public const string kHttpVerbGET = "GET", kHttpVerbHEAD = "HEAD";

        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        internal static readonly List<UnityWebRequest> running = new List<UnityWebRequest>();

        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> responseHeaders;
        Task task;
        CancellationTokenSource cancel;
        UnityWebRequestAsyncOperation operation;
        // results written by the background task, published on the main thread
        long code; string failure; Result outcome; byte[] body;

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public UnityWebRequest() { }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);

        public static string EscapeURL(string s) => WebUtility.UrlEncode(s ?? "");

        public void SetRequestHeader(string name, string value) => requestHeaders[name] = value;
        public string GetRequestHeader(string name) => requestHeaders.TryGetValue(name, out var v) ? v : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent");
            operation = new UnityWebRequestAsyncOperation(this);
            // A timeout of 0 still ends the request after 100 seconds here, whereas Unity applies
            // no timeout when it is 0.
            cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource(TimeSpan.FromSeconds(100));
            var target = MapHost(url);
            var payload = uploadHandler?.data;
            var contentType = GetRequestHeader("Content-Type") ?? uploadHandler?.contentType ?? "application/octet-stream";
            var headers = requestHeaders.ToList();
            var verb = method;
            task = Task.Run(() => Run(target, verb, payload, contentType, headers, cancel.Token));
            lock (running) running.Add(this);
            return operation;
        }

        async Task Run(string target, string verb, byte[] payload, string contentType, List<KeyValuePair<string, string>> headers, CancellationToken token)
        {
            try
            {
                if (!target.Contains("://") || target.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                {
                    var path = target.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(target).LocalPath : target;
                    if (!File.Exists(path)) { outcome = Result.ConnectionError; failure = "Cannot connect to destination host"; return; }
                    body = File.ReadAllBytes(path); code = 200; outcome = Result.Success;
                    return;
                }
                using (var msg = new HttpRequestMessage(new HttpMethod(verb), target))
                {
                    if (payload != null)
                    {
                        msg.Content = new ByteArrayContent(payload);
                        msg.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                    }
                    foreach (var h in headers)
                        if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value) && msg.Content != null && !h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                            msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    using (var resp = await client.SendAsync(msg, token).ConfigureAwait(false))
                    {
                        body = await resp.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                        code = (long)resp.StatusCode;
                        responseHeaders = resp.Headers.Concat(resp.Content.Headers)
                            .GroupBy(h => h.Key).ToDictionary(g => g.Key, g => string.Join(", ", g.First().Value), StringComparer.OrdinalIgnoreCase);
                        outcome = code >= 400 ? Result.ProtocolError : Result.Success;
                        if (code >= 400) failure = "HTTP/1.1 " + code + " " + resp.ReasonPhrase;
                    }
                }
            }
            catch (OperationCanceledException) { outcome = Result.ConnectionError; failure = aborted ? "Request aborted" : "Request timeout"; code = 0; }
            catch (Exception) { outcome = Result.ConnectionError; failure = "Cannot connect to destination host"; code = 0; }
        }

        bool aborted;
        public void Abort() { aborted = true; cancel?.Cancel(); }

        /// <summary>Main thread: waits for every request in flight and completes it (EngineHost.Step).</summary>
        internal static void FinishPending()
        {
            List<UnityWebRequest> list;
            lock (running) { list = running.ToList(); running.Clear(); }
            foreach (var r in list)
            {
                // The wait blocks the main thread until each response is in, so one slow request
                // stalls the step for up to its timeout, while in Unity a request never blocks the
                // main thread and can stay unfinished for many frames.
                try { r.task.Wait(); } catch { }
                r.Finish();
            }
        }

        void Finish()
        {
            responseCode = code; result = outcome; error = failure; isDone = true;
            if (downloadHandler != null && body != null && !string.Equals(method, kHttpVerbHEAD, StringComparison.OrdinalIgnoreCase))
            {
                // The download handler gets the whole body at once after the request ends, whereas
                // Unity feeds it as data arrives, so text read before completion is empty here.
                downloadHandler.received = body;
                try { downloadHandler.Complete(); } catch (Exception e) { Debug.LogException(e); }
            }
            operation.Complete();
        }

        static string MapHost(string url)
        {
            var hosts = EngineHost.Settings.Hosts;
            if (hosts == null || !Uri.TryCreate(url, UriKind.Absolute, out var u) || (u.Scheme != "http" && u.Scheme != "https")) return url;
            foreach (var h in hosts)
            {
                if (!h.Key.Equals(u.Host, StringComparison.OrdinalIgnoreCase) && !h.Key.Equals(u.Authority, StringComparison.OrdinalIgnoreCase)) continue;
                var t = new Uri(h.Value.Contains("://") ? h.Value : "http://" + h.Value);
                var prefix = t.AbsolutePath.TrimEnd('/');
                return t.Scheme + "://" + t.Authority + prefix + u.PathAndQuery;
            }
            return url;
        }

        public void Dispose()
        {
            if (!isDone) Abort();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }
    }

    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
    }

    public partial class DownloadHandler : IDisposable
    {
        internal byte[] received;
        public bool isDone { get; private set; }
        public string text => GetText();
        protected virtual string GetText() => received == null ? "" : Encoding.UTF8.GetString(received);
        /// <summary>Called on the main thread when the body has arrived (data is set).</summary>
        protected virtual void CompleteContent() { }
        internal void Complete() { isDone = true; CompleteContent(); }
        public virtual void Dispose() { }
    }
    public partial class DownloadHandlerBuffer : DownloadHandler { }

    public partial class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public virtual void Dispose() { }
    }
    public partial class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }
}
