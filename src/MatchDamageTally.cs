using System.Collections.Generic;

namespace chronicle
{
/// <summary>
/// Damage a player has dealt over the match, keyed by player id. Pure: no
/// engine access and no clock, so a re-simulation yields the same numbers.
/// </summary>
public sealed class MatchDamageTally
{
    private readonly Dictionary<int, float> dealt = new Dictionary<int, float>();

    // Self-damage and non-positive amounts are ignored; otherwise yields the
    // attacker's new rounded total.
    public bool Add(int? _attacker, int _victim, float _amount, out int _total)
    {
        _total = 0;
        // The negated comparison also rejects NaN amounts.
        if (_attacker == null || _attacker.Value == _victim || !(_amount > 0f)) {
            return false;
        }
        // A missing attacker starts from 0.
        dealt.TryGetValue(_attacker.Value, out float sum);
        sum += _amount;
        dealt[_attacker.Value] = sum;
        _total = Round(sum);
        return true;
    }

    public int Of(int _player) => dealt.TryGetValue(_player, out float sum) ? Round(sum) : 0;

    public float DealtOf(int _player) => dealt.TryGetValue(_player, out float sum) ? sum : 0f;

    /// <summary>
    /// Non-positive sums are dropped, so a seeded player keeps any earlier total.
    /// </summary>
    public void Seed(int _player, float _sum)
    {
        if (_sum > 0f) {
            dealt[_player] = _sum;
        }
    }

    public void Forget(int _player) => dealt.Remove(_player);

    // Half away from zero, so local and replayed computation cannot straddle a .5.
    private static int Round(float _sum)
    {
        double value = System.Math.Round((double)_sum, System.MidpointRounding.AwayFromZero);
        // Saturates rather than overflowing on a huge sum.
        return value >= int.MaxValue ? int.MaxValue : (int)value;
    }
}
}
