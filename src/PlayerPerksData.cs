/*
 * A ScriptableObject asset, made from the editor's create menu, holding base perk values for
 * health, mana, stamina and their regeneration.
 */
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace chronicle
{
	[CreateAssetMenu( fileName = "PlayerPerks", menuName = "EvraRex/PlayerPerks" )]
	public class PlayerPerksData : ScriptableObject
	{
		[Header( "Base" )]
		public uint health = 1;
		public uint healthReg = 1;
		public uint mana = 1;
		public uint manaReg = 1;
		public uint stamina = 1;
		public uint staminaReg = 1;
	}
}
