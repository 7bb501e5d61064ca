/*
 * Defines a spell that places a wall of a chosen width and element at the caster's spell spawn
 * point. Slot 1 sets the width, slot 2 the element and slot 3 the temperature. CalcValues derives
 * mana from the slot-1 level, and a thermal status from temperature and width. Cast spawns the
 * wall, InitSkillInteraction stretches it and sets its element, and OnCollisionEnter removes it
 * once a unit touches it.
 */
using System.Collections.Generic;
using Fusion;
using UnityEngine;

namespace chronicle
{
    public class SkillDefintion_CreateShape_Wall : SkillDefinition
    {
        public const int TEMPERATURE_FIRE_LEVEL = 2;

        public SkillDefintion_CreateShape_Wall(int _id, Category _category) : base(_id, "gameMode.chronicle.skills.createShape_wall.name", "gameMode.chronicle.skills.createShape_wall.description", ChronicleContent.Icon(i => i.skills.createShape_wall),
            new List<SkillParameter> { new SkillParameterSingle((int)GameMode_withChronicle.PerkID.GiveShape_Wall, 1, 1f, 0f, 1, int.MaxValue, SlotRenderer.Size), GameMode_withChronicle.makeSkillParam_Water(2), GameMode_withChronicle.makeSkillParam_Fire(3), GameMode_withChronicle.skillParameter_concentration, GameMode_withChronicle.skillParameter_wisdom },
            new List<UnlockCondition> { new Condition_PerkLevel((int)GameMode_withChronicle.PerkID.GiveShape_Wall, 1) }, _category)
        { }

        public override CooldownCategory cooldownCategory => CooldownCategory.Spell;

        public override SkillCategory categories => SkillCategory.Spell;

        public override Skill CreateSkill(Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null) =>
            new Skill_CreateShape_Wall(this, _perksDict, _slotValues, _id);

        public class Skill_CreateShape_Wall  : Skill
        {
            public float size { get; private set; }
            public float force { get; private set; }
            public float temperature { get; private set; }
            public ElementType element { get; private set; }
            public StatusApplication statusApplication { get; private set; }

            public Skill_CreateShape_Wall(SkillDefinition _definition, Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null) : base(_definition, _perksDict, _slotValues, _id)
            {
                CalcValues();
                GenerateNetworked();
            }

            protected override void CalcValues()
            {
                lifetime    = 10f;
                // Mana depends only on the slot-1 level, not on element or temperature.
                manaLedger  = SkillLedgers.WallMana(slotLevels[1]);
                // Width is the raw slot value with no centimetre scaling, so 3 makes the wall
                // three times its prefab width.
                size        = slotValues[1];
                element     = (ElementType)slotValues[2];
                temperature = slotValues[3];
                // A thermal factor of 1 is used, with the wall's width as the size input.
                statusApplication = ThermalMath.Build(slotLevels[3], ElementProperties.GetElement(element).group, ThermalMath.ThermalPower(temperature, slotValues[1], 1f));
            }

            public override void Cast(UnitBase _caster)
            {
                // The body's rotation is used instead of the eyes', so the wall's facing ignores
                // whether the caster looks up or down.
                SkillManager.SpawnSkill(SkillManager.Instance.skill_createShape_wall, _caster, this, _caster.GetSpellSpawnPoint().position, _caster.transform.rotation);
            }

            public override void InitSkillInteraction(GameObject _go, SkillInteraction _si)
            {
                Rigidbody rigidbody = _go.GetComponent<Rigidbody>();
                rigidbody.AddForce(_go.transform.forward * force, ForceMode.VelocityChange);
                // Only the x axis is scaled, so the wall widens while its height and depth keep
                // the prefab's size.
                _go.transform.localScale = new Vector3(size, 1.0f, 1.0f);
                _go.GetComponent<ElementMaterial>().Element = element;
            }

            public override Ledger XpLedger(Dictionary<int, PerkState> _perks, XpContext _context) =>
                XpLedgers.Wall(XpUse.Slot(this, 1, _perks), XpUse.Slot(this, 2, _perks), slotLevels[3], XpUse.Slot(this, 3, _perks));

            public override void OnCollisionEnter(PlayerRef? _caster, GameObject _skill, Collision _collision)
            {
                UnitBase victim = _collision.gameObject.GetComponentInParent<UnitBase>();
                // Contacts with anything other than a unit leave the wall in place; it is
                // destroyed only when a unit touches it.
                if (victim != null)
                    ChronicleObject.DestroyChronicleObject(_skill);
            }

        }
    }
}
