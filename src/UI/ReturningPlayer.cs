using System.Collections.Generic;

namespace chronicle.UI {
    /// <summary>
    /// Who the resuming line names - the player whose return just ended the
    /// pause - as a pure state tracker.
    /// </summary>
    /// <remarks>
    /// While paused, the names in the world are remembered as the ones already
    /// there; the first name seen once resuming starts that was not among them
    /// is the returning player, and it stays latched until the pause ends.
    /// </remarks>
    public sealed class ReturningPlayer {
        private readonly HashSet<string> waiting = new();
        private string name;
        private bool resuming;

        /// <summary>The name to show.</summary>
        public string Name { get { return name; } }

        /// <summary>Feed once per poll; returns the name to show, or null.</summary>
        public string Step(bool _paused, bool _resuming, IEnumerable<string> _inWorld) {
            if (!_paused) {
                Reset();
                return null;
            }
            // Every non-resuming paused poll rebuilds the set of names present, so only names that
            // turn up after resuming begins can count as returning.
            if (!_resuming) {
                // A paused, not resuming poll forgets the last name.
                resuming = false;
                name = null;
                waiting.Clear();
                if (_inWorld == null) return null;
                foreach (string _name in _inWorld) {
                    if (!string.IsNullOrEmpty(_name)) waiting.Add(_name);
                }
                return null;
            }
            // Once a name is found it is returned unchanged for the rest of the resume count, even
            // if more new names appear.
            if (resuming && name != null) return name; // latched until the feed clears
            resuming = true;
            if (_inWorld == null) return name;
            foreach (string _name in _inWorld) {
                // Empty names are skipped; when no new name is found yet, null is returned and the
                // next poll looks again.
                if (string.IsNullOrEmpty(_name) || waiting.Contains(_name)) continue;
                name = _name;
                break;
            }
            return name;
        }

        public void Reset() {
            waiting.Clear();
            name = null;
            resuming = false;
        }
    }
}
