// Part of a stand-in for the Unity engine (see README): UnityWebRequest handed on to HttpClient.
using System;
using System.Net.Http;
using System.Text;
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
    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { payload = data; }
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] received;
        public byte[] data => received;
        public string text => received == null ? null : Encoding.UTF8.GetString(received);
        public bool isDone { get; internal set; }
        public void Dispose() { }
    }
    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        static readonly HttpClient client = new HttpClient();

        readonly HttpRequestMessage message = new HttpRequestMessage();
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone => result != Result.InProgress;

        /// <summary>
        /// ClearCookieCache has an empty body here, so no cookies are cleared, unlike Unity, where
        /// this call empties the cookie cache kept for web requests.
        /// </summary>
        public static void ClearCookieCache() { }
        public void SetRequestHeader(string name, string value)
        {
            if (!name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) message.Headers.TryAddWithoutValidation(name, value);
            else if (uploadHandler != null) uploadHandler.contentType = value;
            else pendingType = value;
        }
        string pendingType;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            message.Method = new HttpMethod(method);
            message.RequestUri = new Uri(url);
            if (uploadHandler != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
                message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType ?? pendingType ?? "application/octet-stream");
            }
            // The player's frames run faster than real time, so the request is answered before the
            // frame goes on: a local server answers at once, a dead one refuses at once.
            Task.Run(async () =>
            {
                try
                {
                    // A timeout of zero or less becomes a ten-minute limit in this stub, unlike
                    // Unity, where a timeout of 0 means no timeout is applied.
                    using var cts = new System.Threading.CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : TimeSpan.FromMinutes(10));
                    using var response = await client.SendAsync(message, cts.Token);
                    responseCode = (long)response.StatusCode;
                    if (downloadHandler != null) { downloadHandler.received = await response.Content.ReadAsByteArrayAsync(); downloadHandler.isDone = true; }
                    if (response.IsSuccessStatusCode) result = Result.Success;
                    else { error = "HTTP/1.1 " + responseCode; result = Result.ProtocolError; }
                }
                catch (Exception e) { error = e.Message; result = Result.ConnectionError; }
                op.Finish();
            }).Wait();
            return op;
        }

        public void Dispose() => message.Dispose();
    }
}
