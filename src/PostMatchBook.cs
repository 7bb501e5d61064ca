/*
 * Tracks where each player, by id, stands after a match and turns that into a single outcome. A
 * seat is either a vote (an option index of zero or more), CONTINUING or ON_SCORE. Add, Continue,
 * Vote and BackToScores move players between these seats. Decide reads them until it settles, and
 * from then on returns the same outcome on every call.
 */
namespace chronicle;

using System.Collections.Generic;
using System.Linq;

public sealed class PostMatchBook
{
    public const sbyte ON_SCORE = -2;
    public const sbyte CONTINUING = -1;

    private readonly Dictionary<int, sbyte> seats_ = new Dictionary<int, sbyte>();
    private readonly int optionCount_;
    private readonly int deadlineTick_;
    private readonly int? hostId_;
    private bool hostEnded_;
    private PostMatchOutcome decided_;

    public PostMatchBook(int _optionCount, int _deadlineTick, int? _hostId)
    {
        optionCount_ = _optionCount;
        deadlineTick_ = _deadlineTick;
        hostId_ = _hostId;
    }

    public IEnumerable<int> Players => seats_.Keys;
    /// <summary>
    /// Adding a player who is already seated resets their seat.
    /// </summary>
    public void Add(int _playerId, bool _joinedDuringPhase) => seats_[_playerId] = _joinedDuringPhase ? CONTINUING : ON_SCORE;
    public void Remove(int _playerId) => seats_.Remove(_playerId);

    // `CONTINUING`, never `ON_SCORE` - a change of mind after going home must un-send them.
    public bool Continue(int _playerId)
    {
        if (!seats_.ContainsKey(_playerId))
            return false;
        seats_[_playerId] = CONTINUING;
        return true;
    }

    public bool Vote(int _playerId, int _option)
    {
        if (!seats_.ContainsKey(_playerId))
            return false;
        // Rejects option indices outside 0 to optionCount_ - 1 and leaves the seat unchanged.
        if (_option < 0 || _option >= optionCount_)
            return false;
        seats_[_playerId] = (sbyte)_option;
        return true;
    }

    public bool BackToScores(int _playerId)
    {
        if (!seats_.ContainsKey(_playerId))
            return false;
        seats_[_playerId] = ON_SCORE;
        return true;
    }

    public void HostEnds() => hostEnded_ = true;

    /// <summary>
    /// Unknown players read as ON_SCORE, so Decide treats a host without a seat as gone.
    /// </summary>
    public sbyte SeatOf(int _playerId) => seats_.TryGetValue(_playerId, out var seat) ? seat : ON_SCORE;
    public IEnumerable<int> Votes() => seats_.Values.Where(s => s >= 0).Select(s => (int)s);

    public PostMatchOutcome Decide(int _nowTick)
    {
        if (decided_ != null)
            return decided_;
        // CONTINUING seats do not count as settled. Only a vote from every seated player ends the
        // wait before the deadline.
        var settled = seats_.Count > 0 && seats_.Values.All(s => s >= 0);
        // Pending results are not cached, so later calls check the seats again.
        if (!hostEnded_ && _nowTick < deadlineTick_ && !settled)
            return new PostMatchOutcome { kind = PostMatchOutcomeKind.Pending };

        var outcome = new PostMatchOutcome();
        bool hostLeft = hostEnded_ || (hostId_.HasValue && SeatOf(hostId_.Value) == ON_SCORE);
        bool nobodyContinues = hostLeft || !seats_.Values.Any(s => s != ON_SCORE);
        // Example: host 1 votes, player 2 is on the scores and player 3 continues. Past the
        // deadline this gives Continue, with 2 leaving and 1 and 3 continuing. Had the host been
        // on the scores, all three would leave.
        if (hostLeft || nobodyContinues)
        {
            outcome.kind = PostMatchOutcomeKind.EndSession;
            outcome.leavers.AddRange(seats_.Keys);
        }
        else
        {
            outcome.kind = PostMatchOutcomeKind.Continue;
            foreach (var kv in seats_)
                (kv.Value == ON_SCORE ? outcome.leavers : outcome.continuers).Add(kv.Key);
        }
        decided_ = outcome;
        return decided_;
    }
}
