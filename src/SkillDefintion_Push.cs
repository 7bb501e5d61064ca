using System;
using System.Collections.Generic;
using Fusion;
using UnityEngine;

namespace chronicle
{
	// chronicle push. aim with the reticle and what is under it is flung. with nothing aimed at,
	// the rune that has been up longest in the orbit is flung instead.
	public class SkillDefintion_Push : SkillDefinition
	{
		/// <summary>
		/// the telekinesis level the unlock below asks of perk 3000 before push can be taken
		/// </summary>
		public const int TELEKINESIS_LEVEL = 1;

		public override CooldownCategory cooldownCategory { get { return CooldownCategory.Spell; } }
		public override SkillCategory categories { get { return SkillCategory.Spell | SkillCategory.Telekinesis; } }

		public SkillDefintion_Push(int _id, Category _category) : base
		(
			_id,
			"gameMode.chronicle.skills.push.name",
			"gameMode.chronicle.skills.push.description",
			ChronicleContent.Icon(delegate (IconManager i) { return i.skills.push; }),
			new List<SkillParameter>
			{
				GameMode_withChronicle.makeSkillParam_Telekinesis(SlotRenderer.Speed),
				GameMode_withChronicle.skillParameter_concentration,
				GameMode_withChronicle.skillParameter_wisdom,
				GameMode_withChronicle.skillParameter_intelligence,
				GameMode_withChronicle.skillParameter_resolve
			},
			new List<UnlockCondition>
			{ new Condition_PerkLevel(3000, TELEKINESIS_LEVEL) },
			_category
		)
		{ }

		/// <summary>
		/// each slot gets its own skill instance over this one shared definition
		/// </summary>
		public override Skill CreateSkill(Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null)
		{
			return new Skill_Push(this, _perksDict, _slotValues, _id);
		}

		public class Skill_Push : Skill
		{
			// what this cast will fling. the runes under the reticle, or, once nothing is being
			// aimed at, the oldest one still in the orbit
			PushSelection selection;

			// every rune the cast will fling
			readonly List<Interactable> toFire = new List<Interactable>();

			// the tick the mana was quoted on, so the quote is only trusted on that same tick
			int preparedTick = -1;

			public Skill_Push(SkillDefinition _definition, Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null)
				: base(_definition, _perksDict, _slotValues, _id)
			{
				GenerateNetworked();
			}

			protected override void CalcValues()
			{
				// priced for a 1 kg rune, the lightest this skill prices anywhere, until
				// PrepareCast quotes what is actually selected
				lifetime = 0.1f;
				manaLedger = TelekinesisMath.PushManaLedger(1f, slotLevels[2]);
				damageLedger = TelekinesisMath.PushImpactLedger(1f);
			}

			/// <summary>
			/// static so a price can be quoted without a skill instance. mass is in kg and level is
			/// the slot 2 level
			/// </summary>
			public static Ledger CastPrice(float _mass, int _level)
			{
				return TelekinesisMath.PushManaLedger(_mass, _level);
			}

			public static Ledger CastImpact(float _mass)
			{
				return TelekinesisMath.PushImpactLedger(_mass);
			}

			Ledger BaseManaLedger()
			{
				return TelekinesisMath.PushManaLedger(1f, slotLevels[2]);
			}

			string ManaRow(LedgerTag _tag)
			{
				return EvraRex.Format.FloatToString(ResolvedLine(TelekinesisMath.PushManaLedger(1f, slotLevels[2]), _tag, displayPerks), 2);
			}

			// the physical damage a rune this mass would fling, folded through the whole ledger
			float PhysicalAt(float _mass)
			{
				// only the physical lines are summed, so anything else the ledger adds does not
				// show in the range
				float total = 0f;

				foreach (LedgerLine line in ResolveLedger(TelekinesisMath.PushImpactLedger(_mass), displayPerks).lines)
				if (LedgerTags.GroupOf(line.tag) == LedgerGroup.Physical)
				total += line.final;

				return total;
			}

			// the damage range of what can be flung, lightest to heaviest. with no range above the
			// lightest it is just the flat impact
			List<SkillDescriptionDataEntry> DamageRangeInfo(float _maxMass)
			{
				// the lightest rune priced. with a max mass of 1 kg or less there is no range to
				// show
				float low = 1f;

				if (_maxMass <= low)
				return GenerateDescriptionData_DamageInfo(EffectiveDamage(displayPerks));

				List<SkillDescriptionDataEntry> entries = new List<SkillDescriptionDataEntry>();

				entries.Add
				(new SkillDescriptionDataEntry
				(LabelManager.Translate("general.skill.descriptionData.dmgInfo.physical"),
				LabelManager.Translate("general.skill.descriptionData.format.damageRange", new Dictionary<string, string>
				{ { "low", EvraRex.Format.FloatToString(PhysicalAt(low), 1) },
				{ "high", EvraRex.Format.FloatToString(PhysicalAt(_maxMass), 1) },
				{ "massLow", EvraRex.Format.FloatToString(low, 1) },
				{ "massHigh", EvraRex.Format.FloatToString(_maxMass, 1) } }),
				IconManager.Instance.perks.@base.mana));

				return entries;
			}

