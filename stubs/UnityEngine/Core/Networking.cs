// Stand-in for Unity's UnityWebRequest: real HTTP through .NET's HttpClient, finished on the main thread.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] received;
        public byte[] data => received;
        public string text => received == null ? null : Encoding.UTF8.GetString(received);
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandler : IDisposable
    {
        internal byte[] payload;
        public byte[] data => payload;
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] _data) { payload = _data; }
    }

    public sealed class UnityWebRequestException : Exception
    {
        public UnityWebRequestException(string _message) : base(_message) { }
    }

    /// <summary>The running request; awaiting it throws when the request failed, as Unity's awaitable does.</summary>
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal readonly TaskCompletionSource finished = new();
        public UnityWebRequest webRequest { get; internal set; }
        public new TaskAwaiter GetAwaiter() => finished.Task.GetAwaiter();
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new() { Timeout = Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> headers = new();

        public UnityWebRequest(string _url, string _method) { url = _url; method = _method; }

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public bool isDone => result != Result.InProgress;

        public void SetRequestHeader(string _name, string _value) => headers[_name] = _value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Nothing here stops a second send of the same request; Unity throws
            // InvalidOperationException when a request is sent twice.
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            var message = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler?.payload != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.payload);
                headers.TryGetValue("Content-Type", out string type);
                message.Content.Headers.TryAddWithoutValidation("Content-Type", type ?? uploadHandler.contentType ?? "application/octet-stream");
            }
            foreach (var h in headers)
                if (!h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) message.Headers.TryAddWithoutValidation(h.Key, h.Value);
            var cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            Task.Run(async () =>
            {
                try
                {
                    using HttpResponseMessage response = await client.SendAsync(message, cancel.Token);
                    byte[] body = await response.Content.ReadAsByteArrayAsync(cancel.Token);
                    Headless.Post(() => Finish(op, (long)response.StatusCode, body, response.IsSuccessStatusCode ? null : $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}"));
                }
                catch (OperationCanceledException) { Headless.Post(() => Finish(op, 0, null, "Request timeout")); }
                catch (Exception e) { Headless.Post(() => Finish(op, 0, null, e.InnerException?.Message ?? e.Message)); }
            });
            return op;
        }

        void Finish(UnityWebRequestAsyncOperation _op, long _code, byte[] _body, string _error)
        {
            responseCode = _code;
            error = _error;
            if (downloadHandler != null) downloadHandler.received = _body;
            result = _error == null ? Result.Success : _code == 0 ? Result.ConnectionError : Result.ProtocolError;
            _op.Complete();
            if (_error == null) _op.finished.TrySetResult();
            else _op.finished.TrySetException(new UnityWebRequestException(_error));
        }

        /// <summary>
        /// Empty here; Unity's Dispose also disposes the download and upload handlers unless told
        /// not to.
        /// </summary>
        public void Dispose() { }
    }
}
