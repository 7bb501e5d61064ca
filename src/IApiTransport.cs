using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace chronicle
{
    /// <summary>A plain description of one HTTP request.</summary>
    public sealed class ApiRequest
    {
        public string Method;
        public string Url;
        public string Body;
        /// <summary>
        /// Headers are added verbatim by the transport; a repeated key keeps only its last value
        /// because this is a dictionary.
        /// </summary>
        public readonly Dictionary<string, string> Headers = new();
    }

    /// <summary>The raw outcome of one request, before envelope parsing.</summary>
    public readonly struct ApiResponse
    {
        public ApiResponse(long _status, string _body, string _transportError)
        {
            // A Status of 0 here means no response, and ApiEnvelope.Parse depends on that
            // convention.
            Status = _status; Body = _body; TransportError = _transportError;
        }

        public long Status { get; }
        public string Body { get; }

        /// <summary>The transport's error text, if any.</summary>
        public string TransportError { get; }
    }

    /// <summary>
    /// The seam that keeps the API contract, auth persistence and error
    /// mapping unit-testable: the real implementation performs the HTTP
    /// request, tests inject canned responses.
    /// </summary>
    /// <remarks>
    /// Real implementation is <c>UnityWebRequestTransport</c>.
    /// </remarks>
    public interface IApiTransport
    {
        Awaitable<ApiResponse> Send(ApiRequest _request);
    }

    public sealed class UnityWebRequestTransport : IApiTransport
    {
        /// <summary>
        /// Holds no per-request state, so one shared instance serves every call.
        /// </summary>
        public static readonly UnityWebRequestTransport Instance = new();

        public async Awaitable<ApiResponse> Send(ApiRequest _request)
        {
            using UnityWebRequest request = new(_request.Url, _request.Method);
            request.downloadHandler = new DownloadHandlerBuffer();
            if (_request.Body != null)
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(_request.Body));
            foreach (KeyValuePair<string, string> header in _request.Headers)
                request.SetRequestHeader(header.Key, header.Value);
            // Timeout is in seconds; a request that runs out reports a response code of 0 and so
            // becomes a network error.
            request.timeout = 10;

            // SendWebRequest throws for HTTP error statuses as well, so the catch only turns a
            // missing response into a network error and lets a real status reach the normal return
            // below.
            try { await request.SendWebRequest(); }
            catch (Exception e)
            {
                // With a response code present, the body is still read so the server's error
                // envelope can be parsed.
                if (request.responseCode <= 0)
                    return new ApiResponse(0, null, string.IsNullOrEmpty(e.Message) ? "Network error" : e.Message);
            }

            return new ApiResponse(request.responseCode, request.downloadHandler?.text, request.error);
        }
    }
}
