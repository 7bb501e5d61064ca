using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace chronicle
{
	//The data behind the research dialog: cards for perks, skills and slots, and their tooltips.
	public static class ResearchModel
	{
		//The perk itself: its level, its XP and the act its next level asks for. Null where the perk is not
		//in the dictionary.
		public static RootCardData Root(int _perkID, Dictionary<int, PerkState> _perks)
		{
			// A null dictionary and an unknown perk both give null, so callers must check for
			// null.
			if(_perks == null || !_perks.TryGetValue(_perkID, out PerkState _state)) return null;
			RootCardData _root = new RootCardData
			{
				perkID = _perkID,
				level = _state.level,
				maxLevel = _state.effectiveMaxLevel,
				xp = _state.currentXP,
				nextXP = _state.nextLevelXP,
			};
			PerkLevelInfo _info = _state.nextLevelInfo;
			if(_info != null)
			{
				foreach(UnlockCondition _c in _info.conditions)
				{
					// When several act conditions are present, the last one wins.
					if(_c is Condition_Act _a) _root.act = _a.act;
				}
			}
			return _root;
		}

		//The unlocks hanging off a perk: its child perks, and every skill and slot whose conditions lead
		//from it, each at the level of the perk it asks for.
		public static List<UnlockCardData> Unlocks(int _rootPerkID, Dictionary<int, PerkState> _perks, Reachability _r, TreeVisibility _tree)
		{
			List<UnlockCardData> _cards = new List<UnlockCardData>();
			// An unknown root gives an empty list, which HasLineage reads as a root without a
			// column.
			if(_perks == null || !PerkDefinition.gamePerkDefinitionsDict.TryGetValue(_rootPerkID, out PerkDefinition _root)) return _cards;

			foreach((int _to, int _atLevel) in _root.children)
			{
				// The indexer throws if a child id is missing from the definitions.
				PerkDefinition _def = PerkDefinition.gamePerkDefinitionsDict[_to];
				NodeState _state = Visibility.OfPerk(_def, _perks, _r);
				if(!Visibility.IsShown(_state, _tree)) continue;
				_cards.Add(PerkCard(_def, _atLevel, _state, _perks, _rootPerkID, _tree));
			}

			ConditionContext _ctx = ConditionContext.ForPerks(_perks);
			foreach(SkillDefinition _skill in SkillDefinition.gameSkillDefintions.Values)
			{
				// A skill hangs off this root only when one of its requirements leads from it;
				// _skillAt is the root level that requirement asks for.
				if(EdgeFrom(_skill.unlockRequirements, _rootPerkID, out int _skillAt))
				{
					NodeState _state = Visibility.OfSkill(_skill, _perks, _r);
					if(Visibility.IsShown(_state, _tree))
					{
						UnlockCardData _card = new UnlockCardData
						{
							kind = UnlockKind.Skill,
							skillID = _skill.id,
							atLevel = _skillAt,
							state = _state,
							name = Name(_skill.name),
						};
						Fill(_card, _skill.unlockRequirements, _rootPerkID, _ctx, _tree);
						_cards.Add(_card);
					}
				}
				// Slots are checked even when the skill itself does not hang off this root,
				// because a slot's conditions can lead from it on their own.
				foreach(SkillParameter _slot in _skill.slotParameters)
				{
					if(EdgeFrom(_slot.unlockConditions, _rootPerkID, out int _at))
					{
						NodeState _state = Visibility.OfSlot(_skill, _slot, _perks, _r);
						if(Visibility.IsShown(_state, _tree))
						{
							UnlockCardData _card = new UnlockCardData
							{
								kind = UnlockKind.Slot,
								skillID = _skill.id,
								slot = _slot.slot,
								atLevel = _at,
								state = _state,
								name = SlotName(_skill, _slot, _perks),
							};
							Fill(_card, _slot.unlockConditions, _rootPerkID, _ctx, _tree);
							// Fill may turn a hidden card into Next, so the icon is only set after
							// Fill and only for a card that is not hidden.
							if(_card.state != NodeState.Hidden) _card.slotIcon = SlotIcon(_slot, _perks);
							_cards.Add(_card);
						}
					}
				}
			}

			// Sorting puts the cards in a stable display order, whatever order the dictionaries
			// enumerate in.
			_cards.Sort(Compare);
			return _cards;
		}

		//The Perk column: one group per category, holding the root perks that are shown and lead to some
		//unlock. The groups are sorted by section and the cards within each group.
		public static List<RootGroup> RootView(Dictionary<int, PerkState> _perks, Reachability _r, TreeVisibility _tree)
		{
			List<RootGroup> _groups = new List<RootGroup>();
			if(_perks == null) return _groups;

			foreach(PerkDefinition _def in PerkDefinition.gamePerkDefinitions)
			{
				// Only perks without parents are roots; children appear under their root's
				// unlocks.
				if(_def.parents.Count > 0) continue;
				NodeState _state = Visibility.OfPerk(_def, _perks, _r);
				// HasLineage builds the root's full unlock list just to count it, so every root
				// costs a complete Unlocks pass.
				if(!Visibility.IsShown(_state, _tree) || !HasLineage(_def.id, _perks, _r, _tree)) continue;

				Category _cat = _def.category;
				// The groups are matched by category with a linear search, which is fine because
				// there are few categories.
				RootGroup _group = _groups.Find(_g => _g.category == _cat);
				if(_group == null)
				{
					_group = new RootGroup { category = _cat };
					_groups.Add(_group);
				}
				// A root card uses -1 for both its level and its root, so it sorts as having no
				// level and no condition counts as an edge.
				_group.cards.Add(PerkCard(_def, -1, _state, _perks, -1, _tree));
			}

			_groups.Sort((_a, _b) => CompareSections(_a.category, _b.category));
			foreach(RootGroup _group in _groups) _group.cards.Sort(Compare);
			return _groups;
		}

		//A root that shows no unlock has no column at all.
		public static bool HasLineage(int _perkID, Dictionary<int, PerkState> _perks, Reachability _r, TreeVisibility _tree) => Unlocks(_perkID, _perks, _r, _tree).Count > 0;

		//The hover over one unlock: the title, then each condition and where the player stands on it. A
		//hidden card only says that it is hidden.
		public static ResearchTooltip Tooltip(UnlockCardData _card, Dictionary<int, PerkState> _perks)
		{
			ResearchTooltip _tip = new ResearchTooltip { title = _card.name };
			if(_card.state == NodeState.Hidden)
			{
				_tip.hidden = true;
				// The hidden title replaces the card's name, so a hidden unlock's name never
				// reaches the tooltip.
				_tip.title = LabelManager.Translate("general.research.hidden", "Hidden until you get closer");
				return _tip;
			}
			PerkState _root = null;
			// Only a perk card passes its own state, so its conditions are measured against that
			// perk.
			if(_card.kind == UnlockKind.Perk && _perks != null) _perks.TryGetValue(_card.perkID, out _root);
			ConditionContext _ctx = ConditionContext.ForPerks(_perks, _root);
			foreach(UnlockCondition _c in _card.conditions)
			{
				_tip.lines.Add(new TooltipLine(_c.Describe(), _c.Progress(_ctx), _c.IsMet(_ctx)));
			}
			return _tip;
		}

		public static ResearchTooltip Requirements(int _perkID, Dictionary<int, PerkState> _perks)
		{
			// The card is built as Next under TreeVisibility.Next, so the requirements show even
			// for a perk the tree would hide.
			return !(_perks is null) && PerkDefinition.gamePerkDefinitionsDict.TryGetValue(_perkID, out PerkDefinition _def) ? Tooltip(PerkCard(_def, -1, NodeState.Next, _perks, -1, TreeVisibility.Next), _perks) : null;
		}

		//Two cards are the same unlock when they share kind, perk, skill and slot.
		public static bool SameCard(UnlockCardData _a, UnlockCardData _b)
		{
			return _a != null && _b != null && _a.kind == _b.kind && _a.perkID == _b.perkID && _a.skillID == _b.skillID && _a.slot == _b.slot;
		}
		public static int IndexOfCard(IList<UnlockCardData> _cards, UnlockCardData _card)
		{
			if(_cards is null || _card is null) return -1;
			for(int _i = 0; _i < _cards.Count; _i++)
			{
				if(SameCard(_cards[_i], _card)) return _i;
			}
			return -1;
		}

		//A perk card: its level, and the conditions of its first level.
		static UnlockCardData PerkCard(PerkDefinition _d, int _atLevel, NodeState _state, Dictionary<int, PerkState> _perks, int _rootPerkID, TreeVisibility _tree)
		{
			// _state2 stays null for a perk the player does not hold, and the level falls back to
			// 0.
			_perks.TryGetValue(_d.id, out PerkState _state2);
			UnlockCardData _card = new UnlockCardData
			{
				kind = UnlockKind.Perk,
				perkID = _d.id,
				atLevel = _atLevel,
				state = _state,
				level = _state2?.level ?? 0,
				name = Name(_d.name),
			};
			// A perk with no levels gets an empty condition list instead of an index error.
			List<UnlockCondition> _conditions = _d.levelInfos.Count > 0 ? _d.levelInfos[0].conditions : new List<UnlockCondition>();
			Fill(_card, _conditions, _rootPerkID, ConditionContext.ForPerks(_perks, _state2), _tree);
			return _card;
		}

		//Copies the conditions onto the card and makes a chip of each, except the first one that leads from the root.
		static void Fill(UnlockCardData _card, List<UnlockCondition> _conditions, int _rootPerkID, ConditionContext _ctx, TreeVisibility _tree)
		{
			// The conditions are copied even for a hidden card, so its tooltip still knows them.
			_card.conditions = new List<UnlockCondition>(_conditions);
			if(_card.state == NodeState.Hidden)
			{
				// A hidden card gets no chips unless the tree reveals everything; then it is drawn
				// as the next step.
				if(!Visibility.Reveals(_tree)) return;
				_card.state = NodeState.Next;
			}
			bool _edge = false;
			foreach(UnlockCondition _c in _conditions)
			{
				if(_c is Condition_Act _a) _card.act = _a.act;
				if(_c.kind == ConditionKind.XP) _card.needsXP = true;
				// Only the first edge from the root is left out, since the card's position already
				// shows it; any further edge still becomes a chip.
				if(!_edge && IsEdgeFrom(_c, _rootPerkID, out int _))
				{
					_edge = true;
					continue;
				}
				_card.others.Add(Chip(_c, _ctx));
			}
		}

		//One chip of an unlock's card.
		static RequirementChip Chip(UnlockCondition _c, ConditionContext _ctx)
		{
			//A stat condition wears the icon of the perk its stat derives from.
			int _perk = 0;
			RequirementIcon _icon = RequirementIcon.Perk;
			string _value;
			string _glyph = null;
			if(_c is Condition_PerkLevel _p)
			{
				_perk = _p.perkID;
				_value = _p.requiredLevel.ToString();
			}
			else if(_c is Condition_StatValue _sv)
			{
				// A stat that does not derive from a perk leaves _perk at 0.
				if(StatDefinition.gameStatDefintions.TryGetValue(_sv.statID, out StatDefinition _sd) && _sd is StatDefinition_Perk _sp) _perk = _sp.basePerkID;
				_value = EvraRex.Format.FloatToString(_sv.requiredValue);
			}
			else if(_c is Condition_Act _a)
			{
				//Under story acts the act number is replaced by a mark.
				_icon = RequirementIcon.Act;
				_value = _a.Describe();
				// Outside story acts, the glyph is the act's enum value as a number.
				_glyph = GameRules.storyActs ? LabelManager.Translate("general.research.storyMark", "…") : ((int)_a.act).ToString();
			}
			else
			{
				// Any condition that is not a perk level, a stat or an act is drawn as XP.
				_icon = RequirementIcon.Xp;
				_value = LabelManager.Translate("general.research.xp", "XP");
			}
			return new RequirementChip(_c, _perk, _value, _c.IsMet(_ctx), _c.Progress(_ctx), _icon, _glyph);
		}
		//Sections by their root, a root ahead of its children. A missing section sorts last.
		static int CompareSections(Category _a, Category _b)
		{
			if(_a == _b) return 0;
			if(_a is null) return 1;
			if(_b is null) return -1;
			// Sections under different roots are ordered by their roots, so all children stay
			// beside their root.
			if(_a.root != _b.root) return _a.root.CompareTo(_b.root);
			// Within one root, the root itself comes ahead of its children.
			if(_a == _a.root) return -1;
			if(_b == _b.root) return 1;
			return _a.CompareTo(_b);
		}

		//The first condition that leads from the root perk, and the root's level it asks for.
		static bool EdgeFrom(List<UnlockCondition> _conditions, int _rootPerkID, out int _atLevel)
		{
			foreach(UnlockCondition _c in _conditions)
			{
				if(IsEdgeFrom(_c, _rootPerkID, out _atLevel)) return true;
			}
			_atLevel = -1;
			return false;
		}

		static bool IsEdgeFrom(UnlockCondition _c, int _rootPerkID, out int _atLevel)
		{
			// A condition counts as an edge only when PerkGraph can trace it to a source perk that
			// is this root.
			return PerkGraph.TryEdge(_c, StatDefinition.gameStatDefintions, PerkDefinition.gamePerkDefinitionsDict, out int _from, out _atLevel) && _from == _rootPerkID;
		}

		//Cards by level, then state, name, kind and ids. A card without a level comes last.
		static int Compare(UnlockCardData _a, UnlockCardData _b)
		{
			int _cmp = Level(_a).CompareTo(Level(_b));
			// Within one level, the cards are ordered by NodeState's numeric value.
			if(_cmp == 0) _cmp = ((int)_a.state).CompareTo((int)_b.state);
			if(_cmp == 0) _cmp = string.CompareOrdinal(_a.name, _b.name);
			if(_cmp == 0) _cmp = _a.kind.CompareTo(_b.kind);
			if(_cmp == 0) _cmp = _a.perkID.CompareTo(_b.perkID);
			if(_cmp == 0) _cmp = _a.skillID.CompareTo(_b.skillID);
			if(_cmp == 0) _cmp = _a.slot.CompareTo(_b.slot);
			return _cmp;
		}

		static int Level(UnlockCardData _c)
		{
			// A level of -1 maps to int.MaxValue, so a card without a level sorts after every
			// levelled card.
			return _c.atLevel >= 0 ? _c.atLevel : int.MaxValue;
		}

		static string Name(string _key)
		{
			// The key is also the fallback, so an untranslated name shows its raw key.
			return LabelManager.Translate(_key, _key);
		}
		static string SlotName(SkillDefinition _skill, SkillParameter _slot, Dictionary<int, PerkState> _perks)
		{
			string _skillName = Name(_skill.name);
			string _slotName = Name(_slot.GetParameterName(_perks));
			return LabelManager.Translate("general.research.slotName", new Dictionary<string, string> { { "skill", _skillName }, { "slot", _slotName } }, _skillName + ": " + _slotName);
		}
		static Texture2D SlotIcon(SkillParameter _slot, Dictionary<int, PerkState> _perks)
		{
			List<Texture2D> _icons = _slot.GetParameterIcons(_perks);
			// Only the first icon is used; a parameter without icons gives null.
			return _icons.Count > 0 ? _icons[0] : null;
		}
	}
	//One cost as the player reads it: what it is, what it asks, and where they stand on it.
	public readonly struct RequirementChip
	{
		public readonly UnlockCondition condition;
		public readonly int iconPerk; //the perk whose icon stands over the chip
		public readonly string value; //the level, the figure, "XP", or an act
		public readonly bool met;
		public readonly string progress; //null where it has no partial state
		public readonly RequirementIcon icon;
		readonly string glyph;

		public RequirementChip(UnlockCondition _condition, int _iconPerk, string _value, bool _met, string _progress = null, RequirementIcon _icon = RequirementIcon.Perk, string _glyph = null)
		{
			condition = _condition; iconPerk = _iconPerk; value = _value;
			met = _met; progress = _progress; icon = _icon; glyph = _glyph;
		}

		//Over the chip; the icon already says what the number is.
		public string Label => !met && !string.IsNullOrEmpty(progress) ? progress : value;
		/// <summary>
		/// Without a glyph, the chip shows its value instead.
		/// </summary>
		public string Glyph => !string.IsNullOrEmpty(glyph) ? glyph : value;

		//The line over the tooltip: what this costs and where they stand on it, the verdict in its color.
		public KeyValuePair<string, string> Tooltip(Color _met, Color _unmet)
		{
			string _state = ColorManager.ColorizeString(met ? LabelManager.Translate("general.research.met", "met") : LabelManager.Translate("general.research.unmet", "missing"), met ? _met : _unmet);
			return new KeyValuePair<string, string>(condition.Describe(), string.IsNullOrEmpty(progress) ? _state : progress + "  " + _state);
		}
	}
	//One unlock card: what it is, its state, its conditions and the chips drawn for them.
	public class UnlockCardData
	{
		public UnlockKind kind;
		public int perkID;
		public int skillID;
		public int slot;
		public int atLevel = -1; //the root's level this hangs off, -1 where there is none
		public List<UnlockCondition> conditions = new List<UnlockCondition>();
		public NodeState state;
		public int level; //a perk's own level; 0 where there is none
		public Act? act;
		public bool needsXP;
		public Texture2D slotIcon; //the parameter's own, where it has one
		public string name;
		public List<RequirementChip> others = new List<RequirementChip>(); //every condition but the one leading from the root
	}
	//A perk as it stands right now.
	public class RootCardData
	{
		public int perkID;
		public int level;
		public int maxLevel;
		public float xp;
		public float nextXP;
		public Act? act; //the act the next level asks for
	}
	//One section of the Perk column and its root cards.
	public class RootGroup
	{
		public Category category;
		public List<UnlockCardData> cards = new List<UnlockCardData>();
	}
	//One condition's line in an unlock's tooltip: what it asks, where the player stands on it, and whether
	//it is met.
	public readonly struct TooltipLine
	{
		public readonly string text;
		public readonly string progress;
		public readonly bool met;
		public TooltipLine(string _text, string _progress, bool _met)
		{
			text = _text; progress = _progress; met = _met;
		}
	}
	//One unlock's tooltip, built of the live conditions.
	public class ResearchTooltip
	{
		public const int TITLE_SIZE = 14;
		public const int GAP_SIZE = 6;

		public string title;
		public List<TooltipLine> lines = new List<TooltipLine>();
		public bool hidden;

		//Two tooltip columns: a title, a gap, then one line per condition on the left, and its progress and
		//verdict on the right. met and unmet are the colors of the verdict.
		public KeyValuePair<string, string> Format(Color _met, Color _unmet)
		{
			if(hidden) return new KeyValuePair<string, string>(title, null);
			// The right column begins with an empty line of the same size, so its rows line up
			// with the left column's title and gap.
			string _title = string.Format("<size={0}><b>{1}</b></size>", TITLE_SIZE, title);
			// A tooltip without conditions shows only its title.
			if(lines.Count == 0) return new KeyValuePair<string, string>(_title, null);
			string _metWord = LabelManager.Translate("general.research.met", "met");
			string _unmetWord = LabelManager.Translate("general.research.unmet", "missing");
			string _gap = string.Format("<size={0}> </size>", GAP_SIZE);
			StringBuilder _left = new StringBuilder(_title).Append('\n').Append(_gap);
			StringBuilder _right = new StringBuilder(string.Format("<size={0}> </size>", TITLE_SIZE)).Append('\n').Append(_gap);
			foreach(TooltipLine _line in lines)
			{
				string _state = ColorManager.ColorizeString(_line.met ? _metWord : _unmetWord, _line.met ? _met : _unmet);
				_left.Append('\n').Append(_line.text);
				_right.Append('\n').Append(string.IsNullOrEmpty(_line.progress) ? _state : _line.progress + "  " + _state);
			}
			return new KeyValuePair<string, string>(_left.ToString(), _right.ToString());
		}
	}
}
