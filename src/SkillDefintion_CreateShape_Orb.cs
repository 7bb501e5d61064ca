/*
 * Defines a spell that launches a scaled orb carrying an element from the caster's spell spawn
 * point. Slot 1 sets size, slot 2 the element, slot 3 the launch speed and slot 4 the temperature.
 * CalcValues turns these into mana, cooldown and blunt damage ledgers plus a thermal status, once,
 * in the constructor. Cast spawns the object through SkillManager, InitSkillInteraction scales it
 * and pushes it forward, and OnCollisionEnter queues a hit on any unit struck before destroying
 * the orb.
 */
using System.Collections.Generic;
using Fusion;
using UnityEngine;

namespace chronicle
{
    public class SkillDefintion_CreateShape_Orb : SkillDefinition
    {
        /// <summary>
        /// The indices given to the element parameter builders match the slots CalcValues reads: 2
        /// for element, 3 for force and 4 for temperature.
        /// </summary>
        public SkillDefintion_CreateShape_Orb(int _id, Category _category) : base(_id, "gameMode.chronicle.skills.createShape_orb.name", "gameMode.chronicle.skills.createShape_orb.description", ChronicleContent.Icon(i => i.skills.createShape_orb),
            new List<SkillParameter> { new SkillParameterSingle((int)GameMode_withChronicle.PerkID.GiveShape_Orb, 1, 1f, 0f, 1, int.MaxValue, SlotRenderer.Size), GameMode_withChronicle.makeSkillParam_Water(2), GameMode_withChronicle.makeSkillParam_Earth(3), GameMode_withChronicle.makeSkillParam_Fire(4), GameMode_withChronicle.skillParameter_concentration, GameMode_withChronicle.skillParameter_wisdom, GameMode_withChronicle.skillParameter_intelligence },
            new List<UnlockCondition> { new Condition_PerkLevel((int)GameMode_withChronicle.PerkID.GiveShape_Orb, 1) }, _category)
        { }

        public override CooldownCategory cooldownCategory => CooldownCategory.Spell;

        public override SkillCategory categories => SkillCategory.Spell;

        public override Skill CreateSkill(Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null) =>
            new Skill_CreateShape_Orb(this, _perksDict, _slotValues, _id);

        public class Skill_CreateShape_Orb : Skill
        {
            public float size { get; private set; }
            public float force { get; private set; }
            public float temperature { get; private set; }
            public ElementType element { get; private set; }
            public StatusApplication statusApplication { get; private set; }


            public Skill_CreateShape_Orb(SkillDefinition _definition, Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null) : base(_definition, _perksDict, _slotValues, _id)
            {
                CalcValues();
                GenerateNetworked();
            }

            /// <summary>
            /// Each slot level counts from 1, so a base level adds nothing. The fire slot uses its
            /// absolute value, so a negative level adds as much as a positive one. For example,
            /// levels 3, 1, 2 and -2 give 2 + 0 + 1 + 2 = 5.
            /// </summary>
            protected override int categoryIntensity =>
                slotLevels[1] - 1 + (slotLevels[2] - 1) + (slotLevels[3] - 1) + Mathf.Abs(slotLevels[4]);

            protected override void CalcValues()
            {
                lifetime     = 10f;
                // Slot 1 is in centimetres, as the description shows, so a value of 50 gives a
                // uniform scale of 0.5.
                size         = 0.01f * slotValues[1];
                element      = (ElementType)slotValues[2];
                // Launch speed starts at 17 and adds 3 per point of slot 3, so a value of 2 gives
                // 23 m/s.
                force        = 17f + slotValues[3] * 3f;
                temperature  = slotValues[4];

                manaLedger           = SkillLedgers.CreateShapeMana(slotValues[1], slotLevels[1], slotLevels[2], slotLevels[3], slotLevels[4], element);
                globalCooldownLedger = SkillLedgers.CreateShapeGlobalCooldown(0.025f, slotLevels[1], slotLevels[2], slotLevels[3], slotLevels[4], element);
                damageLedger         = SkillLedgers.CreateShapeDamage(slotValues[1], element, LedgerTag.Blunt);
                // Temperature and the slot-1 size feed the thermal power with a factor of 2,
                // against 0.67 for the thorn and 1 for the wall. The fire slot level and the
                // element's group go into Build alongside it.
                statusApplication    = ThermalMath.Build(slotLevels[4], ElementProperties.GetElement(element).group, ThermalMath.ThermalPower(temperature, slotValues[1], 2f));
            }

