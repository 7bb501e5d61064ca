/*
 * Holds a static table from element type to its properties: a label key, a kinetic multiplier, a
 * melee bonus, a group and a display color. GetElement looks a type up and returns null for a type
 * not in the table, GetName translates that entry's label key, and GetMaterial picks the matching
 * material from SkillManager.Instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
	public class ElementProperties
	{
		/// <summary>
		/// Kinetic multipliers rise from .9 for Air through 1f for Water to 1.3 for Gold; only the
		/// three Metal group entries carry a melee bonus.
		/// </summary>
		public static Dictionary<ElementType, ElementProperties> elements =
			new()
			{
				{ ElementType.Air, new ElementProperties( ElementType.Air, "general.element.air", .9f, 0f, ElementGroup.Gas, new Color( .86f, .91f, .94f, 1f ) ) },
				{ ElementType.Water, new ElementProperties( ElementType.Water, "general.element.water", 1f, 0f, ElementGroup.Liquid, new Color( .18f, .71f, 1f, 1f ) ) },
				{ ElementType.Copper, new ElementProperties( ElementType.Copper, "general.element.copper", 1.1f, 0.1f, ElementGroup.Metal, new Color( 1f, .48f, .16f, 1f ) ) },
				{ ElementType.Iron, new ElementProperties( ElementType.Iron, "general.element.iron", 1.2f, 0.15f, ElementGroup.Metal, new Color( .58f, .71f, .84f, 1f ) ) },
				{ ElementType.Gold, new ElementProperties( ElementType.Gold, "general.element.gold", 1.3f, 0.2f, ElementGroup.Metal, new Color( 1f, .79f, .12f, 1f ) ) }
			};

		public ElementType type { get; private set; }
		public string name { get; private set; }
		public float kineticMultiplier { get; private set; }
		public float meleeBonus { get; private set; }
		public ElementGroup group { get; private set; }
		public Color color { get; private set; }


		public ElementProperties( ElementType _type, string _name, float _kineticMultiplier, float _meleeBonus, ElementGroup _group, Color _color )
		{
			type = _type;
			name = _name;
			kineticMultiplier = _kineticMultiplier;
			meleeBonus = _meleeBonus;
			group = _group;
			color = _color;
		}

		public Material GetMaterial()
		{
			// Types outside the five listed get null; the material is read from the manager at
			// each call, not cached here.
			return type switch
			{
				ElementType.Air => SkillManager.Instance.element_air,
				ElementType.Water => SkillManager.Instance.element_water,
				ElementType.Copper => SkillManager.Instance.element_copper,
				ElementType.Iron => SkillManager.Instance.element_iron,
				ElementType.Gold => SkillManager.Instance.element_gold,

				_ => null
			};
		}

		public static ElementProperties GetElement( ElementType _type )
		{
			if( elements.TryGetValue( _type, out ElementProperties e ))
			{ return e; }
			else
			{ return null; }
		}

		public static string GetName( ElementType _type )
		{
			// A type missing from the table passes a null key to the translation.
			return LabelManager.Translate( GetElement( _type )?.name, null );
		}
	}
}
