/*
 * The default per-tick simulation order that a game mode can run. It gathers player controllers
 * and reads their input, runs regeneration and status ticks, then runs the actions queued for this
 * tick in a fixed order by kind. Along the way it handles deaths and expired bodies, scans melee
 * hits, runs runs, toggles and telekinesis, ticks interactables, finishes input, and applies
 * player actions last. A separate helper loads default perks and enforces the race gate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Fusion;

namespace chronicle {
    internal class GameMode_helpers {

        // Finds the units whose health reached zero and are due to be handled as dead this tick.
        private static readonly DeathCheck<UnitBase> deaths = new DeathCheck<UnitBase>();

        /// <summary>
        /// Two passes: every controller collects its input before any of them handles it.
        /// </summary>
        private static void Tick_default_readInput(List<PlayerController> _controllers) {
            foreach(var controller in _controllers) {
                if(controller != null) {
                    controller.Manual_CollectInput();
                }
            }

            foreach(var controller in _controllers) {
                if(controller != null) {
                    controller.Manual_HandleInput();
                }
            }
        }

        private static void Tick_default_processInput(List<PlayerController> _controllers) {
            foreach(var controller in _controllers) {
                if(controller != null) {
                    controller.Manual_FinishInput();
                }
            }
        }

         // --- // --- // --- // --- // ---
         // Default

        public static void Tick_default(int _tick, Dictionary<int, List<TickAction>> _actions, float _delta, System.Action<UnitBase, PlayerRef?> _onUnitDeath = null) {
            // Only in-world player units are included. A unit with no PlayerController contributes
            // null, which every later loop skips.
            var controllers = UnitBase.AllUnits.FindAll(u => (u as UnitPlayer) != null && u.InWorld)
                .ConvertAll(u => (u as UnitPlayer))
                .ConvertAll(u => u.GetComponent<PlayerController>());

            Tick_default_readInput(controllers);

            UnitBase.AllUnits.ForEach(u => u.RegenerationTick(_delta));
            UnitBase.AllUnits.ForEach(u => u.StatusTick(_delta));

            // Execute actions for this tick, sorted into one list per kind

            List<TickAction_SkillEffect>   _effects = null;
            List<TickAction_XpCredit>      _xpCredits = null;
            List<TickAction_UnitAction>    _actions_unit = null;
            List<TickAction_ExecuteSkill>  _skillActions = null;
            List<TickAction_Player>        _playerActions = null;

            // Only the entry keyed exactly to _tick is read. With none, the lists stay null and
            // each ?. call below is skipped.
            if(_actions.TryGetValue(_tick, out var action)) {
                _effects      = new List<TickAction_SkillEffect>();
                _actions_unit = new List<TickAction_UnitAction>();
                _skillActions = new List<TickAction_ExecuteSkill>();
                _playerActions= new List<TickAction_Player>();
                _xpCredits    = new List<TickAction_XpCredit>();

                foreach(var e in action) {
                    // An action whose type matches no case goes into no list and is discarded when
                    // the entry is removed.
                    switch(e.type) {
                        case TickActionType.SkillEffect: _effects.Add((TickAction_SkillEffect)e); break;
                        case TickActionType.UnitAction: _actions_unit.Add((TickAction_UnitAction)e); break;
                        case TickActionType.ExecuteSkill: _skillActions.Add((TickAction_ExecuteSkill)e); break;
                        case TickActionType.Player: _playerActions.Add((TickAction_Player)e); break;
                        case TickActionType.XpCredit: _xpCredits.Add((TickAction_XpCredit)e); break;
                    }
                }

                // The entry is removed after sorting, so this tick's actions run at most once.
                _actions.Remove(_tick);
            }

            _effects?.ForEach(e => e.Apply());
            _xpCredits?.ForEach(e => e.Apply()); // xp credits land after the skill effects, in queue order

            // Dead units: a body either stays (keepsBodyOnDeath) or is destroyed right away.
            foreach(var unit in deaths.Due(UnitBase.AllUnits, x => x.GetUnitStat<IStatResource>(1).current, x => x.GetUnitStat<IStatResource>(1).max, x => !x.InWorld)) {
                unit.ClearOnDeath();
                _onUnitDeath?.Invoke(unit, unit.lastHitBy);
                if(unit.keepsBodyOnDeath) unit.MarkDead(); else ChronicleObject.DestroyChronicleObject(unit.gameObject);
            }

            // Bodies whose time is up are destroyed
            foreach(var unit in UnitBase.AllUnits.FindAll(x => x.IsBodyDue())) ChronicleObject.DestroyChronicleObject(unit.gameObject);
            // Unit actions and skill executions run after death handling, so units destroyed above
            // are already gone.
            _actions_unit?.ForEach(e => e.Apply());
            _skillActions?.ForEach(e => e.Apply());

            // Melee hits of this tick, before runs and toggles execute
            MeleeHitScan.Tick(_tick);

            UnitBase.AllUnits.ForEach(u => u.ExecuteRun(_delta));
            UnitBase.AllUnits.ForEach(u => u.ExecuteToggles(_delta));
            UnitBase.AllUnits.ForEach(u => { if(u.InWorld && u.telekinesis != null) u.telekinesis.Tick(_delta); });

            Interactable.TickAll();

            // Input is finished only after all simulation steps of the tick.
            Tick_default_processInput(controllers);

            // Player actions come last, after input has been finished.
            _playerActions?.ForEach(e => e.Apply());
        }
        // --- // --- // --- // --- // ---

        // --- // --- // --- // --- // ---
        // Perk gating

        // Default perks for a loadout: the starting perks are loaded, then the race gate is enforced. Returns the race gate's result.
        public static Dictionary<int, PerkSave> LoadDefaultPerks(Dictionary<int, PerkState> _player, PlayerPerksData _data, int _soulLevel = -1, int _telekinesisLevel = -1, CustomizableRace _playing = CustomizableRace.Human, MatchRulesetType? _ruleset = null, IReadOnlyDictionary<int, int> _raceLevels = null) {
            // The starting perk levels are loaded into _player first, and the race gate then runs
            // on that result. A ruleset that counts as excluded is passed to the gate as a flag.
            // The defaults are -1 for both levels and Human for the race.
            PerkState.LoadUnitPerks(_player, StartingPerks.Levels(_data, _soulLevel, _telekinesisLevel, _playing, _ruleset, _raceLevels));
            return RaceGating.Enforce(_player, _playing, _raceLevels, RaceGating.IsExcludedRuleset(_ruleset));
        }
        // --- // --- // --- // --- // ---
    }
}
