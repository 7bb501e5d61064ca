using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace chronicle
{
    /// <summary>
    /// Parses the API envelope - `{"success":true,"data":{...}}` on success,
    /// `{"success":false,"error":"...","code":"...","details":{...}}` on failure - into
    /// `ApiResult`.
    ///
    /// Lenient about content-type: a body that is not a JSON object (a gateway
    /// or proxy error page, for instance) becomes a plain `HTTP status`
    /// failure rather than an exception.
    /// </summary>
    public static class ApiEnvelope
    {
        /// <summary>
        /// Whether this failure means the saved session itself cannot be used.
        /// A 401 EXCEPT the wrong-old-password answer, which is the user's
        /// mistake and must keep the session.
        /// </summary>
        public static bool EndsSession<T>(ApiResult<T> _result)
            => _result.Ok is false && _result.Status == 401
               && _result.Code != ApiErrorCodes.INVALID_OLD_PASSWORD;

        /// <summary>
        /// Reads <c>data</c> into the requested type. Any malformed `data` is
        /// surfaced as a clean failure result rather than an uncaught
        /// exception out of the transport.
        /// </summary>
        public static ApiResult<T> Parse<T>(long _status, string _body, string _transportError)
        {
            // Handled before the body is looked at: with no response there is no body worth
            // parsing, and Status 0 must stay reserved for this case.
            if (_status == 0)
            {
                return ApiResult<T>.Fail(0, string.IsNullOrEmpty(_transportError)
                    ? "Network error" : _transportError);
            }

            // An empty 204 has no envelope to read, so it succeeds with default data instead of
            // becoming an "HTTP 204" failure.
            if (_status == 204 && string.IsNullOrEmpty(_body))
                return ApiResult<T>.Success(204, default);

            JObject root = null;
            if (!string.IsNullOrEmpty(_body))
            {
                // Only JsonException is caught; a JSON array or scalar body also throws it here,
                // so every non-object body becomes the plain failure below.
                try { root = JObject.Parse(_body); }
                catch (JsonException) { root = null; }
            }
            if (root == null)
                return ApiResult<T>.Fail(_status, $"HTTP {_status}");

            // Only a real boolean counts; a string "true" or a missing field falls through to the
            // failure branch.
            bool success = root["success"] is { Type: JTokenType.Boolean };
            // Success needs both the flag and a 2xx status, so a 4xx that claims success is still
            // reported as a failure.
            if (success && (bool)root["success"] && _status is >= 200 and < 300)
            {
                JToken data = root["data"];
                if (data == null || data.Type == JTokenType.Null)
                    return ApiResult<T>.Success(_status, default);
                try { return ApiResult<T>.Success(_status, data.ToObject<T>()); }
                catch (Exception e) when (IsBadData(e))
                { return ApiResult<T>.Fail(_status, "Invalid response"); }
            }

            // A failure envelope with a non-string error falls back to "HTTP status", and a
            // non-object details is dropped as null.
            JToken error = root["error"];
            JToken code = root["code"];
            return ApiResult<T>.Fail(_status,
                error is { Type: JTokenType.String } ? (string)error : $"HTTP {_status}",
                code is { Type: JTokenType.String } ? (string)code : null,
                root["details"] as JObject);
        }

        /// <summary>
        /// Only the ways `ToObject` throws on data that does not fit the type -
        /// never a genuine bug, which must still propagate.
        /// </summary>
        private static bool IsBadData(Exception _e)
            => _e is JsonException
               || _e is ArgumentException
               || _e is InvalidCastException
               || _e is FormatException
               || _e is OverflowException;
    }
}
