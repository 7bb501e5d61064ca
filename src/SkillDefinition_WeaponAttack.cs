using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
	// a swing with the weapon in hand. heavy and light are two skills over the same swing,
	// each with its own modifier here and its own bands below.
	//
	// the held facts live in the resolved weapon the skill is handed at cast: a swing
	// with no weapon is refused.
	public abstract class SkillDefintion_WeaponAttack : SkillDefinition
	{
		public const int SOUL_LEVEL = 1;

		// how much effort the swing puts into the attack. it is the one axis these two
		// skills differ by.
		public AttackModifier modifier { get; private set; }

		/// <summary>
		/// both swings unlock on perk 20 at level 1
		/// </summary>
		protected SkillDefintion_WeaponAttack(int _id, string _name, string _description, Texture2D _icon, AttackModifier _modifier, Category _category, params SkillParameterPassive[] _ownPassives)
			: base(_id, _name, _description, _icon, Parameters(_ownPassives), new List<UnlockCondition> { new Condition_PerkLevel(20, 1) }, _category)
		{
			modifier = _modifier;
		}

		// the two swings share one list, plus whatever passives a swing brings of its own
		private static List<SkillParameter> Parameters(SkillParameterPassive[] _ownPassives)
		{
			List<SkillParameter> parameters = new List<SkillParameter>
			{
				// dexterity is the speed dial
				new SkillParameterSingle(11, 3, 1f, 0f, 1, int.MaxValue, SlotRenderer.Speed, null),
				GameMode_withChronicle.skillParameter_strength,
				GameMode_withChronicle.skillParameter_endurance,
				GameMode_withChronicle.skillParameter_broadTraining,
				GameMode_withChronicle.skillParameter_orcishBrutality
			};

			// null when a caller passes no array, as the heavy swing does
			if (_ownPassives != null) parameters.AddRange(_ownPassives);

			return parameters;
		}

		public override CooldownCategory cooldownCategory { get { return CooldownCategory.Melee; } }

		/// <summary>
		/// the heavy or light category follows the modifier alone
		/// </summary>
		public override SkillCategory categories { get { return SkillCategory.Physical | SkillCategory.Weapon | (modifier.heavy ? SkillCategory.Heavy : SkillCategory.Light); } }

		public override Skill CreateSkill(Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null)
		{
			return new Skill_WeaponAttack(this, _perksDict, _slotValues, _id);
		}

		/// <summary>
		/// two shared instances. a skill reads only the heavy flag off them
		/// </summary>
		public static readonly AttackModifier MODIFIER_LIGHT = new AttackModifier(false);
		public static readonly AttackModifier MODIFIER_HEAVY = new AttackModifier(true);

		// how much effort the swing puts in. the damage line and the stamina line of the
		// ledger both read it off
		public class AttackModifier
		{
			public bool heavy { get; private set; }

			public AttackModifier(bool _heavy)
			{
				heavy = _heavy;
			}
		}

		public class Skill_WeaponAttack : Skill
		{
			public const int SLOT_DEXTERITY = 3;

			// the weapon the last resolve read off
			public WeaponInfo weapon { get; private set; }
			public bool heavy { get; private set; }

			// how long the swing takes. it follows the weapon, and dexterity shortens it.
			public float swingDuration { get; private set; }

			// the damage the swing lands with the weapon it holds
			public float totalDamage { get; private set; }

			public Skill_WeaponAttack(SkillDefinition _definition, Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null)
				: base(_definition, _perksDict, _slotValues, _id)
			{
				// called here so the networked state is generated from values already worked out
				CalcValues();
				GenerateNetworked();
			}

			protected override void CalcValues()
			{
				// a definition that is not a weapon attack falls back to the light swing
				AttackModifier mod = (definition as SkillDefintion_WeaponAttack)?.modifier ?? SkillDefintion_WeaponAttack.MODIFIER_LIGHT;
				heavy = mod.heavy;

				// a swing costs no mana. the weapon's own costs start from the default weapon and are
				// rebuilt from the one the swing holds in PrepareCast
				manaLedger = Ledger.Mana(0f);
				// starting from the default weapon leaves weapon set from construction on, before
				// any weapon is held
				Resolve(WeaponCatalog.GetDefault());
			}

			public override void PrepareCast(UnitBase _caster)
			{
				// no weapon, and no swing to send. CanCast refuses that a moment from now, and until
				// then the weapon the last resolve read off stands
				WeaponInfo weapon = _caster.GetCurrentWeapon();
				// returns before Resolve, so the swing keeps the last weapon it read and its
				// duration
				if (weapon == null)
				return;

				Resolve(weapon);
				// overrides the raw duration Resolve set with the one the caster's perks give
				swingDuration = EffectiveDuration(_caster.perksDict);
				lifetime = swingDuration;
			}

			public override bool CanCast(UnitBase _caster)
			{
				return _caster.GetCurrentWeapon() != null;
			}

			public override void Cast(UnitBase _caster)
			{
				// the weapon is the one PrepareCast last resolved, so PrepareCast must run before
				// Cast
				_caster.StartAttack(weapon, heavy, swingDuration);

				// the buff on the weapon this swing strikes with gives the element and the status it bites with
				WeaponBuffNetworked buff = _caster.GetWeaponBuff(weapon.axisStep);
				LedgerResult damage = ResolveLedger(WeaponAttackMath.DamageLedger(weapon, heavy, WeaponBuffResolver.Element(buff)), _caster.perksDict);
				// the status is scaled as for the weapon buff skill that laid it, not by this skill's own id
				StatusApplication bite = DamageLedgers.ScaleStatusFor((int)GameMode_withChronicle.SkillID.WeaponBuff, WeaponBuffResolver.Status(buff), _caster.perksDict);
				swingXp = XpCharge.Arm(XpLedger(_caster.perksDict, XpContext.None));

				// a status with no definition is not carried
				List<StatusApplication> bites = new List<StatusApplication>();
				// a defId of 0 stands for no status, and is left out
				if (bite.defId != 0) bites.Add(bite);

				// the swing's window, from the tick it is cast for as long as the swing lasts
				int opens = GameMode.CurrentTick;
				// the window is at least one tick long, however short the swing
				_caster.OpenSwing(new MeleeSwing(this, weapon, opens, opens + Mathf.Max(1, GameMode.TimeToTicks(swingDuration)), damage, bites, damage.total));
			}

			public override SkillDescriptionData GenerateDescriptionData()
			{
				// both factors run from 1, so taking 1 leaves the gain. a factor of 1.25 shows as
				// +25 %
				float swingSpeed = WeaponAttackMath.DexterityFactor(slotLevels[SLOT_DEXTERITY]) - 1f;
				float stamina = WeaponAttackMath.StaminaFactor(slotLevels[SLOT_DEXTERITY]) - 1f;

				return new SkillDescriptionData
				(
					new List<SkillDescriptionDataEntry>(),

					new List<SkillDescriptionDataEntry>
					{
						new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.swingSpeed"), "+" + EvraRex.Format.FloatToString(swingSpeed*100f, 0) + " %"),
						new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.staminaPerSwing"), "+" + EvraRex.Format.FloatToString(stamina*100f, 0) + " %")
					},

					new List<SkillDescriptionDataEntry>()
				);
			}

			public void GrantHitXP(UnitBase _caster, WeaponInfo _weapon, float _damageDealt)
			{
				// a hit for zero or less reports no activity
				if (_damageDealt <= 0f) return;

				// melee for every swing, and the weapon's own mastery where the weapon has one
				_caster.ReportActivity(Activity.MeleeDamage, _damageDealt);

				// null for a weapon with no mastery, which then reports melee only
				Activity? mastery = SoulWeapons.MasteryOf(_weapon.axisStep);
				if (mastery.HasValue) _caster.ReportActivity(mastery.Value, _damageDealt);
			}

			public XpCharge swingXp { get; private set; }

			public override Ledger XpLedger(Dictionary<int, PerkState> _perks, XpContext _context) { return XpLedgers.WeaponAttack(XpUse.Slot(this, SLOT_DEXTERITY, _perks)); }

			// the xp armed at cast, paid when the swing hits an enemy
			public void PaySwingHit(UnitBase _caster) { _caster.PayXp(this, swingXp, XpTrigger.EnemyHit); }

			// a swing that never landed pays nothing
			public void ExpireSwingXp() { swingXp?.Expire(); }

			/// <summary>
			/// the one way in from outside to re-read a weapon
			/// </summary>
			public void ResolveFor(WeaponInfo _weapon) { Resolve(_weapon); }

			void Resolve(WeaponInfo _weapon)
			{
				weapon = _weapon;

				// dexterity at the level the bar holds this slot at. it feeds both the swing and its
				// stamina line, so they move together
				int level = slotLevels[SLOT_DEXTERITY];

				// the swing's own duration line, which the cooldown is priced off
				durationLedger = WeaponAttackMath.DurationLedger(weapon, heavy, level);
				// the raw total, before perks. PrepareCast replaces it with the effective duration
				swingDuration = durationLedger.rawTotal;
				globalCooldownLedger = WeaponAttackMath.GlobalCooldownLedger(durationLedger);
				lifetime = swingDuration;

				staminaLedger = WeaponAttackMath.StaminaLedger(weapon, heavy, level);
				totalDamage = WeaponAttackMath.Damage(weapon, heavy);

				// the damage the weapon hits for, with no element
				damageLedger = WeaponAttackMath.DamageLedger(weapon, heavy, ElementType.None);
			}
		}
	}

	// the swing at full effort
	public class SkillDefintion_WeaponAttack_Heavy : SkillDefintion_WeaponAttack
	{
		public SkillDefintion_WeaponAttack_Heavy(int _id, Category _category) : base
		(
			_id,
			"gameMode.chronicle.skills.weaponAttack_heavy.name",
			"gameMode.chronicle.skills.weaponAttack_heavy.description",
			ChronicleContent.Icon(delegate (IconManager i) { return IconManager.PickIcon(i.skills.weaponAttack_heavy, i.perks.attributes.strength); }),
			MODIFIER_HEAVY,
			_category
		)
		{ }
	}

	// the swing at a reduced effort
	public class SkillDefintion_WeaponAttack_Light : SkillDefintion_WeaponAttack
	{
		public SkillDefintion_WeaponAttack_Light(int _id, Category _category) : base
		(
			_id,
			"gameMode.chronicle.skills.weaponAttack_light.name",
			"gameMode.chronicle.skills.weaponAttack_light.description",
			ChronicleContent.Icon(delegate (IconManager i) { return IconManager.PickIcon(i.skills.weaponAttack_light, i.perks.attributes.dexterity); }),
			MODIFIER_LIGHT,
			_category,

			// its own passive, which the heavy swing does not have
			GameMode_withChronicle.skillParameter_steadyHand
		)
		{ }
	}
}
