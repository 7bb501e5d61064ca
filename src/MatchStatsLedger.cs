using System.Collections.Generic;

namespace chronicle
{
/// <summary>
/// The combat table's attribution, kept pure so the host and its replays reach
/// identical ledgers from identical events: who last hit each victim and when,
/// so a death credits its killer and the attackers within the assist window.
/// </summary>
public sealed class MatchStatsLedger
{
    public const float ASSIST_WINDOW_SECONDS = 10f;

    private readonly Dictionary<int, Dictionary<int, float>> lastHits
        = new Dictionary<int, Dictionary<int, float>>();

    public void RecordDamage(int? _attacker, int _victim, float _amount, float _now)
    {
        // Self-hits and non-positive damage never earn an assist.
        if (_attacker == null || _attacker.Value == _victim || _amount <= 0f) {
            return;
        }
        if (!lastHits.TryGetValue(_victim, out var tally)) {
            tally = new Dictionary<int, float>();
            lastHits.Add(_victim, tally);
        }
        // Only the latest hit per attacker is kept; it alone decides the window.
        tally[_attacker.Value] = _now;
    }

    public readonly struct DeathCredit
    {
        public readonly int? killer;
        public readonly IReadOnlyList<int> assists;

        public DeathCredit(int? _killer, IReadOnlyList<int> _assists)
        {
            killer = _killer;
            assists = _assists;
        }
    }

    /// <summary>
    /// The killer is excluded from the assisters; assists are the other
    /// attackers whose last hit lies within the window, in id order.
    /// </summary>
    public DeathCredit RecordDeath(int _victim, int? _killer, float _now)
    {
        // A self-kill credits no killer, but other recent attackers still get assists.
        int? killer = _killer != null && _killer.Value != _victim ? _killer : null;
        var assists = new List<int>();
        if (lastHits.TryGetValue(_victim, out var tally)) {
            foreach (var hit in tally) {
                if (hit.Key == _victim || (killer != null && hit.Key == killer.Value)) {
                    continue;
                }
                // For example a hit at 5 s counts for a death at 15 s and not at 15.1 s.
                if (_now - hit.Value <= ASSIST_WINDOW_SECONDS) {
                    assists.Add(hit.Key);
                }
            }
            // A death clears the victim's tally so the next life starts with no attackers.
            lastHits.Remove(_victim);
        }
        // Dictionary order is unspecified, so assists are sorted to stay deterministic across
        // replays.
        assists.Sort();
        return new DeathCredit(killer, assists);
    }

    // Every freeze shifts the clock by its length; the stamps shift with it so
    // elapsed time, not held time, carries the window.
    public void Shift(float _seconds)
    {
        foreach (var tally in lastHits.Values) {
            // The keys are copied because assigning into the dictionary while enumerating it
            // throws.
            foreach (int assistor in new List<int>(tally.Keys)) {
                tally[assistor] += _seconds;
            }
        }
    }

    // The victim's own tally is stale history once it respawns.
    public void ForgetVictim(int _victim) => lastHits.Remove(_victim);

    // The player left, so neither its own hits taken nor its hits dealt count.
    public void Forget(int _player)
    {
        lastHits.Remove(_player);
        foreach (var tally in lastHits.Values) {
            tally.Remove(_player);
        }
    }
}
}
