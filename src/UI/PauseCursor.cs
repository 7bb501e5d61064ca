namespace chronicle.UI {
    /// <summary>
    /// Who puts the cursor away when the pause overlay goes, for ANY reason.
    ///
    /// The rule it holds: the cursor is freed only while the overlay's buttons
    /// show, and it is remembered so it is put back - once, when the overlay
    /// goes, and not while another menu is open.
    /// </summary>
    public sealed class PauseCursor {
        private bool held;

        /// <summary>
        /// The cursor state to apply this frame, or null to leave it alone.
        /// </summary>
        public bool? Step(bool _buttonsShow, bool _menuOpen) {
            // Each frame the overlay buttons show, the cursor is claimed as freed; the flag is
            // what lets the later put-back happen once.
            if (_buttonsShow) {
                held = true;
                return true;
            }
            if (!held) return null;          // nothing to put back
            held = false;
            // The put-back is dropped, not deferred, when a menu is open, so that menu keeps the
            // cursor it needs.
            return _menuOpen ? null : false;
        }

        public bool Held => held;
    }
}
