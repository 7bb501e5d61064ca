/*
 * Rebuilds a set of SkillIcon cells from a skill list and tracks one selected skill. Changing
 * Skills or SelectedSkill discards every cell and builds new ones. The selected cell gets a
 * highlight class at build time. A null list shows nothing, while an empty list shows a "+" slot
 * that raises onEmptyClicked. A primary-button click on a skill selects it and raises
 * onSkillSelected.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class SkillList : VisualElement
    {
        VisualElement content;
        List<Skill> skills = new List<Skill>();
        /// <summary>
        /// Icons made by the last rebuild, in the same order as skills.
        /// </summary>
        List<SkillIcon> infos = new List<SkillIcon>();
        Skill selected;

        public List<Skill> Skills
        {
            get => skills;
            set
            {
                // Reference comparison: changing the same list in place does not rebuild, so
                // callers then need Refresh.
                if (skills == value) return;
                skills = value;

                // Clears the selection when the new list lacks it, so no highlight or selection
                // points at a skill that is not shown.
                if (selected != null && (skills == null || !skills.Contains(selected)))
                    selected = null;

                UpdateControl();
            }
        }

        public Skill SelectedSkill
        {
            get => selected;
            set
            {
                if (selected == value) return;
                selected = value;
                UpdateControl();
            }
        }

        public event System.Action<Skill> onSkillSelected;
        public event System.Action onEmptyClicked;

        public void Refresh() => UpdateControl();

        void UpdateControl()
        {
            // Each rebuild detaches the old icons, and their detach handlers unsubscribe them from
            // skill updates.
            content.Clear();
            infos.Clear();

            if (skills == null) return;

            // Null shows nothing, but an empty list shows the add slot.
            if (skills.Count == 0)
            {
                content.Add(CreateEmptySlot());
                return;
            }

            foreach (Skill skill in skills)
            {
                VisualElement cell = new VisualElement();
                cell.AddToClassList("skillList_cell");
                cell.pickingMode = PickingMode.Ignore;

                SkillIcon info = new SkillIcon();
                info.AddToClassList("skillList_skill");
                if (skill == selected) info.AddToClassList("skillList_skill_selected");
                // The icon's own glyphs are hidden, and the separate strip added to the cell
                // mirrors them instead.
                info.ShowGlyphs = false;
                info.Skill = skill;
                info.onClick += OnSkillClicked;

                GlyphStrip strip = new GlyphStrip();
                strip.AddToClassList("skillList_glyphs");
                info.GlyphTarget = strip;

                cell.Add(info);
                cell.Add(strip);
                content.Add(cell);
                infos.Add(info);
            }
        }

        VisualElement CreateEmptySlot()
        {
            VisualElement empty = new VisualElement() { name = "EmptySlot" };
            empty.AddToClassList("skillList_skill");
            empty.AddToClassList("skillList_empty");
            UnityEngine.UIElements.Label glyph = new UnityEngine.UIElements.Label("+") { pickingMode = PickingMode.Ignore };
            glyph.AddToClassList("skillList_emptyGlyph");
            empty.Add(glyph);
            empty.RegisterCallback<ClickEvent>((ClickEvent e) =>
            {
                // Button 0 is the primary button; clicks with other buttons are ignored.
                if (e.button != 0) return;
                onEmptyClicked?.Invoke();
            });
            return empty;
        }

        void OnSkillClicked(ClickEvent _event, Skill _skill)
        {
            if (_event.button != 0) return;
            // The setter rebuilds the whole list before listeners hear of the selection.
            SelectedSkill = _skill;
            onSkillSelected?.Invoke(_skill);
        }

        public SkillList()
        {
            VisualTreeAsset uxml = Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Skill/SkillList/SkillList");
            uxml.CloneTree(this);

            content = this.Q<VisualElement>("Content");

            UpdateControl();
        }
    }
}
