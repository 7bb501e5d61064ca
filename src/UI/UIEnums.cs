/*
 * Declares the UI enumerations for account panes, customize groups, fill banner, lobby mode and
 * view, pause overlay, preview framing, rejoin flow, research navigation, resume sound, season
 * info panel, slot visuals, status icons and target cursor. An unassigned value of any of these
 * enums takes its first member.
 */
namespace chronicle.UI
{
    public enum AccountPane
    {
        None,
        Login,
        Create,
        Forgot,
        Busy,
        Unreachable,
    }

    public enum CustomizeGroup
    {
        Head,
        Upper,
        Lower,
    }

    public enum FillBannerState
    {
        Hidden,
        Counting,
        Final,
        Fight,
    }

    public enum LobbyPlayMode
    {
        Host,
        Join,
    }

    public enum LobbyView
    {
        Arena,
        Playground,
        Customize,
        Profile,
    }

    public enum PauseOverlayState
    {
        Hidden,
        Full,
        Resuming,
    }

    public enum PreviewFramingMode
    {
        WholeBody,
        BodyPart,
    }

    /// <summary>
    /// The rejoin stages include an offer, joining and the outcomes after it: joined, declined,
    /// gone, failed and closed.
    /// </summary>
    public enum RejoinStage
    {
        Offer,
        Joining,
        Joined,
        Declined,
        Gone,
        JoinFailed,
        Closed,
    }

    public enum RejoinVariant
    {
        Entering,
        SeatHeld,
    }

    public enum ResearchEscapeStep
    {
        Close,
        Back,
        ReturnToPerks,
    }

    public enum ResearchOrigin
    {
        Overview,
        Perks,
        Notification,
    }

    public enum ResumeSound
    {
        None,
        Tick,
        Chime,
    }

    /// <summary>
    /// The season info states give closed, loading, shown and unavailable, matching the loading and
    /// unavailable labels.
    /// </summary>
    public enum SeasonInfoState
    {
        Closed,
        Loading,
        Shown,
        Unavailable,
    }

    /// <summary>
    /// The Flags attribute and power-of-two values let states combine. For example, Toggled plus
    /// Cooldown is 4 + 8 = 12, and None (0) means no flag is set.
    /// </summary>
    [System.Flags]
    public enum SlotVisual
    {
        None = 0,
        Blocked = 1,
        OutOfResource = 2,
        Toggled = 4,
        Cooldown = 8,
    }

    public enum StatusIconKind
    {
        Server,
        Swords,
        Seat,
        Search,
        Globe,
    }

    public enum TargetCursorState
    {
        Hidden,
        Idle,
        Valid,
    }
}
