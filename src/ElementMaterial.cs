/*
 * Gives the listed renderers one private material and copies the current element's material
 * properties onto it whenever the element changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace chronicle {
	public class ElementMaterial : MonoBehaviour {
		[SerializeField] ElementType element;
		public List<Renderer> renderers = new List<Renderer>();

		Material material;

		public ElementType Element {
			get => element;
			set {
				element = value;
				ApplyMaterial();
			}
		}

		public void ApplyMaterial() {
			// With None, the previously copied properties stay in place.
			if (element == ElementType.None) return;
			Material mat = ElementProperties.elements[element].GetMaterial();
			if (mat == null) return;
			material.CopyPropertiesFromMaterial(mat);
		}

		void Awake() {
			// This is a per-component copy of the air material, and OnDestroy releases it.
			material = new Material(SkillManager.Instance.element_air);
			renderers.ForEach(r => r.material = material);
			ApplyMaterial();
		}

		void OnDestroy() {
			if (material != null) Destroy(material);
		}
	}
}
