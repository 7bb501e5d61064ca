namespace chronicle.UI
{
    /// <summary>
    /// What a single Escape does to the research dossier. Knowing where the
    /// pilot arrived lets the nav stack unwind the way they expect - straight
    /// back to the perks list, or out entirely when they came from a notification.
    /// </summary>
    public static class ResearchEscape
    {
        /// <param name="_trailCount">Length of the open-to-open history trail.</param>
        /// <param name="_origin">Where the dossier was first opened from.</param>
        public static ResearchEscapeStep Decide(int _trailCount, ResearchOrigin _origin)
        {
            // An empty or negative trail means there is nowhere to go back to, so the dossier
            // closes.
            if (_trailCount <= 0) return ResearchEscapeStep.Close;
            // Two or more entries always step back, whatever the origin.
            if (_trailCount > 1) return ResearchEscapeStep.Back;

            // With a single trail entry left, the step depends on the origin.
            switch (_origin)
            {
                case ResearchOrigin.Perks:
                    return ResearchEscapeStep.ReturnToPerks;
                case ResearchOrigin.Notification:
                    return ResearchEscapeStep.Close;
                // Origins other than Perks and Notification step back even at the last entry.
                default:
                    return ResearchEscapeStep.Back;
            }
        }
    }
}