			public override SkillDescriptionData GenerateDescriptionData()
			{
				int level = slotLevels[2];
				// the same slot 2 level the mana is priced at
				float maxMass = TelekinesisMath.MassAt(level);

				List<SkillDescriptionDataEntry> eInfo = new List<SkillDescriptionDataEntry>
				{
					new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.maxMass"), string.Format("{0} kg", maxMass)),
					new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.speed"), string.Format("{0} m/s", TelekinesisMath.PushSpeed(level))),
					new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.manaBase"), ManaRow(LedgerTag.Cast)),
					new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.manaPerKg"), ManaRow(LedgerTag.Weight))
				};

				// the homing flight, and what the marksman takes off the cost
				int hunter = TelekinesisMath.HunterLevel(displayPerks);

				if (hunter > 0)
				{
					eInfo.Add(new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.markRange"), EvraRex.Format.FloatToString(HunterBalance.Range(hunter), 1) + " m"));
					eInfo.Add(new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.steering"), EvraRex.Format.FloatToString(HunterBalance.Cone(hunter), 0) + "° at " + EvraRex.Format.FloatToString(HunterBalance.Rate(hunter), 0) + "°/s"));
				}

				int marksman = TelekinesisMath.MarksmanLevel(displayPerks);

				if (marksman > 0)
				{
					eInfo.Add(new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.refund"), EvraRex.Format.FloatToString(MarksmanBalance.Percent(marksman), 0) + "%"));
				}

				return new SkillDescriptionData
				(
					GenerateDescriptionData_UseInfo(),
					eInfo,
					DamageRangeInfo(maxMass)
				);
			}
			/// <summary>
			/// the xp follows the mass moved and whether the throw served a mark
			/// </summary>
			public override Ledger XpLedger(Dictionary<int, PerkState> _perks, XpContext _context) { return XpLedgers.Push(XpUse.Moved(this, _context.mass, _perks), _context.atMark); }

			// the quote uses the same figures the cast will take, so what is shown is what is charged
			public override void PrepareCast(UnitBase _caster)
			{
				// a caster without a runner quotes live and has no such tick
				if (_caster.Runner != null)
					preparedTick = (int)_caster.Runner.Tick;

				// the selection comes before the price, because the mass read next depends on the
				// selection and on the toFire list ComputeSelection fills
				selection = ComputeSelection(_caster);
				manaLedger = CastPrice(TotalSelectedMass(_caster), slotLevels[2]);
			}

			float TotalSelectedMass(UnitBase _caster)
			{
				return SelectedMass(_caster, selection);
			}

			// what one selection weighs, on its own
			float SelectedMass(UnitBase _caster, PushSelection _selection)
			{
				// an orbit selection weighs only the oldest rune, never the whole orbit
				if (_selection == PushSelection.OrbitOldest)
				{
					Interactable parked = _caster.telekinesis != null ? _caster.telekinesis.PeekOldestOrbit() : null;
					return parked != null ? parked.mass : 0f;
				}

				float total = 0f;
				// toFire is only the area pick, already filtered by the last ComputeSelection
				if (_selection == PushSelection.Area)
				foreach (Interactable target in toFire) total += target.mass;
				return total;
			}

			public override bool CanCast(UnitBase _caster)
			{
				// a quote carried past the tick it was taken on falls back to the base rate
				if (_caster.Runner != null && (Tick)preparedTick != _caster.Runner.Tick)
				manaLedger = BaseManaLedger();

				// this refills toFire but leaves the prepared selection as it stands
				return ComputeSelection(_caster) != PushSelection.Nothing;
			}

			// recheck mana and stamina against what the cast would charge now, so a cast the character
			// can no longer pay is refused
			public override SlotReason MissingResource(UnitBase _caster)
			{
				PushSelection pick = ComputeSelection(_caster);

				// with nothing selected, the lightest rune is priced
				Ledger need = CastPrice(pick == PushSelection.Nothing ? 1f : SelectedMass(_caster, pick), slotLevels[2]);
				// resolved with the caster's own perks rather than the display perks, so it
				// matches what the cast would take
				float mana = ResolveLedger(need, _caster.perksDict).total;
				float stamina = ResolveLedger(staminaLedger, _caster.perksDict).total;

				// stat 3 is held against the mana need and stat 5 against the stamina need
				return SlotReasons.Resource
				(_caster.GetUnitStat<IStatResource>(3).current,
				mana,
				_caster.GetUnitStat<IStatResource>(5).current,
				stamina
				);
			}

			public override SlotReason RefuseReason(UnitBase _caster)
			{
				// nothing under the reticle and nothing in the orbit that can be flung
				return CanCast(_caster) ? SlotReason.None : SlotReason.NoTarget;
			}

			// what is under the reticle first, then what has been up the longest; a rune that will not
			// take the force stays up
			PushSelection ComputeSelection(UnitBase _caster)
			{
				// toFire is shared by pricing, checks and the cast, so it is emptied before every
				// collect
				toFire.Clear();
				TelekinesisArea.Collect(_caster, toFire);

				// runes that refuse force or are in no state to fire are dropped before counting,
				// so they never make an area pick
				toFire.RemoveAll(delegate (Interactable i) { return !i.Allows(InteractionTypes.Force) || !TelekinesisRules.IsFireable(i.state); });

				int parked = _caster.telekinesis != null ? _caster.telekinesis.orbitCount : 0;
				PushSelection pick = TelekinesisRules.SelectPush(toFire.Count, parked);

				// SelectPush sees only counts. a full orbit does not mean the oldest rune will
				// take the force, so that is checked here
				if (pick == PushSelection.OrbitOldest)
				{
					Interactable oldest = _caster.telekinesis.PeekOldestOrbit();
					if (oldest == null || !oldest.Allows(InteractionTypes.Force)) pick = PushSelection.Nothing;
				}

				return pick;
			}

			// a push counts as a cast once something has been fired, which Cast records itself
			public override bool notesCastInTryCast => false;

			// whatever was under the reticle is what gets thrown. otherwise the oldest rune in the orbit
			// goes. with neither, the cast was already refused in CanCast
			public override void Cast(UnitBase _caster)
			{
				// a rune taken out of the orbit that fails to fire must be released, or it would
				// be neither in orbit nor flung
				bool fromOrbit = false;

				if (selection == PushSelection.OrbitOldest)
				{
					// the oldest rune leaves the orbit. if it will not take the push it is dropped below
					toFire.Clear();
					// Take removes the rune from the orbit, where pricing only peeked at it
					Interactable oldest = _caster.telekinesis.TakeOldestOrbit();
					if (oldest != null) toFire.Add(oldest);
					fromOrbit = true;
				}

				// the speed of the level read here, when the cast fires
				int level = TelekinesisMath.SlotLevel(this, _caster.perksDict);
				// every rune that is thrown is thrown on the same line, along the caster's aim
				Vector3 dir = _caster.eyes.forward * TelekinesisMath.PushSpeed(level);
				// five seconds on from the current tick, turned into ticks off the runner's delta
				// time. at a delta of 1/60 s that is 300 ticks
				int firedTick = (int)_caster.Runner.Tick + TelekinesisMath.SecondsToTicks(5f, _caster.Runner.DeltaTime);

				// hunter. the live mark, if any, which every rune thrown by this cast homes on
				int hunter = TelekinesisMath.HunterLevel(_caster.perksDict);
				NetworkId mark = hunter > 0 && _caster.telekinesis != null
					? _caster.telekinesis.LiveMark(_caster.Runner.Tick)
					: default(NetworkId);
				// kept for the xp below, which pays on whether the throw served a mark
				bool markServed = mark.IsValid;

				// the cost as charged, shared out over the runes by their mass
				EffectiveCost(_caster.perksDict, out float priceBase, out float _);
				float totalMass = 0f;
				// the divisor for each rune's share. with nothing in toFire the loop below never
				// runs, so a zero total is never divided by
				foreach (Interactable target in toFire) totalMass += target.mass;

				// the marksman's refund, so each rune flies on what was spent on it
				int marksman = TelekinesisMath.MarksmanLevel(_caster.perksDict);
				float refund = MarksmanBalance.Refund(marksman);

				// what the hit is worth, for the payout below, is the heaviest rune that flew
				float hardest = -1f;

				foreach (Interactable target in toFire)
				{
					LedgerResult impact = ResolveLedger(CastImpact(target.mass), _caster.perksDict);

					PushPayload payload = new PushPayload(impact, _caster.Object.Id, mark,
					HunterBalance.Cone(hunter), HunterBalance.Rate(hunter),
					TelekinesisMath.PushManaShare(priceBase, target.mass, totalMass),
					refund);
					if (target.Fire(dir, firedTick, _caster.Object.InputAuthority, payload))
						hardest = TelekinesisMath.Heaviest(hardest, target.mass);
					else if (fromOrbit) target.Release();
					// in any other case the target stays where it is
				}

				// emptied so the next check starts from nothing, and the selection with it
				toFire.Clear();
				selection = PushSelection.Nothing;

				// what the next selection is priced against is back to the base rate
				manaLedger = BaseManaLedger();

				// only a cast that threw something is noted and pays xp
				if (hardest >= 0f)
				{
					// push notes its own cast, since notesCastInTryCast is false, and only when
					// something flew
					_caster.NoteCast(definition.id);
					_caster.PayXp(this, XpCharge.Arm(XpLedger(_caster.perksDict, XpContext.Moved(hardest, markServed))), XpTrigger.Moved);
				}

				// the effect is spawned on every cast, whether or not a rune flew
				SkillManager.SpawnSkill(SkillManager.Instance.skill_push, _caster, this, _caster.transform.position, _caster.eyes.transform.rotation);
			}
		}
	}
}
