using System;
using System.Collections.Generic;

namespace chronicle
{
    // The reservation windows heartbeat responses offered, as the match server
    // holds them: a userId to a deadline. A player is reserved while now is
    // inside the window.
    //
    // Calls may come from different threads, so every access is under one gate.
    public sealed class ReservationInbox
    {
        // A window is capped at 60s, so a stray payload can never hold a slot
        // for long.
        public const double MAX_SECONDS_LEFT = 60.0;

        /// <summary>
        /// Ignored when the id is null, the seconds are NaN or not positive, or now is not finite.
        /// For example, now 100 with 90 s left gives a deadline of 160, because the window is
        /// capped at 60.
        /// </summary>
        public void Offer(string _userId, double _secondsLeft, double _now)
        {
            if (_userId == null) { return; }
            // a zero or negative rest is not a window
            if (double.IsNaN(_secondsLeft) || _secondsLeft <= 0.0) { return; }
            if (double.IsNaN(_now) || double.IsInfinity(_now)) { return; }
            double deadline = _now + Math.Min(_secondsLeft, MAX_SECONDS_LEFT);
            lock (gate)
            {
                // an explicit offer supersedes a queued decline
                declines.Remove(_userId);
                Entry held;
                if (reservations.TryGetValue(_userId, out held))
                {
                    // re-offers extend, they do not shorten
                    if (deadline > held.deadline) { held.deadline = deadline; }
                }
                else
                {
                    reservations[_userId] = new Entry { deadline = deadline };
                }
            }
        }

        public void Decline(string _userId)
        {
            if (_userId == null) { return; }
            lock (gate)
            {
                reservations.Remove(_userId);
                if (!declines.Contains(_userId)) { declines.Add(_userId); }
            }
        }

        public void Clear()
        {
            lock (gate)
            {
                reservations.Clear();
                declines.Clear();
            }
        }

        public bool IsReserved(string _userId, double _now)
        {
            if (_userId == null) { return false; }
            lock (gate)
            {
                Entry held;
                // Strict less-than means the window is over at its deadline exactly, which matches
                // Drain's at-or-past lapse.
                return reservations.TryGetValue(_userId, out held) && _now < held.deadline;
            }
        }

        // Settles the ledger: windows at or past their deadline are dropped,
        // every open window whose deadline moved past the last one sent is
        // passed to _reserve with its seconds left (ordinal id order), then
        // every queued decline to _decline. Returns how many were passed on.
        public int Drain(double _now, Action<string, double> _reserve, Action<string> _decline)
        {
            List<Tuple<string, double>> offers = null;
            List<string> finished = null;
            List<string> declineIds = null;
            lock (gate)
            {
                List<string> lapsed = null;
                foreach (KeyValuePair<string, Entry> pair in reservations)
                {
                    if (_now >= pair.Value.deadline)
                    {
                        if (lapsed == null) { lapsed = new List<string>(); }
                        lapsed.Add(pair.Key);
                    }
                    else if (double.IsNaN(pair.Value.delivered) || pair.Value.deadline > pair.Value.delivered)
                    {
                        // NaN means the window was never handed on. A window is handed on again
                        // only when a re-offer pushed its deadline later. For example, a window
                        // sent with deadline 160 is resent once it is extended to 170.
                        pair.Value.delivered = pair.Value.deadline;
                        if (offers == null) { offers = new List<Tuple<string, double>>(); }
                        // Seconds left are measured at drain time, not at offer time.
                        offers.Add(new Tuple<string, double>(pair.Key, pair.Value.deadline - _now));
                    }
                }
                if (lapsed != null)
                {
                    foreach (string userId in lapsed) { reservations.Remove(userId); }
                }
                if (declines.Count > 0)
                {
                    // The declines are copied and cleared, so each decline is handed on by exactly
                    // one drain.
                    declineIds = new List<string>(declines);
                    declines.Clear();
                }
            }
            // The callbacks run after the gate is released, so code outside the class never runs
            // while the gate is held.
            int delivered = 0;
            // ordinal sort so the send order is stable
            if (offers != null)
            {
                offers.Sort((a, b) => string.CompareOrdinal(a.Item1, b.Item1));
                foreach (Tuple<string, double> offer in offers)
                {
                    if (_reserve != null) { _reserve(offer.Item1, offer.Item2); }
                    // This counts even when _reserve is null, so the return value reflects entries
                    // settled, not callbacks made.
                    delivered++;
                }
            }
            if (declineIds != null)
            {
                foreach (string userId in declineIds)
                {
                    if (_decline != null) { _decline(userId); }
                    delivered++;
                }
            }
            return delivered;
        }

        readonly object gate = new object();
        readonly Dictionary<string, Entry> reservations = new Dictionary<string, Entry>();
        // declines queue beside the offers and are emptied by every drain
        readonly List<string> declines = new List<string>();

        sealed class Entry
        {
            public double deadline;
            /// <summary>
            /// NaN marks a window that no drain has handed on yet.
            /// </summary>
            public double delivered = double.NaN;
        }
    }
}
