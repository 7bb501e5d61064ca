/*
 * Carries one snapshot of combat facts as plain fields: range and line of sight, the target's
 * state, which attacks are ready, ammo and stone counts, and mana and nearby-player counts. It
 * also carries a roll value and a tuning object. Tactics code can receive every input in one value
 * instead of querying each source.
 */
namespace chronicle
{
    public struct TacticsInput
    {
        public float distance;
        public bool lineOfSight;
        public bool targetFleeing;
        public bool targetStunned;

        public bool lightReady;
        public bool heavyReady;
        public bool dashReady;
        public bool pullReady;

        public bool levitateReady;
        public bool pushReady;
        public int ammo;
        public int stonesInLevitateBox;
        public bool stoneUnderAim;
        public bool knownStoneCluster;
        public bool orbitOn;
        public bool gatherOn;
        public bool orbitHasRoom;
        public bool stoneNearTarget;
        public bool stoneInPullRange;
        public bool pullPossible;

        /// <summary>
        /// The mana fraction, the count of players within four metres and the second-target flag
        /// describe the wider fight rather than one action.
        /// </summary>
        public float manaFraction;
        public int playersWithin4m;
        public bool hasSecondTarget;

        public float roll01;
        public EnemyTuning tuning;
    }
}
