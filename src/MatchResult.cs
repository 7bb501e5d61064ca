namespace chronicle
{
/// <summary>
/// End-of-match result: the stats kind, both team scores, the outcome and the
/// per-player stats, with a compact int-array wire form for the network.
/// </summary>
public sealed class MatchResult
{
    /// <summary>Wire version of <see cref="ToWire"/> the payload is encoded with. Version 1 packs seven
    /// ints per player: id, team, kills, deaths, assists, goals and own goals. Version 2 packs five: the
    /// id, three ints of paired shorts (team/own goals, kills/deaths, assists/goals) and the damage. The
    /// decoder reads both.</summary>
    public const int WIRE_VERSION = 2;
    public const int WIRE_VERSION_1 = 1;

    // version, kind, redScore, blueScore, draw, winnerId, winnerTeam
    private const int HEADER = 7;

    // id, team, kills, deaths, assists, goals, ownGoals
    private const int PER_PLAYER_1 = 7;

    // id, team|ownGoals, kills|deaths, assists|goals, damage
    private const int PER_PLAYER = 5;

    public MatchStatsKind kind;
    public int redScore;
    public int blueScore;
    public MatchOutcome outcome;

    public readonly System.Collections.Generic.List<(int id, PlayerMatchStats stats)> players =
        new System.Collections.Generic.List<(int, PlayerMatchStats)>();

    public static MatchResult From(
        MatchStatsKind _kind,
        System.Collections.Generic.IEnumerable<(int id, PlayerMatchStats stats)> _players,
        int _redScore,
        int _blueScore)
    {
        var result = new MatchResult { kind = _kind, redScore = _redScore, blueScore = _blueScore };
        if (_players != null) {
            result.players.AddRange(_players);
        }
        // The outcome is derived from the same table the pane shows, with no local player (-1).
        result.outcome = MatchStatsTable.Outcome(
            _kind, MatchStatsTable.Build(_kind, result.players, -1, _redScore, _blueScore));
        return result;
    }

    public static bool TryFromWire(int[] _wire, out MatchResult _result)
    {
        _result = null;
        if (_wire == null || _wire.Length < HEADER) {
            return false;
        }
        // Any other version yields 0 and is rejected; the body must also be a whole number of
        // player records.
        int perPlayer = _wire[0] == WIRE_VERSION ? PER_PLAYER
            : _wire[0] == WIRE_VERSION_1 ? PER_PLAYER_1 : 0;
        if (perPlayer == 0 || (_wire.Length - HEADER) % perPlayer != 0) {
            return false;
        }
        // Unknown stats kinds are rejected rather than cast.
        if (_wire[1] != (int)MatchStatsKind.Arena && _wire[1] != (int)MatchStatsKind.Football) {
            return false;
        }
        var result = new MatchResult {
            kind = (MatchStatsKind)_wire[1],
            redScore = _wire[2],
            blueScore = _wire[3],
            outcome = new MatchOutcome(_wire[4] != 0, _wire[5], _wire[6])
        };
        for (int i = HEADER; i < _wire.Length; i += perPlayer) {
            if (perPlayer == PER_PLAYER) {
                result.players.Add((_wire[i], new PlayerMatchStats {
                    team = (byte)Low(_wire[i + 1]), ownGoals = High(_wire[i + 1]),
                    kills = Low(_wire[i + 2]), deaths = High(_wire[i + 2]),
                    assists = Low(_wire[i + 3]), goals = High(_wire[i + 3]),
                    damage = _wire[i + 4]
                }));
            } else {
                // Version 1 values are narrowed to the stats fields' types, so out-of-range ints
                // wrap.
                result.players.Add((_wire[i], new PlayerMatchStats {
                    team = (byte)_wire[i + 1], kills = (short)_wire[i + 2],
                    deaths = (short)_wire[i + 3], assists = (short)_wire[i + 4],
                    goals = (short)_wire[i + 5], ownGoals = (short)_wire[i + 6]
                }));
            }
        }
        _result = result;
        return true;
    }

    // Two shorts per int: the low half unsigned, the high half keeps its sign.
    private static int Pack(short _low, short _high) => (ushort)_low | (_high << 16);

    private static short Low(int _packed) => unchecked((short)(_packed & 0xFFFF));

    /// <summary>
    /// The arithmetic shift restores the high short's sign.
    /// </summary>
    private static short High(int _packed) => unchecked((short)(_packed >> 16));

    public System.Collections.Generic.List<MatchStatsGroup> Groups(int _localId) =>
        MatchStatsTable.Build(kind, players, _localId, redScore, blueScore);

    public int[] ToWire()
    {
        // Always writes version 2; version 1 is only ever read.
        var wire = new int[HEADER + players.Count * PER_PLAYER];
        wire[0] = WIRE_VERSION;
        wire[1] = (int)kind;
        wire[2] = redScore;
        wire[3] = blueScore;
        wire[4] = outcome.draw ? 1 : 0;
        wire[5] = outcome.winnerId;
        wire[6] = outcome.winnerTeam;
        for (int i = 0; i < players.Count; i++) {
            int o = HEADER + i * PER_PLAYER;
            (int id, PlayerMatchStats s) = players[i];
            wire[o] = id;
            wire[o + 1] = Pack(s.team, s.ownGoals);
            wire[o + 2] = Pack(s.kills, s.deaths);
            wire[o + 3] = Pack(s.assists, s.goals);
            // Damage takes a full int because it outgrows a short.
            wire[o + 4] = s.damage;
        }
        return wire;
    }
}
}
