using System;
using System.IO;

namespace chronicle
{
    // The drain flag file the host sets and the state file the server writes
    // for the host to read.
    public static class ServerDrain
    {
        public const string FLAG_FILE = "/tmp/chronicle-drain";
        public const string STATE_FILE = "/tmp/chronicle-state";
        public const double POLL_SECONDS = 1.0;

        public const string FLAG_LINE = "[Server] drain flag seen";
        public const string DRAINED_LINE = "[Server] drained, staying up until the image update";
        public const string POOL_DRAIN_LINE = "[Server] the pool drained this idle server, staying up until SIGTERM";

        public const string STATE_BOOTING = "booting";
        public const string STATE_IDLE = "idle";
        public const string STATE_IN_MATCH = "in_match";
        public const string STATE_DRAINED = "drained";

        public const string TEMP_SUFFIX = ".tmp";

        public static bool PollDue(double _last, double _now, double _interval = POLL_SECONDS)
        {
            // Greater-or-equal means exactly one interval is due: last 10 with now 11 gives true.
            return _now - _last >= _interval;
        }

        // The state word the host reads: "booting", "idle", "in_match" or
        // "drained"; an exiting server has no word and the caller skips the write.
        public static string StateValue(ServerState _s)
        {
            switch (_s)
            {
                case ServerState.Booting: return STATE_BOOTING;
                case ServerState.Idle: return STATE_IDLE;
                // Starting, Running and Ending all read as in_match to the host.
                case ServerState.Starting: return STATE_IN_MATCH;
                case ServerState.Running: return STATE_IN_MATCH;
                case ServerState.Ending: return STATE_IN_MATCH;
                case ServerState.Drained: return STATE_DRAINED;
                case ServerState.Exiting: return null;
            }
            throw new ArgumentOutOfRangeException("_s", _s, "no drain state word");
        }

        // One whole-file replace: a temp file beside the destination, then a
        // rename over it, so a concurrent reader sees either the old word or the
        // new one and never a mix.
        public static void WriteState(string _path, string _value)
        {
            string temp = _path + TEMP_SUFFIX;
            File.WriteAllText(temp, _value);
            // File.Move does not overwrite an existing file, so an existing destination goes
            // through File.Replace.
            if (File.Exists(_path))
            {
                File.Replace(temp, _path, null);
            }
            else
            {
                File.Move(temp, _path);
            }
        }

        // A changed value is due at once; a value whose last write failed is
        // retried at most once per poll interval.
        public static bool StateWriteDue(string _value, string _written,
            string _failed, double _lastTry, double _now)
        {
            // A null word (Exiting) is never due, and a word already written is never rewritten.
            if (_value == null || _value == _written) { return false; }
            // A word different from the one that failed is written at once, without waiting out
            // the retry interval.
            if (_value != _failed) { return true; }
            return PollDue(_lastTry, _now, POLL_SECONDS);
        }

        // WriteState with the failure as a value rather than a thrown exception.
        // A failed write removes the state file.
        public static bool TryWriteState(string _path, string _value, out string _error)
        {
            try
            {
                WriteState(_path, _value);
                _error = null;
                return true;
            }
            catch (Exception e)
            {
                _error = e.Message;
                try
                {
                    // The file is removed so the host finds no word rather than a stale one. A
                    // failed delete is ignored, and the write error is the one returned.
                    File.Delete(_path);
                }
                catch (Exception) { }
                return false;
            }
        }
    }
}
