using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace chronicle
{
	public class PlayerData
	{
		/// <summary>Reads the skills and action bars pages of a save; a corrupt or missing page reads back nothing, a corrupt one
		/// with a warning.</summary>
		public static bool ReadSkillsAndBars( JArray _skillsJson, JArray _barsJson, List<SkillDefinition> _skillDefinitions, Dictionary<int, PerkState> _perksDict, out List<Skill> _skills, out List<ActionBarSettings> _actionBars )
		{
			// The outputs are set before the null check, so callers always get empty lists rather
			// than null.
			_skills = new List<Skill>();
			_actionBars = new List<ActionBarSettings>();
			if( _skillsJson == null || _barsJson == null )	{ return false; }
			try
			{
				// Skills must be read before bars, because bar slots resolve skill ids against
				// _skills.
				foreach( JObject skillsJson in _skillsJson )
				{ _skills.Add( Skill.Deserialize( _skillDefinitions, _perksDict, skillsJson ) ); }
				foreach( JToken actionBarJson in _barsJson )
				{ _actionBars.Add( ActionBarSettings.Deserialize( _skills, actionBarJson ) ); }
				return true;
			}
			catch( Exception e )
			{
				Debug.LogWarning( $"[Singleplayer] skills and bars could not be read: {e.Message}" );
				// On failure both lists are replaced, so no partly read skills or bars survive.
				_skills = new List<Skill>();
				_actionBars = new List<ActionBarSettings>();
				return false;
			}
		}

		/// <summary>The skills page of the save, one row per skill in list order.</summary>
		public static JArray WriteSkills( List<Skill> _skills )
		{
			JArray skillsJson = new JArray();
			_skills.ForEach( ( Skill skill ) =>
			{
				// Row order follows list order, which is the order in which ReadSkillsAndBars
				// rebuilds the skills.
				skillsJson.Add( skill.SerializeToJSON() );
			} );
			return skillsJson;
		}

		/// <summary>The action bars page of the save, one object per bar.</summary>
		public static JArray WriteActionBars( List<ActionBarSettings> _actionBars )
		{
			JArray actionBarJson = new JArray();
			_actionBars.ForEach( ( ActionBarSettings bar ) =>
			{
				actionBarJson.Add( bar.SerializeToJSON() );
			} );
			return actionBarJson;
		}
	}
}
