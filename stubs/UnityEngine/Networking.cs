// Stand-in for UnityEngine.Networking (UnityWebRequest, DownloadHandlerScript) over HttpClient: the request
// runs in the background, the status and headers are published first, then each block of the body, whatever
// the status, goes to the download handler as it arrives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandlerScript
    {
        internal readonly byte[] buffer;

        public DownloadHandlerScript(byte[] preallocatedBuffer) { buffer = preallocatedBuffer; }

        /// <summary>Receives the next block of the body; false aborts the request.</summary>
        protected virtual bool ReceiveData(byte[] data, int dataLength) { return true; }

        internal bool Deliver(byte[] data, int dataLength) { return ReceiveData(data, dataLength); }
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";

        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly string url;
        private readonly string method;
        private readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private HttpClient client;
        private Dictionary<string, string> responseHeaders;
        private long status;
        private volatile bool done;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public DownloadHandlerScript downloadHandler { get; set; }
        /// <summary>Kept for the callers: a managed handler holds nothing to release.</summary>
        public bool disposeDownloadHandlerOnDispose { get; set; }
        public int redirectLimit { get; set; } = 32;

        /// <summary>Seconds allowed for the whole request; 0 means none.</summary>
        public int timeout { get; set; }

        public bool isDone { get { return done; } }
        public long responseCode { get { return Interlocked.Read(ref status); } }
        public Result result { get; private set; }

        public void SetRequestHeader(string name, string value) { requestHeaders[name] = value; }

        /// <summary>
        /// Returns nothing, unlike Unity, whose SendWebRequest returns an async operation, so
        /// callers here poll isDone.
        /// </summary>
        public void SendWebRequest()
        {
            client = new HttpClient(new SocketsHttpHandler
            {
                AllowAutoRedirect = redirectLimit > 0,
                MaxAutomaticRedirections = Math.Max(1, redirectLimit)
            }) { Timeout = Timeout.InfiniteTimeSpan };
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            Task.Run(Run);
        }

        private async Task Run()
        {
            try
            {
                HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url);
                foreach (KeyValuePair<string, string> header in requestHeaders)
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                {
                    Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var header in response.Headers) headers[header.Key] = string.Join(", ", header.Value);
                    foreach (var header in response.Content.Headers) headers[header.Key] = string.Join(", ", header.Value);
                    responseHeaders = headers;
                    Interlocked.Exchange(ref status, (long)response.StatusCode);
                    Stream body = await response.Content.ReadAsStreamAsync(cancel.Token);
                    DownloadHandlerScript handler = downloadHandler;
                    byte[] block = handler != null ? handler.buffer : new byte[4096];
                    int read;
                    while ((read = await body.ReadAsync(block, 0, block.Length, cancel.Token)) > 0)
                    {
                        // ReceiveData runs on a thread-pool thread here, while Unity calls it on
                        // the main thread, so a handler touching shared state is called
                        // concurrently with the rest of the program.
                        if (handler != null && !handler.Deliver(block, read))
                        {
                            result = Result.DataProcessingError;
                            return;
                        }
                    }
                    result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                }
            }
            catch (Exception)
            {
                result = Result.ConnectionError;
            }
            finally
            {
                done = true;
            }
        }

        public string GetResponseHeader(string name)
        {
            string value;
            Dictionary<string, string> headers = responseHeaders;
            return headers != null && headers.TryGetValue(name, out value) ? value : null;
        }

        public void Abort()
        {
            if (!done) cancel.Cancel();
        }

        public void Dispose()
        {
            Abort();
            if (client != null) client.Dispose();
        }
    }
}
