namespace chronicle
{
    /// <summary>
    /// Label keys for the singleplayer menu (docs/architecture/ui.md §3). The
    /// implementations read them; tests read them; translators find them all in
    /// one place. Strings here are keys, never words.
    /// </summary>
    public static class SingleplayerLabels
    {
        /// <summary>Main menu's singleplayer entry.</summary>
        public const string MAIN_ENTRY = "menu.main.singleplayer";

        // -- The slot screen --------------------------------------------------

        public const string TITLE = "menu.singleplayer.title";
        /// <summary>
        /// These are keys for LabelManager lookup, not display text; changing one breaks the match
        /// with the translation tables.
        /// </summary>
        public const string BACK = "menu.singleplayer.back";
        /// <summary>
        /// Same key as SingleplayerSaves.SLOT_NAME_KEY; the two must stay equal.
        /// </summary>
        public const string SLOT_NAME = "menu.singleplayer.slot.name";
        public const string SLOT_NEW = "menu.singleplayer.slot.new";
        public const string SLOT_EMPTY = "menu.singleplayer.slot.empty";
        public const string SLOT_LOAD = "menu.singleplayer.slot.load";
        public const string SLOT_DELETE = "menu.singleplayer.slot.delete";
        public const string SLOT_DAMAGED = "menu.singleplayer.slot.damaged";
        public const string SLOT_DAMAGED_TEXT = "menu.singleplayer.slot.damagedText";
        /// <summary>The card headline: how far the slot's character has come.</summary>
        public const string SLOT_PROGRESS = "menu.singleplayer.slot.progress";
        public const string SLOT_PLAY_TIME = "menu.singleplayer.slot.playTime";
        public const string SLOT_LAST_SAVED = "menu.singleplayer.slot.lastSaved";

        // -- Deleting a slot --------------------------------------------------

        public const string DELETE_TITLE = "menu.singleplayer.delete.title";
        /// <summary>The destructive confirmation.</summary>
        public const string DELETE_TEXT = "menu.singleplayer.delete.text";
        public const string DELETE_CONFIRM = "menu.singleplayer.delete.confirm";
        public const string DELETE_CANCEL = "menu.singleplayer.delete.cancel";

        // -- Starting a game --------------------------------------------------

        public const string START_FAILED_TITLE = "menu.singleplayer.startFailed.title";
        public const string START_FAILED_TEXT = "menu.singleplayer.startFailed.text";

        // -- Level select -----------------------------------------------------

        public const string LEVEL_SELECT_TITLE = "menu.singleplayer.levelSelect.title";
        public const string LEVEL_SELECT_CHAPTER = "menu.singleplayer.levelSelect.chapter";
        public const string LEVEL_SELECT_TEST = "menu.singleplayer.levelSelect.test";

        /// <summary>Key helper for level metadata names: menu.singleplayer.level.{scene}.</summary>
        /// <param name="_scene">the level's scene/identity key</param>
        /// <returns>the metadata key for that level</returns>
        public static string LevelKey(string _scene)
        {
            // The scene key is appended unchanged, so "Singleplayer_1_1_1" gives
            // "menu.singleplayer.level.Singleplayer_1_1_1"; an empty scene gives the bare prefix
            // with a trailing dot.
            return "menu.singleplayer.level." + _scene;
        }
        public const string LEVEL_SELECT_MAP = "menu.singleplayer.levelSelect.map";

        public const string LEVEL_SELECT_PLAY = "menu.singleplayer.levelSelect.play";
        public const string LEVEL_SELECT_PREVIOUS = "menu.singleplayer.levelSelect.previous";
        public const string LEVEL_SELECT_NEXT = "menu.singleplayer.levelSelect.next";

        // -- Shared dialog keys ------------------------------------------------

        public const string DIALOG_CONFIRM = "general.dialog.confirm";
        public const string DIALOG_CANCEL  = "general.dialog.cancel";
    }
}
