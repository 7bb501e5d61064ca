/*
 * Holds one race's model root, animator, attachment points and per-gender data. Customization
 * calls are passed on to the selected gender. Until SelectGender finds a match, those calls do
 * nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace chronicle
{
	[Serializable]
	public class CustomizableRaceInfo
	{
		[SerializeField]
		private GameObject gameObject;
		public Animator animator;
		[Header("POIs")]
		public Transform eyes;
		/// <summary>
		/// Keeps data saved under the field's old name.
		/// </summary>
		[FormerlySerializedAs("spawnPoint_weapon")]
		public Transform spawnPoint_weaponRight;
		public Transform spawnPoint_weaponLeft;
		public Transform spawnPoint_spell;
		[Header("Data")]
		public CustomizableRace race;
		public List<CustomizableGenderInfo> genders;
		/// <summary>
		/// Null when SelectGender found no entry for the requested gender.
		/// </summary>
		public CustomizableGenderInfo? selectedGender { get; private set; }

		public void SetActive(bool _active)
		{
			if (gameObject != null)
			{
				gameObject.SetActive(_active);
			}
		}

		public void ReloadMaterial(string _hair, string _skin, string _primary, string _secondary)
		{
			selectedGender?.ReloadMaterial(_hair, _skin, _primary, _secondary);
		}

		public void ChangeColor(CustomizableColorType _color, int _index)
		{
			selectedGender?.ChangeColor(_color, _index);
		}

		public void ChangeColor(CustomizableColorType _color, string _id)
		{
			selectedGender?.ChangeColor(_color, _id);
		}

		public void RefreshMaterial()
		{
			selectedGender?.RefreshMaterial();
		}

		public void EnablePart(CustomizablePartType _part, int _index)
		{
			selectedGender?.EnablePart(_part, _index);
		}

		public void EnablePart(CustomizablePartType _part, string _id)
		{
			selectedGender?.EnablePart(_part, _id);
		}

		public void SelectGender(CustomizableGender _gender)
		{
			// A gender with no entry clears the selection, so the forwarding calls stop doing
			// anything.
			selectedGender = FindGender(_gender);
		}

		public CustomizableGenderInfo? FindGender(CustomizableGender _gender)
		{
			return genders.Find(c => c.gender == _gender);
		}
	}
}
