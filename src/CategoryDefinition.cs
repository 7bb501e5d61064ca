/*
 * Holds a perk category's id, name and optional icon, settable after construction only by
 * subclasses, plus a freely settable list of child categories that starts empty.
 */
using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
	/// <summary>
	/// A category of perks, with its own sub-categories.
	/// </summary>
	public class CategoryDefinition
	{
		public string id { get; protected set; }
		public string name { get; protected set; }
		public Texture2D icon { get; protected set; }
		public List< CategoryDefinition > subCategories { get; set; } = new List< CategoryDefinition >( );
		
		

		public CategoryDefinition( string _id, string _name, Texture2D _icon = null )
		{ 
			this.id = _id;
			this.name = _name;
			this.icon = _icon;
		}
	}
}
