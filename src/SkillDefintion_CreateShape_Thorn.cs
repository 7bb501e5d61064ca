/*
 * Defines a spell that launches a scaled thorn carrying an element along the caster's view. Slot 1
 * sets size, slot 2 the element, slot 3 the launch speed and slot 4 the temperature. CalcValues
 * derives mana, cooldown and piercing damage ledgers and a thermal status from these, once, during
 * construction. Cast spawns the thorn through SkillManager, InitSkillInteraction sizes it and
 * gives it its starting velocity, and OnCollisionEnter applies a queued hit to any unit struck and
 * then removes the thorn.
 */
using System.Collections.Generic;
using Fusion;
using UnityEngine;

namespace chronicle
{
    public class SkillDefintion_CreateShape_Thorn : SkillDefinition
    {
        public SkillDefintion_CreateShape_Thorn(int _id, Category _category) : base(_id, "gameMode.chronicle.skills.createShape_thorn.name", "gameMode.chronicle.skills.createShape_thorn.description", ChronicleContent.Icon(i => i.skills.createShape_thorn),
            new List<SkillParameter> { new SkillParameterSingle((int)GameMode_withChronicle.PerkID.GiveShape_Thorn, 1, 1f, 0f, 1, int.MaxValue, SlotRenderer.Size), GameMode_withChronicle.makeSkillParam_Water(2), GameMode_withChronicle.makeSkillParam_Earth(3), GameMode_withChronicle.makeSkillParam_Fire(4), GameMode_withChronicle.skillParameter_concentration, GameMode_withChronicle.skillParameter_wisdom, GameMode_withChronicle.skillParameter_intelligence },
            new List<UnlockCondition> { new Condition_PerkLevel((int)GameMode_withChronicle.PerkID.GiveShape_Thorn, 1) }, _category)
        { }

        public override CooldownCategory cooldownCategory => CooldownCategory.Spell;

        public override SkillCategory categories => SkillCategory.Spell;

        public override Skill CreateSkill(Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null) =>
            new Skill_CreateShape_Thorn(this, _perksDict, _slotValues, _id);

        public class Skill_CreateShape_Thorn : Skill
        {
            public float size { get;  private set; }
            public float force { get; private set; }
            public float temperature { get; private set; }
            public ElementType element { get; private set; }
            public StatusApplication statusApplication { get; private set; }


            public Skill_CreateShape_Thorn(SkillDefinition _definition, Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null) : base(_definition, _perksDict, _slotValues, _id)
            {
                CalcValues();
                GenerateNetworked();
            }

            /// <summary>
            /// Base levels of 1 add nothing, and the fire level counts by magnitude, so negative
            /// and positive levels raise intensity alike. For example, levels 2, 2, 1 and -3 give 1
            /// + 1 + 0 + 3 = 5.
            /// </summary>
            protected override int categoryIntensity =>
                slotLevels[1] - 1 + (slotLevels[2] - 1) + (slotLevels[3] - 1) + Mathf.Abs(slotLevels[4]);

            protected override void CalcValues()
            {
                lifetime     = 10f;
                // The slot-1 value is in centimetres, so 20 gives a uniform scale of 0.2.
                size         = 0.01f * slotValues[1];
                element      = (ElementType)slotValues[2];
                // The base launch speed of 17 rises by 3 per point of slot 3, so a value of 4
                // gives 29 m/s.
                force        = 17f + slotValues[3] * 3f;
                temperature  = slotValues[4];

                manaLedger           = SkillLedgers.CreateShapeMana(slotValues[1], slotLevels[1], slotLevels[2], slotLevels[3], slotLevels[4], element);
                globalCooldownLedger = SkillLedgers.CreateShapeGlobalCooldown(0.025f, slotLevels[1], slotLevels[2], slotLevels[3], slotLevels[4], element);
                // This call differs from the orb's only in the Piercing tag.
                damageLedger         = SkillLedgers.CreateShapeDamage(slotValues[1], element, LedgerTag.Piercing);
                // The thermal factor here is 0.67, against the orb's 2, with temperature and
                // slot-1 size as the other inputs.
                statusApplication    = ThermalMath.Build(slotLevels[4], ElementProperties.GetElement(element).group, ThermalMath.ThermalPower(temperature, slotValues[1], 0.67f));
            }

            public override void Cast(UnitBase _caster)
            {
                // Rotating by the eyes makes the spawned thorn's forward axis the view direction,
                // which the push in InitSkillInteraction relies on.
                SkillManager.SpawnSkill(SkillManager.Instance.skill_createShape_thorn, _caster, this, _caster.GetSpellSpawnPoint().position, _caster.eyes.transform.rotation);
            }

            public override void InitSkillInteraction(GameObject _go, SkillInteraction _si)
            {
                _go.transform.localScale = Vector3.one * size;
                _go.GetComponent<ElementMaterial>().Element = element;
                Rigidbody rigidbody = _go.GetComponent<Rigidbody>();
                // VelocityChange applies force as an instant change in speed that ignores the
                // thorn's mass.
                rigidbody.AddForce(_go.transform.forward * force, ForceMode.VelocityChange);
            }

            public override Ledger XpLedger(Dictionary<int, PerkState> _perks, XpContext _context) =>
                XpLedgers.Thorn(XpUse.Slot(this, 1, _perks), XpUse.Slot(this, 2, _perks), XpUse.Slot(this, 3, _perks), slotLevels[4], XpUse.Slot(this, 4, _perks));


            public override void OnCollisionEnter(PlayerRef? _caster, GameObject _skill, Collision _collision)
            {
                UnitBase victim = _collision.gameObject.GetComponentInParent<UnitBase>();
                // Searching the parents catches units whose colliders sit on child objects.
                // hitModifiers scale the status at impact.
                if (victim != null)
                    GameMode.QueueTickAction(victim, SkillEffect.OfHit(null, hitDamage, new List<StatusApplication> { DamageLedgers.ScaleStatus(statusApplication, hitModifiers, definition.categories) }), _caster);
                // The thorn is removed on any collision, even one that hits no unit.
                ChronicleObject.DestroyChronicleObject(_skill);
            }

            public override IEnumerable<Ledger> AllLedgers()
            {
                foreach (var ledger in base.AllLedgers()) yield return ledger;
                // The heat tick ledger follows the base ledgers, so enumeration includes the
                // thermal status.
                yield return Skill.HeatTickLedger(statusApplication);
            }

            public override SkillDescriptionData GenerateDescriptionData()
            {
                var effectInfo = new List<SkillDescriptionDataEntry>
                {
                    new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.size"),       $"{(int)slotValues[1]} cm"),
                    new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.element"),    ElementProperties.GetName(element)),
                    new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.force"),      $"{force} m/s"),
                    new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.temperature"), $"{temperature}°")
                };

                // Damage and status in the panel use the modifiers from displayPerks rather than
                // the hitModifiers applied when the thorn lands.
                ModifierSet playerMods = ModifiersFor(displayPerks);
                var damageInfo = GenerateDescriptionData_DamageInfo(ResolveLedger(damageLedger, displayPerks));
                // The status info receives both lists, so its rows go beside the entries built
                // above.
                GenerateDescriptionData_StatusInfo(DamageLedgers.ScaleStatus(statusApplication, playerMods, definition.categories), effectInfo, damageInfo);

                return new SkillDescriptionData(GenerateDescriptionData_UseInfo(), effectInfo, damageInfo);
            }
        }
    }
}
