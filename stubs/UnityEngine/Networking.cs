// Stands in for UnityEngine.Networking.UnityWebRequest: real HTTP through HttpClient. The WEB_HOST_MAP setting
// ("host=http://127.0.0.1:PORT[,host2=...]") sends a request for a mapped host to that base URL instead.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        static readonly List<UnityWebRequest> pending = new List<UnityWebRequest>();

        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        byte[] body;
        Task task;
        long codeReceived;
        string errorReceived, textReceived;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isNetworkError { get; private set; }
        public bool isDone { get; private set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandler() };
        public static UnityWebRequest Put(string uri, string bodyData) =>
            new UnityWebRequest(uri, "PUT") { downloadHandler = new DownloadHandler(), body = Encoding.UTF8.GetBytes(bodyData) };

        public void SetRequestHeader(string name, string value) { headers[name] = value; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Sent to completion here, so requests reach the server one at a time in the order the game sends them.
            task = Task.Run(Send);
            task.Wait();
            // Results are published only by the next Engine.Step, so isDone stays false until then
            // even though the response has already arrived.
            lock (pending) pending.Add(this);
            return new UnityWebRequestAsyncOperation(this);
        }

        async Task Send()
        {
            try
            {
                using (var cancel = new CancellationTokenSource())
                {
                    if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
                    var message = new HttpRequestMessage(new HttpMethod(method), MapHost(url));
                    if (body != null)
                    {
                        message.Content = new ByteArrayContent(body);
                        if (headers.TryGetValue("Content-Type", out string type)) message.Content.Headers.TryAddWithoutValidation("Content-Type", type);
                    }
                    foreach (var h in headers) message.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    using (HttpResponseMessage response = await client.SendAsync(message, cancel.Token))
                    {
                        textReceived = await response.Content.ReadAsStringAsync(cancel.Token);
                        codeReceived = (long)response.StatusCode;
                        if (codeReceived >= 400) errorReceived = "HTTP/1.1 " + codeReceived + " " + response.ReasonPhrase;
                    }
                }
            }
            catch (OperationCanceledException) { codeReceived = 0; textReceived = ""; errorReceived = "Request timeout"; }
            catch (Exception e) { codeReceived = 0; textReceived = ""; errorReceived = "Cannot connect to destination host: " + e.Message; }
        }

        // Rewrites scheme, host and port when WEB_HOST_MAP names the request's host; path and query are kept.
        static string MapHost(string url)
        {
            var uri = new Uri(url);
            string map = Environment.GetEnvironmentVariable("WEB_HOST_MAP") ?? "";
            foreach (string entry in map.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = entry.Split('=', 2);
                if (pair.Length == 2 && string.Equals(pair[0].Trim(), uri.Host, StringComparison.OrdinalIgnoreCase))
                    return new Uri(pair[1].Trim()).GetLeftPart(UriPartial.Authority) + uri.PathAndQuery;
            }
            return url;
        }

        // Called by the frame loop: waits for requests in flight, then publishes their results on the main thread.
        internal static void WaitForPending()
        {
            List<UnityWebRequest> now;
            lock (pending) now = pending.ToList();
            foreach (UnityWebRequest r in now)
            {
                // A request whose task has not ended within its timeout plus one second, or within
                // 30 seconds when it has no timeout, stays pending for a later frame.
                if (!r.task.Wait(TimeSpan.FromSeconds(r.timeout > 0 ? r.timeout + 1 : 30))) continue;
                r.responseCode = r.codeReceived;
                r.error = r.errorReceived;
                r.isNetworkError = r.codeReceived == 0;
                if (r.downloadHandler != null) r.downloadHandler.text = r.textReceived;
                r.isDone = true;
                lock (pending) pending.Remove(r);
            }
        }

        /// <summary>
        /// Does nothing here; Unity's Dispose frees the request's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : YieldInstruction
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public UnityWebRequest webRequest { get; }
        public bool isDone => webRequest.isDone;
    }

    public class DownloadHandler
    {
        public string text { get; internal set; }
    }
}
