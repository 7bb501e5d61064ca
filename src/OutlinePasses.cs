/*
 * Two render-graph passes each draw the renderers whose rendering layer mask overlaps their
 * layerMask into an offscreen RGBA8 mask texture, then blit that mask onto the camera's active
 * color with a shader material. OutlineLayer turns the "Outline" rendering layer name into a
 * single bit. OutlineHighlighter sets that bit on the renderers under one focused GameObject and
 * clears it from the previous one, so a pass whose layerMask holds the bit picks up only the
 * focused object. Both passes skip non-game cameras, and BrightenPass also skips frames that
 * render straight to the back buffer.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace chronicle
{
	internal class OutlinePass : ScriptableRenderPass
	{
		public const string MASK_SHADER = "Hidden/Chronicle/OutlineMask";
		public const string EDGE_SHADER = "Hidden/Chronicle/OutlineEdge";

		public static readonly int COLOR_ID = Shader.PropertyToID("_OutlineColor");

		/// <summary>
		/// Set on the edge material during each frame's edge render function, from that frame's
		/// mask size.
		/// </summary>
		private static readonly int TEXEL_ID = Shader.PropertyToID("_OutlineTexel");

		/// <summary>
		/// A renderer is drawn only if its own shader has a pass with one of these tags; the
		/// override material then replaces how it is drawn. BrightenPass reuses this list.
		/// </summary>
		internal static readonly List<ShaderTagId> TAGS = new List<ShaderTagId>
		{
			new ShaderTagId("UniversalForward"),
			new ShaderTagId("UniversalForwardOnly"),
			new ShaderTagId("SRPDefaultUnlit")
		};

		private readonly Material mask;
		private readonly Material edge;

		/// <summary>
		/// Rendering layer bits matched against each renderer's renderingLayerMask; with 0 no
		/// renderer passes the filter and the cleared mask stays empty.
		/// </summary>
		public uint layerMask;

		public OutlinePass(Material _mask, Material _edge)
		{
			mask = _mask;
			edge = _edge;
		}

		public override void RecordRenderGraph(RenderGraph _graph, ContextContainer _frame)
		{
			UniversalCameraData camera = _frame.Get<UniversalCameraData>();

			// Scene view, preview and other non-game cameras get no outline.
			if (camera.cameraType != CameraType.Game)
			{
				return;
			}

			UniversalResourceData resources = _frame.Get<UniversalResourceData>();
			UniversalRenderingData rendering = _frame.Get<UniversalRenderingData>();
			UniversalLightData lights = _frame.Get<UniversalLightData>();

			// A copy of the camera descriptor keeps the screen size, but the mask only needs
			// colour coverage, so it drops depth and multisampling and can be sampled directly as
			// a texture.
			RenderTextureDescriptor descriptor = camera.cameraTargetDescriptor;
			descriptor.graphicsFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm;
			descriptor.depthStencilFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.None;
			descriptor.msaaSamples = 1;

			// The true argument clears the texture, so pixels that no renderer covers read as
			// zero.
			TextureHandle handle = UniversalRenderer.CreateRenderGraphTexture(_graph, descriptor, "_OutlineMask", true);

			using (IRasterRenderGraphBuilder builder = _graph.AddRasterRenderPass("Interactable Outline Mask", out MaskData data, "Assets/Scripts/Rendering/InteractableOutline.cs", 156))
			{
				DrawingSettings drawing = RenderingUtils.CreateDrawingSettings(TAGS, rendering, camera, lights, SortingCriteria.CommonOpaque);
				// Every matched renderer is drawn with the mask material's default pass instead of
				// its own shader.
				drawing.overrideMaterial = mask;

				// RenderQueueRange.all includes transparent queues and -1 accepts every GameObject
				// layer, so only the rendering layer mask narrows the set.
				FilteringSettings filtering = new FilteringSettings(RenderQueueRange.all, -1, layerMask);

				data.list = _graph.CreateRendererList(new RendererListParams(rendering.cullResults, drawing, filtering));
				builder.UseRendererList(data.list);
				// No depth attachment is bound, so nothing is depth tested and the mask covers the
				// whole silhouette, even parts hidden behind other geometry.
				builder.SetRenderAttachment(handle, 0, AccessFlags.Write);
				builder.SetRenderFunc((MaskData d, RasterGraphContext ctx) => ctx.cmd.DrawRendererList(d.list));
			}

			using (IRasterRenderGraphBuilder builder = _graph.AddRasterRenderPass("Interactable Outline Edge", out EdgeData data, "Assets/Scripts/Rendering/InteractableOutline.cs", 168))
			{
				data.mask = handle;
				data.material = edge;
				// The UV size of one mask pixel followed by its pixel size; for 1920x1080 this is
				// (1/1920, 1/1080, 1920, 1080).
				data.texel = new Vector4(1.0f / descriptor.width, 1.0f / descriptor.height, descriptor.width, descriptor.height);

				// Declaring the read orders this pass after the mask pass and keeps the mask alive
				// until the blit.
				builder.UseTexture(handle);
				builder.SetRenderAttachment(resources.activeColorTexture, 0, AccessFlags.Write);
				builder.SetRenderFunc((EdgeData d, RasterGraphContext ctx) =>
				{
					// Set at execute time because the material is shared across cameras whose
					// sizes can differ.
					d.material.SetVector(TEXEL_ID, d.texel);
					// Scale (1,1) with zero offset samples the whole mask once, using shader pass
					// 0 of the edge material.
					Blitter.BlitTexture(ctx.cmd, d.mask, new Vector4(1.0f, 1.0f, 0.0f, 0.0f), d.material, 0);
				});
			}
		}

		/// <summary>
		/// Render graph pass data; the render lambdas read only from these objects rather than from
		/// captured locals.
		/// </summary>
		private class MaskData
		{
			public RendererListHandle list;
		}

		private class EdgeData
		{
			public TextureHandle mask;
			public Material material;
			public Vector4 texel;
		}
	}

	/// <summary>
	/// Brighten pass for the outline layer. Draws interactables on the Outline rendering layer into a
	/// mask handle, then blits the handle onto the active color via the brighten shader.
	/// </summary>
	internal class BrightenPass : ScriptableRenderPass
	{
		public const string SHADER = "Hidden/Chronicle/OutlineBrighten";

		public static readonly int GAIN_ID = Shader.PropertyToID("_BrightenGain");

		/// <summary>
		/// One material serves both steps: pass 0 writes the mask and pass 1 composites it over the
		/// scene colour.
		/// </summary>
		private const int MASK_PASS = 0;
		private const int BRIGHTEN_PASS = 1;

		private readonly Material material;

		public uint layerMask;

		public BrightenPass(Material _material)
		{
			material = _material;

			// Asks URP to render into an intermediate texture instead of the back buffer, which
			// the check in RecordRenderGraph relies on.
			requiresIntermediateTexture = true;
		}

		public override void RecordRenderGraph(RenderGraph _graph, ContextContainer _frame)
		{
			UniversalCameraData camera = _frame.Get<UniversalCameraData>();

			if (camera.cameraType != CameraType.Game)
			{
				return;
			}

			UniversalResourceData resources = _frame.Get<UniversalResourceData>();

			// If URP still renders straight to the back buffer, both brighten passes are skipped
			// for this camera.
			if (resources.isActiveTargetBackBuffer)
			{
				return;
			}

			UniversalRenderingData rendering = _frame.Get<UniversalRenderingData>();
			UniversalLightData lights = _frame.Get<UniversalLightData>();

			// Unlike OutlinePass, msaaSamples keeps the camera's value, so the mask matches
			// activeDepthTexture bound in the same raster pass; attachments of one raster pass
			// must agree in size and sample count.
			RenderTextureDescriptor descriptor = camera.cameraTargetDescriptor;
			descriptor.graphicsFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm;
			descriptor.depthStencilFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.None;

			TextureHandle handle = UniversalRenderer.CreateRenderGraphTexture(_graph, descriptor, "_BrightenMask", true);

			using (IRasterRenderGraphBuilder builder = _graph.AddRasterRenderPass("Interactable Brighten Mask", out MaskData data, "Assets/Scripts/Rendering/InteractableOutline.cs", 236))
			{
				DrawingSettings drawing = RenderingUtils.CreateDrawingSettings(OutlinePass.TAGS, rendering, camera, lights, SortingCriteria.CommonOpaque);
				drawing.overrideMaterial = material;
				drawing.overrideMaterialPassIndex = MASK_PASS;

				FilteringSettings filtering = new FilteringSettings(RenderQueueRange.all, -1, layerMask);

				data.list = _graph.CreateRendererList(new RendererListParams(rendering.cullResults, drawing, filtering));
				builder.UseRendererList(data.list);
				builder.SetRenderAttachment(handle, 0, AccessFlags.Write);
				// Reading scene depth lets the mask pass depth test, so only the visible parts of
				// the object end up in the mask.
				builder.SetRenderAttachmentDepth(resources.activeDepthTexture, AccessFlags.Read);
				builder.SetRenderFunc((MaskData d, RasterGraphContext ctx) => ctx.cmd.DrawRendererList(d.list));
			}

			using (IRasterRenderGraphBuilder builder = _graph.AddRasterRenderPass("Interactable Brighten", out BlitData data, "Assets/Scripts/Rendering/InteractableOutline.cs", 250))
			{
				data.mask = handle;
				data.material = material;

				builder.UseTexture(handle);
				builder.SetRenderAttachment(resources.activeColorTexture, 0, AccessFlags.Write);
				// Pass 1 composites the mask over the active colour.
				builder.SetRenderFunc((BlitData d, RasterGraphContext ctx) => Blitter.BlitTexture(ctx.cmd, d.mask, new Vector4(1.0f, 1.0f, 0.0f, 0.0f), d.material, BRIGHTEN_PASS));
			}
		}

		private class MaskData
		{
			public RendererListHandle list;
		}

		private class BlitData
		{
			public TextureHandle mask;
			public Material material;
		}
	}

	/// <summary>
	/// Centralized accessor for the dedicated rendering layer reserved for outlineable interactables.
	/// The render passes read this; the highlighter writes it. No magic numbers leak into call sites.
	/// </summary>
	public static class OutlineLayer
	{
		public const string NAME = "Outline";

		public static uint Bit
		{
			get
			{
				// NameToRenderingLayer returns a negative index when no layer has this name, and
				// Bit is then 0; index 3 gives 1u << 3 = 8.
				int layer = RenderingLayerMask.NameToRenderingLayer(NAME);

				return layer < 0 ? 0u : 1u << layer;
			}
		}

		public static uint Set(uint _mask, uint _bit, bool _on)
		{
			// Only the given bit changes: mask 0b0101 with bit 0b1000 becomes 0b1101 when on and
			// stays 0b0101 when off.
			return _on ? (_mask | _bit) : (_mask & ~_bit);
		}
	}

	/// <summary>
	/// Moves the focused object onto or off of the Outline rendering layer so the
	/// outline passes draw around it.
	/// </summary>
	public static class OutlineHighlighter
	{
		/// <summary>
		/// The renderers that currently carry the Outline bit; the list is reused between targets.
		/// </summary>
		private static readonly List<Renderer> renderers = new List<Renderer>();

		private static GameObject target;

		public static bool HasTarget
		{
			get { return target != null; }
		}

		public static void SetTarget(GameObject _target)
		{
			// Choosing the same target again, including null after null, changes no renderer.
			if (_target == target)
			{
				return;
			}

			uint bit = OutlineLayer.Bit;

			foreach (Renderer renderer in renderers)
			{
				// Renderers destroyed since the last call compare equal to null under Unity's
				// equality operator and are skipped.
				if (renderer != null)
				{
					renderer.renderingLayerMask = OutlineLayer.Set(renderer.renderingLayerMask, bit, false);
				}
			}

			renderers.Clear();
			target = _target;

			// When the layer name is undefined the bit is 0, so the target is still stored and
			// HasTarget is true, but no renderer is changed.
			if (target == null || bit == 0)
			{
				return;
			}

			// Fills the list with the target's own renderers and those of its active children;
			// inactive children are left out.
			target.GetComponentsInChildren(renderers);

			foreach (Renderer renderer in renderers)
			{
				renderer.renderingLayerMask = OutlineLayer.Set(renderer.renderingLayerMask, bit, true);
			}
		}
	}
}
