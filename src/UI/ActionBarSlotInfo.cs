/*
 * Holds one action-bar slot's address, as a bar id plus a slot index, and the skill placed in it,
 * which can be null.
 */
using Fusion;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;

namespace chronicle.UI
{
   public class ActionBarSlotInfo
   {
        public uint actionBarID;
        public int slotIndex;
        public Skill skill;

        public ActionBarSlotInfo(uint _actionBarID, int _slotIndex, Skill _skill = null)
        {
            actionBarID = _actionBarID;
            slotIndex = _slotIndex;
            skill = _skill;
        }

   }
}
