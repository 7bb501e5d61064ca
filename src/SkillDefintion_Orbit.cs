/*
 * Holds objects in orbit around the caster as a toggle spell whose mana bill follows what is held.
 * Toggling on passes the caster's telekinesis slot level to SetOrbitOn, and toggling off passes 0.
 * Gather checks orbitOn before each carry. While orbit is on, upkeep is drawn only when orbitCount
 * is above zero, and UpkeepLedger prices it from the live count and mass. A fixed one-object,
 * one-kilogram ledger serves the display and AllLedgers. Each arriving object pays experience by
 * its mass through OnObjectJoined.
 */
using System.Collections.Generic;
using EvraRex;
using UnityEngine;

namespace chronicle
{
    // Objects circling the caster. Upkeep scales with how many objects are held and how much they weigh.

    public class SkillDefintion_Orbit: SkillDefinition
    {
        public const int TELEKINESIS_LEVEL = 3;

        /// <summary>
        /// The spell unlocks at level 3 of perk 3000, which matches TELEKINESIS_LEVEL.
        /// </summary>
        public SkillDefintion_Orbit( int _id, Category _category ) : base( _id, "gameMode.chronicle.skills.orbit.name", "gameMode.chronicle.skills.orbit.description", ChronicleContent.Icon(i => IconManager.PickIcon(i.skills.orbit, i.skills.levitate)), _parameters: new List<SkillParameter> { GameMode_withChronicle.makeSkillParam_Telekinesis( SlotRenderer.Mass) , GameMode_withChronicle.skillParameter_wisdom, GameMode_withChronicle.skillParameter_resolve}, _unlockRequirements: new List<UnlockCondition> { new Condition_PerkLevel(3000, 3) }, _category )
        { }

        public override CooldownCategory cooldownCategory => CooldownCategory.Spell;
        public override SkillCategory categories => SkillCategory.Spell | SkillCategory.Toggle | SkillCategory.Telekinesis;

        public override Skill CreateSkill( Dictionary< int, PerkState > _perksDict, Dictionary< int, int > _slotValues, string _id = null )
        {
            return new Skill_Orbit( this, _perksDict, _slotValues, _id );
        }
        public class Skill_Orbit : Skill
        {
            public Skill_Orbit( SkillDefinition _definition, Dictionary< int, PerkState > _perksDict, Dictionary< int, int > _slotValues, string _id = null ) 
            : base( _definition, _perksDict, _slotValues, _id ) 
            { GenerateNetworked(); }

            /// <summary>
            /// Toggling on costs no mana up front. All spending is the upkeep, billed through
            /// UpkeepLedger.
            /// </summary>
            protected override void CalcValues()
            {
                lifetime = 0f;
                manaLedger = Ledger.Mana(0f);
            }

            public override bool isToggle => true;
            /// <summary>
            /// This is a display figure priced at slotLevels[2] for one object of 1 kg. It is not
            /// the live bill, which uses the caster's perk-resolved slot level.
            /// </summary>
            public override float upkeep_mana => TelekinesisMath.OrbitUpkeepLedger(1, 1f, slotLevels[2]).rawTotal; // one-object, 1kg unit for display
            protected override Ledger CategoryCooldownLedger() { return TelekinesisMath.LiftCategoryCooldownLedger(); }
            // The live bill: the held count and mass at the caster's slot level.
            public override Ledger UpkeepLedger(UnitBase _caster)
            {
                // Without a caster or a telekinesis component there is nothing held, so the bill
                // is zero.
                if (_caster == null || _caster.telekinesis == null) return Ledger.Mana(0f);
                // The count and the mass are read at call time, so every object that joins or
                // leaves changes the next charge.
                return TelekinesisMath.OrbitUpkeepLedger(_caster.telekinesis.orbitCount, _caster.telekinesis.orbitMass, TelekinesisMath.SlotLevel(this, _caster.perksDict));
            }
            public override IEnumerable<Ledger> AllLedgers()
            {
                foreach (var b in base.AllLedgers()) yield return b;
                yield return TelekinesisMath.OrbitUpkeepLedger(1, 1f, slotLevels[2]); // 1 object, 1kg — the per-interval unit
            }

            // A use is priced by the carried mass.
            public override Ledger XpLedger(Dictionary<int, PerkState> _perks, XpContext _context)
            { return XpLedgers.Orbit(XpUse.Moved(this, _context.mass, _perks)); }

            // Per arriving object.
            public void OnObjectJoined(UnitBase _caster, float _mass)
            { _caster.PayXp(this, XpCharge.Arm(XpLedger(_caster.perksDict, XpContext.Moved(_mass, false))), XpTrigger.Moved); }

            public override SkillDescriptionData GenerateDescriptionData()
            {
                // The per-object line passes mass 0 and the per-kg line passes count 0. Each one
                // isolates a single term of the same upkeep ledger, resolved with the display
                // perks.
                int level = slotLevels[2];
                var infoList = new List<SkillDescriptionDataEntry>
                {
                    new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.orbitSlots"), $"{TelekinesisMath.MagazineSize(level)}"),
                    new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.rotation"), $"{90f} °/s"),
                    new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.manaPerObject"), EvraRex.Format.FloatToString(ResolveLedger(TelekinesisMath.OrbitUpkeepLedger(1, 0f, level), Skill.displayPerks).total, 2) + " /s"),
                    new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.manaPerKg"), EvraRex.Format.FloatToString(ResolveLedger(TelekinesisMath.OrbitUpkeepLedger(0, 1f, level), Skill.displayPerks).total, 2) + " /s"),
                };
                return new SkillDescriptionData(GenerateDescriptionData_UseInfo(), infoList);
            }

            // Upkeep draws while anything is in orbit.
            public override bool IsUpkeepActive( UnitBase _caster )
                => _caster.telekinesis != null && _caster.telekinesis.orbitCount > 0;
            /// <summary>
            /// The slot level given here is read once at toggle-on.
            /// </summary>
            public override void OnToggleOn( UnitBase _caster )
            {
                if (_caster.telekinesis != null) _caster.telekinesis.SetOrbitOn(true, TelekinesisMath.SlotLevel(this, _caster.perksDict));
            }
            /// <summary>
            /// Level 0 goes with the off state. The upkeep stops drawing once orbitCount reaches
            /// zero.
            /// </summary>
            public override void OnToggleOff( UnitBase _caster )
            {
                if (_caster.telekinesis != null) _caster.telekinesis.SetOrbitOn(false, 0);
            }
        }
    }
}
