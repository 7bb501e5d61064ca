/*
 * Builds the unit's stats once the game mode is known. Spawned runs Setup at once when it is;
 * otherwise it sets pendingSetup, and Render checks each frame, running Setup before base.Render
 * once the mode becomes known. Setup builds a stat dictionary from the config given by
 * ResolveStatsConfig, lets ResolveStats replace it, then seeds vitals, replaces base stats and
 * registers, in that order.
 */
using System;
using System.Collections.Generic;
using Fusion;
using UnityEngine;

namespace chronicle
{
    public class Unit : UnitBase
    {
        [SerializeField] private UnitStatsData statsConfig;

        private bool pendingSetup;

        public string NameLabel => statsConfig != null ? statsConfig.nameLabel : null;

        public override void Spawned()
        {
            base.Spawned();
            name = "Unit [" + Object.Id.Raw + "]";

            if (!IsGameModeKnown())
            {
                // Don't block the network loop; wait for the game mode to be known first.
                pendingSetup = true;
                return;
            }

            Setup();
        }

        public override void Render()
        {
            if (pendingSetup && IsGameModeKnown())
            {
                // Cleared before Setup runs, so later frames do not run Setup again.
                pendingSetup = false;
                Setup();
            }

            base.Render();
        }

        protected virtual UnitStatsData ResolveStatsConfig()
        {
            return statsConfig;
        }

        protected virtual System.Collections.Generic.Dictionary<int, Stat> ResolveStats()
        {
            return null;
        }

        private void Setup()
        {
            var config = ResolveStatsConfig();

            // Each resource starts at half its max; for example, a healthMax of 100 starts health
            // at 50.
            statsDict = Stat.MakeStatDictionary(new List<Stat>
            {
                new StatResourceFixed((int)GameMode_withChronicle.StatID.Health, _min: 0, _max: config.healthMax, _current: config.healthMax / 2),
                new StatScalarFixed((int)GameMode_withChronicle.StatID.HealthReg, config.healthReg),

                new StatResourceFixed((int)GameMode_withChronicle.StatID.Mana, _min: 0, _max: config.manaMax, _current: config.manaMax / 2),
                new StatScalarFixed((int)GameMode_withChronicle.StatID.ManaReg, config.manaReg),

                new StatResourceFixed((int)GameMode_withChronicle.StatID.Stamina, _min: 0, _max: config.staminaMax, _current: config.staminaMax / 2),
                new StatScalarFixed((int)GameMode_withChronicle.StatID.StaminaReg, config.staminaReg),

                new StatScalarFixed((int)GameMode_withChronicle.StatID.Walk_Speed, config.speed_walk),
                new StatScalarFixed((int)GameMode_withChronicle.StatID.Run_Speed, config.speed_run)
            });
            // The base ResolveStats returns null, which keeps the built dictionary; a subclass
            // that returns a dictionary replaces the built one entirely.
            statsDict = ResolveStats() ?? statsDict;

            SeedNetworkedVitals();
            ReplaceBaseStats();
            Register();
        }
    }
}
