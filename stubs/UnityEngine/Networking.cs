// Stand-in for Unity's UnityWebRequest (not Unity itself): real HTTP through HttpClient,
// a response body kept as text or streamed into a file.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public string text { get; internal set; }
    }

    public class DownloadHandlerFile : DownloadHandler
    {
        internal readonly string path;

        public bool removeFileOnAbort { get; set; }

        public DownloadHandlerFile(string path)
        {
            this.path = path;
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError
        }

        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly HttpRequestMessage request;
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private volatile float progress;

        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public float downloadProgress => progress;

        public UnityWebRequest(string url, string method)
        {
            request = new HttpRequestMessage(new HttpMethod(method), url);
        }

        public static UnityWebRequest Get(string url)
        {
            return new UnityWebRequest(url, kHttpVerbGET) { downloadHandler = new DownloadHandler() };
        }

        public void SetRequestHeader(string name, string value)
        {
            request.Headers.TryAddWithoutValidation(name, value);
        }

        public AsyncOperation SendWebRequest()
        {
            AsyncOperation op = new AsyncOperation();
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            Task.Run(async () =>
            {
                await Transfer();
                op.isDone = true;
            });
            return op;
        }

        private async Task Transfer()
        {
            DownloadHandlerFile file = downloadHandler as DownloadHandlerFile;
            try
            {
                using (HttpResponseMessage response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                {
                    responseCode = (long)response.StatusCode;
                    // On a non-success status this stub returns before reading the body, so
                    // downloadHandler.text stays null and no file is created, whereas Unity still
                    // hands the error body to the download handler.
                    if (!response.IsSuccessStatusCode)
                    {
                        error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                        result = Result.ProtocolError;
                        return;
                    }

                    long? length = response.Content.Headers.ContentLength;
                    using (Stream body = await response.Content.ReadAsStreamAsync(cancel.Token))
                    using (Stream target = file != null ? File.Create(file.path) : new MemoryStream())
                    {
                        byte[] buffer = new byte[81920];
                        long received = 0;
                        int n;
                        while ((n = await body.ReadAsync(buffer, cancel.Token)) > 0)
                        {
                            await target.WriteAsync(buffer.AsMemory(0, n), cancel.Token);
                            received += n;
                            if (length > 0) progress = (float)received / length.Value;
                        }
                        if (target is MemoryStream memory && downloadHandler != null)
                            downloadHandler.text = System.Text.Encoding.UTF8.GetString(memory.ToArray());
                    }
                }
                progress = 1f;
                result = Result.Success;
            }
            catch (Exception ex)
            {
                error = ex is OperationCanceledException ? "Request timeout" : ex.Message;
                result = Result.ConnectionError;
                if (file != null && file.removeFileOnAbort)
                {
                    try { File.Delete(file.path); } catch { }
                }
            }
        }

        public void Dispose()
        {
            request.Dispose();
            cancel.Dispose();
        }
    }
}
