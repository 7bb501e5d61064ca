/*
 * Holds display data for a skill: each entry pairs a description with a value and an optional
 * icon, and SkillDescriptionData groups entries into use, effect, damage and status lists. Both
 * types are set only through their constructors, since every setter is private.
 */
using System.Collections.Generic;

using UnityEngine;

namespace chronicle {
    public class SkillDescriptionDataEntry {
        public Texture2D icon { get; private set; }
        public string description { get; private set; }
        public string value { get; private set; }

        public SkillDescriptionDataEntry(string _description, string _value, Texture2D _icon = null) {
            description = _description;
            value = _value;
            icon = _icon;
        }
    }

    public class SkillDescriptionData {
        public List<SkillDescriptionDataEntry> useInfo { get; private set; } = new List<SkillDescriptionDataEntry>();
        public List<SkillDescriptionDataEntry> effectInfo { get; private set; } = new List<SkillDescriptionDataEntry>();
        public List<SkillDescriptionDataEntry> damageInfo { get; private set; } = new List<SkillDescriptionDataEntry>();
        public List<SkillDescriptionDataEntry> statusInfo { get; private set; } = new List<SkillDescriptionDataEntry>();

        /// <summary>
        /// Damage and status lists fall back to new empty lists when omitted or null, while useInfo
        /// and effectInfo keep the passed references as they are, null included.
        /// </summary>
        public SkillDescriptionData(List<SkillDescriptionDataEntry> _useInfo, List<SkillDescriptionDataEntry> _effectInfo, List<SkillDescriptionDataEntry> _damage = null, List<SkillDescriptionDataEntry> _status = null) {
            useInfo = _useInfo;
            effectInfo = _effectInfo;
            damageInfo = _damage ?? new List<SkillDescriptionDataEntry>();
            statusInfo = _status ?? new List<SkillDescriptionDataEntry>();
        }
    }
}
