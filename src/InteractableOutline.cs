/*
 * Draws a brightened interior and a gold border for whatever is on the outline layer. Create
 * resolves each shader from the inspector or by name, then rebuilds the materials and both passes.
 * AddRenderPasses runs for every camera render: it gates on a current target and a non-empty
 * layer, then pushes the latest colour, gain and layer mask into the shared materials and passes
 * before enqueueing them.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace chronicle
{
	// The gold interactable outline, as a renderer feature. Two passes, enqueued
	// only while something is outlined: a brighten lift on the target's interior
	// and the gold border around its silhouette.
	// Dispose releases the materials at renderer disposal.
	public class InteractableOutline : ScriptableRendererFeature
	{
		public const string BRIGHTEN_SHADER = "Hidden/Chronicle/OutlineBrighten";
		public const RenderPassEvent BRIGHTEN_EVENT = RenderPassEvent.BeforeRenderingPostProcessing;

		[Tooltip("The gold border, visible through walls.")]
		public bool outline = true;
		public Color color = new Color32(221, 180, 120, 255);	// #DDB478

		public RenderPassEvent passEvent = RenderPassEvent.AfterRenderingPostProcessing;

		[Tooltip("More light on the target's visible surface, before post-processing.")]
		public bool brighten = true;
		[Range(1f, 2f)]
		public float brightenGain = 1.8f;

		public Shader maskShader;
		public Shader edgeShader;
		public Shader brightenShader;

		private Material maskMaterial;
		private Material edgeMaterial;
		private Material brightenMaterial;
		private OutlinePass pass;
		private BrightenPass brightenPass;

		/// <summary>
		/// The border needs both the mask and edge materials, so losing either shader turns the
		/// outline off instead of failing mid-render.
		/// </summary>
		public bool DrawsOutline => outline && maskMaterial != null && edgeMaterial != null;
		public bool DrawsBrighten => brighten && brightenMaterial != null;
		public override void Create()
		{
			if (maskShader == null) { maskShader = Shader.Find("Hidden/Chronicle/OutlineMask"); }
			if (edgeShader == null) { edgeShader = Shader.Find("Hidden/Chronicle/OutlineEdge"); }
			if (brightenShader == null) { brightenShader = Shader.Find(BRIGHTEN_SHADER); }
			// Create can run again on the same feature; the earlier materials are destroyed first
			// so they do not pile up, and CoreUtils.Destroy accepts null on the first run.
			CoreUtils.Destroy(maskMaterial);
			CoreUtils.Destroy(edgeMaterial);
			CoreUtils.Destroy(brightenMaterial);
			maskMaterial = maskShader != null ? CoreUtils.CreateEngineMaterial(maskShader) : null;
			edgeMaterial = edgeShader != null ? CoreUtils.CreateEngineMaterial(edgeShader) : null;
			brightenMaterial = brightenShader != null ? CoreUtils.CreateEngineMaterial(brightenShader) : null;
			// passEvent is copied into the pass here, so changing it takes effect only after
			// Create runs again.
			pass = new OutlinePass(maskMaterial, edgeMaterial) { renderPassEvent = passEvent };
			brightenPass = new BrightenPass(brightenMaterial) { renderPassEvent = BRIGHTEN_EVENT };
		}

		public override void AddRenderPasses(ScriptableRenderer _renderer, ref RenderingData _renderingData)
		{
			if (!OutlineHighlighter.HasTarget) return;
			uint layer = OutlineLayer.Bit;
			// An empty layer mask would match no renderers, so both passes are skipped.
			if (layer == 0) return;
			if (DrawsBrighten)
			{
				// Gain and colour are written on every call, so inspector edits show on the next
				// frame without rebuilding materials.
				brightenMaterial.SetFloat(BrightenPass.GAIN_ID, brightenGain);
				brightenPass.layerMask = layer;
				_renderer.EnqueuePass(brightenPass);
			}
			if (DrawsOutline)
			{
				edgeMaterial.SetColor(OutlinePass.COLOR_ID, color);
				pass.layerMask = layer;
				_renderer.EnqueuePass(pass);
			}
		}

		protected override void Dispose(bool _disposing)
		{
			CoreUtils.Destroy(maskMaterial);
			CoreUtils.Destroy(edgeMaterial);
			CoreUtils.Destroy(brightenMaterial);
		}
	}
}
