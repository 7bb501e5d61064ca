using Newtonsoft.Json.Linq;

namespace chronicle
{
    /// <summary>
    /// The only thing a caller ever gets back from an API call - never an
    /// exception. Either <c>Ok</c> is true and <c>Data</c> is set, or
    /// <c>Ok</c> is false and <c>Error</c>/<c>Code</c>/<c>Details</c> describe
    /// what went wrong.
    /// </summary>
    /// <remarks>
    /// <c>Status == 0</c> means no HTTP response ever arrived (offline, DNS,
    /// timeout), which is kept apart from an HTTP error status.
    /// </remarks>
    public class ApiResult<T>
    {
        /// <summary>
        /// Set only through Success or Fail, so Ok and the error fields never disagree.
        /// </summary>
        public bool Ok { get; private set; }
        public T Data { get; private set; }
        /// <summary>
        /// Zero marks a request that got no HTTP response; any other value is the real HTTP status,
        /// including 2xx on a failure.
        /// </summary>
        public long Status { get; private set; }
        public string Error { get; private set; }
        /// <summary>
        /// Null when the server sent no string code, which AccountErrors reads as "no clean answer"
        /// for a 5xx status.
        /// </summary>
        public string Code { get; private set; }
        public JObject Details { get; private set; }

        /// <summary>
        /// The top-level field name for a validation error, or <c>null</c>.
        /// A pure pass-through of <c>Details["field"]</c> with no fallback so
        /// the UI can branch on it.
        /// </summary>
        public string Field => Details?["field"]?.Type == JTokenType.String ? (string)Details["field"] : null;

        /// <summary>
        /// No HTTP response arrived at all. UI must show an offline/retry
        /// message, NEVER "wrong password".
        /// </summary>
        public bool IsNetworkError => !Ok && Status == 0;

        /// <summary>
        /// Data may be default even on success, for a 204 or a null data field.
        /// </summary>
        public static ApiResult<T> Success(long _status, T _data) => new()
        {
            Ok = true, Status = _status, Data = _data,
        };

        /// <summary>
        /// Code and Details stay null unless the server sent them, so callers must not assume
        /// either is set on failure.
        /// </summary>
        public static ApiResult<T> Fail(long _status, string _error,
                                        string _code = null, JObject _details = null) => new()
        {
            Ok = false, Status = _status, Error = _error, Code = _code, Details = _details,
        };
    }
}