            public override void Cast(UnitBase _caster)
            {
                // The orb spawns with the eyes' rotation, so its forward axis, which the push
                // below uses, is the caster's view direction.
                SkillManager.SpawnSkill(SkillManager.Instance.skill_createShape_orb, _caster, this, _caster.GetSpellSpawnPoint().position, _caster.eyes.transform.rotation);
            }

            public override void InitSkillInteraction(GameObject _go, SkillInteraction _si)
            {
                _go.transform.localScale = Vector3.one * size;
                _go.GetComponent<ElementMaterial>().Element = element;
                Rigidbody rigidbody = _go.GetComponent<Rigidbody>();
                // VelocityChange gives the orb force m/s at once, whatever its mass.
                rigidbody.AddForce(_go.transform.forward * force, ForceMode.VelocityChange);
            }

            public override Ledger XpLedger(Dictionary<int, PerkState> _perks, XpContext _context) =>
                XpLedgers.Orb(XpUse.Slot(this, 1, _perks), XpUse.Slot(this, 2, _perks), XpUse.Slot(this, 3, _perks), slotLevels[4], XpUse.Slot(this, 4, _perks));


            public override void OnCollisionEnter(PlayerRef? _caster, GameObject _skill, Collision _collision)
            {
                UnitBase victim = _collision.gameObject.GetComponentInParent<UnitBase>();
                // The unit is looked up through the struck object's parents, so hits on child
                // colliders count. The status is scaled by hitModifiers at the moment of impact.
                if (victim != null)
                    GameMode.QueueTickAction(victim, SkillEffect.OfHit(null, hitDamage, new List<StatusApplication> { DamageLedgers.ScaleStatus(statusApplication, hitModifiers, definition.categories) }), _caster);
                // The orb is destroyed on every collision, whether or not it hit a unit.
                ChronicleObject.DestroyChronicleObject(_skill);
            }

            public override IEnumerable<Ledger> AllLedgers()
            {
                foreach (var ledger in base.AllLedgers()) yield return ledger;
                // The heat tick ledger is appended to the base set, so anything enumerating
                // AllLedgers also sees the thermal part.
                yield return Skill.HeatTickLedger(statusApplication);
            }

            public override SkillDescriptionData GenerateDescriptionData()
            {
                var effectInfo = new List<SkillDescriptionDataEntry>
                {
                    new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.size"),        $"{(int)slotValues[1]} cm"),
                    new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.element"),     ElementProperties.GetName(element)),
                    new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.force"),       $"{force} m/s"),
                    new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.temperature"), $"{temperature}°")
                };

                // The panel scales damage and status by the modifiers of displayPerks, not by the
                // hitModifiers used on impact, so its numbers follow displayPerks.
                ModifierSet playerMods = ModifiersFor(displayPerks);
                var damageInfo = GenerateDescriptionData_DamageInfo(ResolveLedger(damageLedger, displayPerks));
                // The status info is given both lists, so its rows go next to the effect and
                // damage entries built here.
                GenerateDescriptionData_StatusInfo(DamageLedgers.ScaleStatus(statusApplication, playerMods, definition.categories), effectInfo, damageInfo);

                return new SkillDescriptionData(GenerateDescriptionData_UseInfo(), effectInfo, damageInfo);
            }
        }
    }
}
