using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace chronicle
{
    // Public host to public IP: the server's registered address stays numeric,
    // resolved from the operator's host name when no explicit PUBLIC_IP is set.
    public static class PublicAddress
    {
        // Re-check cadence while the public host does not resolve.
        public const double RETRY_SECONDS = 10.0;

        // Safety valve for a lookup that stalls. A timeout is a failed check,
        // not an exit.
        public const double RESOLVE_TIMEOUT_SECONDS = 5.0;

        // The real system lookup.
        public static Task<IPAddress[]> SystemDns(string _host)
        {
            // This can throw at once or return a task that faults later. TryResolve turns both
            // into a failure reason.
            return Dns.GetHostAddressesAsync(_host);
        }

        // The delay behind the safety valve (see RESOLVE_TIMEOUT_SECONDS).
        public static Task Timeout()
        {
            // Each call starts a fresh delay, so every lookup gets its own full 5 s.
            return Task.Delay(TimeSpan.FromSeconds(RESOLVE_TIMEOUT_SECONDS));
        }

        // What the startup log line says when an explicit PUBLIC_IP overrides
        // the host: the host is named but not resolved. null when there is no
        // override to report.
        public static string OverrideLine(ServerSettings _s)
        {
            if (_s == null || _s.publicIpOverride == null || _s.publicHost == null) { return null; }
            return "[Server] PUBLIC_IP " + _s.publicIpOverride + " overrides PUBLIC_HOST " +
                OneLine(_s.publicHost) + ": no lookup";
        }

        // True = _s.publicIp holds the address to register. False = the caller
        // was stopped before an answer came (_stopped checked at the loop top so
        // a process told to quit during an outage exits). Otherwise the loop
        // re-checks after _wait(RETRY_SECONDS) until an answer.
        // An explicit PUBLIC_IP is never looked up, so its override is applied
        // and the call returns at once with no wait.
        public static async Task<bool> Ensure(ServerSettings _s, Resolver _resolver,
            Func<Task> _timeout, Func<double, Task> _wait, Action<string> _error,
            Action<string> _info, Func<bool> _stopped = null, LogState _log = null)
        {
            if (_s == null) { throw new ArgumentNullException("_s"); }
            // When neither value is set, publicIp becomes null and the call still returns true.
            if (_s.publicIpOverride != null || _s.publicHost == null)
            {
                _s.publicIp = _s.publicIpOverride;
                return true;
            }
            // a prior run's resolution never substitutes for this one's lookup
            _s.publicIp = null;
            // Without a caller-supplied LogState, every Ensure call logs as if it were the first.
            LogState log = _log ?? new LogState();
            while (true)
            {
                // This is checked only between passes. A stop that arrives during a wait takes
                // effect after that wait ends.
                if (_stopped != null && _stopped()) { return false; }
                Tuple<string, string> answer = await TryResolve(_s.publicHost, _resolver, _timeout);
                string ip = answer.Item1;
                string reason = answer.Item2;
                if (ip != null)
                {
                    _s.publicIp = ip;
                    // Logging rules: a success after a failure logs "resolves again", and a first
                    // or changed IP logs "resolved to". The same IP as last time logs nothing.
                    if (log.failing)
                    {
                        _info?.Invoke("[Server] PUBLIC_HOST " + OneLine(_s.publicHost) + " resolves again: " + ip);
                    }
                    else if (ip != log.lastIp)
                    {
                        _info?.Invoke("[Server] PUBLIC_HOST " + OneLine(_s.publicHost) + " resolved to " + ip);
                    }
                    log.failing = false;
                    log.lastIp = ip;
                    return true;
                }
                // The error is logged once per outage. Later failures stay silent until a success
                // clears failing.
                if (!log.failing)
                {
                    log.failing = true;
                    _error?.Invoke("[Server] PUBLIC_HOST " + OneLine(_s.publicHost) + " did not resolve (" + reason +
                        "): not registering yet, retrying every " +
                        RETRY_SECONDS.ToString(CultureInfo.InvariantCulture) + " s");
                }
                await _wait(RETRY_SECONDS);
            }
        }

        // One lookup, its failure text a value instead of a thrown (then
        // possibly unobserved) exception; a lookup still running when the
        // safety valve fires is left to finish in the background. ip null
        // means the check failed this pass and the second item says why.
        static async Task<Tuple<string, string>> TryResolve(string _host, Resolver _resolver,
            Func<Task> _timeout)
        {
            Task<IPAddress[]> lookup;
            // A resolver that throws synchronously becomes a failure reason rather than an
            // exception out of Ensure.
            try { lookup = _resolver(_host); }
            catch (Exception e) { return new Tuple<string, string>(null, e.Message); }
            if (lookup == null) { return new Tuple<string, string>(null, "no answer"); }
            // A null _timeout means no safety valve, so the lookup is awaited however long it
            // takes.
            Task late = _timeout != null ? _timeout() : null;
            if (late != null && await Task.WhenAny(lookup, late) != lookup)
            {
                // This observes a late fault, so an abandoned lookup does not raise an unobserved
                // task exception.
                lookup.ContinueWith(_t => _t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                return new Tuple<string, string>(null, "timed out after " +
                    RESOLVE_TIMEOUT_SECONDS.ToString(CultureInfo.InvariantCulture) + " s");
            }
            try
            {
                string ip = FirstIPv4(await lookup);
                return ip != null
                    ? new Tuple<string, string>(ip, null)
                    : new Tuple<string, string>(null, "no IPv4 (A) record");
            }
            catch (Exception e)
            {
                SocketException se = e as SocketException;
                // Socket failures report their error code name; other failures report their
                // message.
                return new Tuple<string, string>(null, se == null ? e.Message : se.SocketErrorCode.ToString());
            }
        }

        static string OneLine(string _value)
        {
            // Escaping CR and LF keeps a host value from splitting one log line into several.
            return _value == null ? null : _value.Replace("\r", "\\r").Replace("\n", "\\n");
        }

        // Host to addresses; may throw.
        public delegate Task<IPAddress[]> Resolver(string _host);

        // IPv4 only: the register wire carries an IPv4 address.
        public static bool IsIPv4Literal(string _value)
        {
            if (string.IsNullOrEmpty(_value)) { return false; }
            // IPAddress.TryParse alone also accepts short forms such as "10.1", so exactly four
            // dotted parts are required first.
            string[] octets = _value.Split('.');
            if (octets.Length != 4) { return false; }
            foreach (string octet in octets)
            {
                int parsed;
                // NumberStyles.None rejects signs and whitespace, so "+1" and " 1" fail. Each part
                // must be 1 to 3 digits and at most 255.
                if (octet.Length == 0 || octet.Length > 3 ||
                    !int.TryParse(octet, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) ||
                    parsed > 255)
                {
                    return false;
                }
            }
            IPAddress ignored;
            return IPAddress.TryParse(_value, out ignored) &&
                ignored.AddressFamily == AddressFamily.InterNetwork;
        }

        public static string FirstIPv4(IEnumerable<IPAddress> _addresses)
        {
            if (_addresses == null) { return null; }
            foreach (IPAddress address in _addresses)
            {
                // The first IPv4 address in the given order wins, and IPv6 entries are skipped.
                // The method returns null when there is no IPv4 address.
                if (address != null && address.AddressFamily == AddressFamily.InterNetwork)
                {
                    return address.ToString();
                }
            }
            return null;
        }

        // Carried between Ensure calls so a still-failing or unchanged lookup
        // is not logged again.
        public sealed class LogState
        {
            public bool failing;
            public string lastIp;
        }
    }
}
