// Stand-in for UnityEngine.Networking: UnityWebRequest really sends its HTTP request with the
// framework's HttpClient on a background task. Streamed bytes are handed to the download
// handler on the frame loop (when the operation is polled), the way the engine does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public abstract class DownloadHandler : IDisposable
    {
        protected readonly MemoryStream Body = new MemoryStream();
        public virtual string text => System.Text.Encoding.UTF8.GetString(Body.ToArray());
        public virtual byte[] data => Body.ToArray();
        internal virtual void Receive(byte[] chunk, int length) => Body.Write(chunk, 0, length);
        internal virtual void Complete() { }
        internal virtual void Abort() { }
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        public bool removeFileOnAbort { get; set; }
        public DownloadHandlerFile(string path) { this.path = path; }
        /// <summary>
        /// The whole body is written to the file only when the request succeeds, while Unity writes
        /// it to disk as it arrives.
        /// </summary>
        internal override void Complete() => File.WriteAllBytes(path, Body.ToArray());
        internal override void Abort() { if (removeFileOnAbort && File.Exists(path)) File.Delete(path); }
    }

    public abstract class DownloadHandlerScript : DownloadHandler
    {
        readonly byte[] buffer;
        protected DownloadHandlerScript(byte[] preallocatedBuffer) { buffer = preallocatedBuffer; }
        internal override void Receive(byte[] chunk, int length)
        {
            for (int at = 0; at < length; at += buffer.Length)
            {
                int n = Math.Min(buffer.Length, length - at);
                Array.Copy(chunk, at, buffer, 0, n);
                // The value ReceiveData returns is ignored here, whereas in Unity returning false
                // aborts the download.
                ReceiveData(buffer, n);
            }
        }
        internal override void Complete() => CompleteContent();
        protected virtual bool ReceiveData(byte[] data, int dataLength) => true;
        protected virtual void CompleteContent() { }
    }

    public sealed class UploadHandlerRaw : IDisposable
    {
        internal readonly byte[] Data;
        public UploadHandlerRaw(byte[] data) { Data = data; }
        public void Dispose() { }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequest Request;
        public override bool isDone { get => Request.Pump(); protected set { } }
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        readonly ConcurrentQueue<byte[]> arrived = new ConcurrentQueue<byte[]>();
        volatile bool finished;
        bool delivered;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public string url { get; }
        public string method { get; }
        public UploadHandlerRaw uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;

        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "");
        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            Task.Run(Run);
            return new UnityWebRequestAsyncOperation { Request = this };
        }

        async Task Run()
        {
            try
            {
                using var cancel = new CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan);
                using var message = new HttpRequestMessage(new HttpMethod(method), url);
                string type = null;
                foreach (var h in headers)
                    if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) type = h.Value;
                    else message.Headers.TryAddWithoutValidation(h.Key, h.Value);
                if (uploadHandler != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.Data);
                    message.Content.Headers.TryAddWithoutValidation("Content-Type", type ?? "application/octet-stream");
                }
                using var response = await Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                using var stream = await response.Content.ReadAsStreamAsync(cancel.Token);
                var chunk = new byte[16384];
                int n;
                while ((n = await stream.ReadAsync(chunk, 0, chunk.Length, cancel.Token)) > 0)
                    arrived.Enqueue(chunk.AsSpan(0, n).ToArray());
                responseCode = (long)response.StatusCode;
                if (!response.IsSuccessStatusCode) error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
            }
            catch (Exception e)
            {
                responseCode = 0;
                error = e is OperationCanceledException ? "Request timeout" : e.Message;
            }
            finished = true;
        }

        /// <summary>Hands arrived bytes to the handler; true once the whole answer is in.</summary>
        internal bool Pump()
        {
            while (arrived.TryDequeue(out var chunk)) downloadHandler?.Receive(chunk, chunk.Length);
            if (!finished) return false;
            if (!delivered)
            {
                delivered = true;
                while (arrived.TryDequeue(out var rest)) downloadHandler?.Receive(rest, rest.Length);
                result = responseCode == 0 ? Result.ConnectionError : error != null ? Result.ProtocolError : Result.Success;
                if (result == Result.Success) downloadHandler?.Complete(); else downloadHandler?.Abort();
            }
            return true;
        }

        /// <summary>
        /// Only the download handler is disposed here, while Unity also disposes the upload handler
        /// by default.
        /// </summary>
        public void Dispose() => downloadHandler?.Dispose();
    }
}
