/*
 * A ScriptableObject asset, made from the editor's create menu, holding a unit's base stats:
 * maxima and regeneration, walk, run and rotation speeds, resistances and the label key of its
 * name.
 */
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace chronicle
{
	[CreateAssetMenu( fileName = "UnitStats", menuName = "EvraRex/UnitStats" )]
    public class UnitStatsData : ScriptableObject
	{
		public float manaReg;
		public float staminaReg;

		[Header( "Resistance" )]
		public float resistance_physical;
		public float resistance_heat;
		public float resistance_cold;

		[Header( "Name" )]
		[Tooltip( "Label key of the name on this unit's plate (en-US.json); empty for no name row." )]
		public string nameLabel;

		[Header( "Base" )]
		public uint healthMax = 100;
		public float healthReg = .5f;
		public uint manaMax = 250;
		public uint staminaMax = 100;
		public float speed_walk = 4.5f;
		public float speed_run = 7f;
		public float speed_rotate = 270f;
	}
}
