// Stand-in for Unity's Universal Render Pipeline types the game names (renderer features and passes, frame
// data, ColorAdjustments): state holders; headless there is no pipeline to run them.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering.Universal {
    public enum RenderPassEvent {
        BeforeRendering = 0, BeforeRenderingShadows = 50, AfterRenderingShadows = 100, BeforeRenderingPrePasses = 150, AfterRenderingPrePasses = 200,
        BeforeRenderingGbuffer = 210, AfterRenderingGbuffer = 220, BeforeRenderingDeferredLights = 230, AfterRenderingDeferredLights = 240,
        BeforeRenderingOpaques = 250, AfterRenderingOpaques = 300, BeforeRenderingSkybox = 350, AfterRenderingSkybox = 400,
        BeforeRenderingTransparents = 450, AfterRenderingTransparents = 500, BeforeRenderingPostProcessing = 550, AfterRenderingPostProcessing = 600,
        AfterRendering = 1000
    }

    public struct RenderingData { }

    public abstract class ScriptableRenderPass {
        public RenderPassEvent renderPassEvent { get; set; } = RenderPassEvent.AfterRenderingOpaques;
        public bool requiresIntermediateTexture { get; set; }
        /// <summary>Records the pass into the frame's render graph.</summary>
        public virtual void RecordRenderGraph(RenderGraph _renderGraph, ContextContainer _frameData) { }
    }

    /// <summary>A camera's renderer: the passes enqueued for the frame, ordered by their event.</summary>
    public class ScriptableRenderer {
        protected readonly List<ScriptableRenderPass> activeRenderPassQueue = new();
        public void EnqueuePass(ScriptableRenderPass _pass) {
            int i = activeRenderPassQueue.FindLastIndex(_p => _p.renderPassEvent <= _pass.renderPassEvent);
            activeRenderPassQueue.Insert(i + 1, _pass);
        }
    }

    public sealed class UniversalRenderer : ScriptableRenderer {
        /// <summary>
        /// _desc and _clear are ignored: the handle carries only _name and a fresh id, whereas
        /// Unity creates a texture of that size and format.
        /// </summary>
        public static TextureHandle CreateRenderGraphTexture(RenderGraph _renderGraph, RenderTextureDescriptor _desc, string _name, bool _clear) => _renderGraph.CreateTexture(_name);
    }

    public abstract class ScriptableRendererFeature : ScriptableObject, IDisposable {
        /// <summary>Unity creates the feature's passes when the asset is enabled.</summary>
        protected void OnEnable() => Create();
        public abstract void Create();
        public abstract void AddRenderPasses(ScriptableRenderer _renderer, ref RenderingData _renderingData);
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool _disposing) { }
    }

    public class UniversalCameraData : ContextItem {
        public Camera camera;
        public CameraType cameraType = CameraType.Game;
        public RenderTextureDescriptor cameraTargetDescriptor;
        public override void Reset() { camera = null; cameraType = CameraType.Game; cameraTargetDescriptor = default; }
    }

    public class UniversalResourceData : ContextItem {
        public TextureHandle activeColorTexture { get; set; }
        public TextureHandle activeDepthTexture { get; set; }
        public bool isActiveTargetBackBuffer { get; set; }
        public override void Reset() { activeColorTexture = default; activeDepthTexture = default; isActiveTargetBackBuffer = false; }
    }

    public class UniversalRenderingData : ContextItem {
        public CullingResults cullResults;
        public override void Reset() { cullResults = default; }
    }

    public class UniversalLightData : ContextItem {
        public override void Reset() { }
    }

    public static class RenderingUtils {
        public static DrawingSettings CreateDrawingSettings(List<ShaderTagId> _shaderTagIdList, UniversalRenderingData _renderingData, UniversalCameraData _cameraData, UniversalLightData _lightData, SortingCriteria _sortingCriteria) {
            // _renderingData, _cameraData and _lightData go unused here, while Unity reads camera
            // and light settings from them.
            var settings = new DrawingSettings(_shaderTagIdList.Count > 0 ? _shaderTagIdList[0] : default, _sortingCriteria);
            for (int i = 1; i < _shaderTagIdList.Count; i++) settings.SetShaderPassName(i, _shaderTagIdList[i]);
            return settings;
        }
    }

    /// <summary>
    /// Only saturation is kept, unlike Unity's class, which also has post-exposure, contrast,
    /// colour filter and hue shift.
    /// </summary>
    public sealed class ColorAdjustments : VolumeComponent {
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }
}
