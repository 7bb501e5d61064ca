// Stand-in for Unity's render graph (UnityEngine.Rendering and .RenderGraphModule): passes are recorded with
// their data, attachments and render functions; headless nothing executes them and nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering {
    public struct ShaderTagId : IEquatable<ShaderTagId> {
        public ShaderTagId(string _name) { name = _name ?? ""; }
        public string name { get; }
        public bool Equals(ShaderTagId _other) => name == _other.name;
        public override bool Equals(object _obj) => _obj is ShaderTagId t && Equals(t);
        public override int GetHashCode() => (name ?? "").GetHashCode();
        public override string ToString() => name;
    }

    [Flags]
    public enum SortingCriteria {
        None = 0, SortingLayer = 1, RenderQueue = 2, BackToFront = 4, QuantizedFrontToBack = 8, OptimizeStateChanges = 16, CanvasOrder = 32, RendererPriority = 64,
        CommonOpaque = SortingLayer | RenderQueue | QuantizedFrontToBack | OptimizeStateChanges | CanvasOrder,
        CommonTransparent = SortingLayer | RenderQueue | BackToFront | OptimizeStateChanges
    }

    public struct RenderQueueRange {
        public RenderQueueRange(int _lowerBound, int _upperBound) { lowerBound = _lowerBound; upperBound = _upperBound; }
        public int lowerBound { get; set; }
        public int upperBound { get; set; }
        public static RenderQueueRange all => new RenderQueueRange(0, 5000);
    }

    public struct FilteringSettings {
        public FilteringSettings(RenderQueueRange? _renderQueueRange = null, int _layerMask = -1, uint _renderingLayerMask = uint.MaxValue) {
            renderQueueRange = _renderQueueRange ?? RenderQueueRange.all;
            layerMask = _layerMask;
            renderingLayerMask = _renderingLayerMask;
        }
        public RenderQueueRange renderQueueRange { get; set; }
        public int layerMask { get; set; }
        public uint renderingLayerMask { get; set; }
    }

    public struct DrawingSettings {
        ShaderTagId[] passes;
        public DrawingSettings(ShaderTagId _shaderPassName, SortingCriteria _sortingCriteria) : this() {
            passes = new ShaderTagId[16];
            passes[0] = _shaderPassName;
            sortingCriteria = _sortingCriteria;
        }
        public SortingCriteria sortingCriteria { get; set; }
        public Material overrideMaterial { get; set; }
        public int overrideMaterialPassIndex { get; set; }
        public void SetShaderPassName(int _index, ShaderTagId _shaderPassName) => (passes ??= new ShaderTagId[16])[_index] = _shaderPassName;
    }

    /// <summary>What culling left visible: headless nothing is culled or drawn, so it carries nothing.</summary>
    public struct CullingResults { }

    public struct RendererListParams {
        public RendererListParams(CullingResults _cullingResults, DrawingSettings _drawSettings, FilteringSettings _filteringSettings) {
            cullingResults = _cullingResults; drawSettings = _drawSettings; filteringSettings = _filteringSettings;
        }
        public CullingResults cullingResults;
        public DrawingSettings drawSettings;
        public FilteringSettings filteringSettings;
    }

    /// <summary>A command buffer of a raster pass: keeps the commands given to it, in order.</summary>
    public class RasterCommandBuffer {
        public readonly List<string> commands = new();
        /// <summary>
        /// Keeps a text line naming the list's id, where Unity's buffer records a draw of the
        /// list's renderers.
        /// </summary>
        public void DrawRendererList(RenderGraphModule.RendererListHandle _rendererList) => commands.Add("DrawRendererList " + _rendererList.id);
    }

    public static class Blitter {
        /// <summary>
        /// Adds only a text line and ignores _scaleBias, where Unity's Blitter draws _source
        /// through the material's pass into the current target.
        /// </summary>
        public static void BlitTexture(RasterCommandBuffer _cmd, RenderGraphModule.TextureHandle _source, Vector4 _scaleBias, Material _material, int _pass) =>
            _cmd.commands.Add($"BlitTexture {_source.name} {_material?.name} pass {_pass}");
    }

    /// <summary>The per-frame data a render pass reads (camera, resources, lights ...), one item of each type.</summary>
    public abstract class ContextItem {
        public abstract void Reset();
    }

    public class ContextContainer : IDisposable {
        readonly Dictionary<Type, ContextItem> items = new();
        public T Get<T>() where T : ContextItem, new() {
            if (!items.TryGetValue(typeof(T), out ContextItem item)) throw new InvalidOperationException($"Type {typeof(T).FullName} has not been created yet.");
            return (T)item;
        }
        public T Create<T>() where T : ContextItem, new() {
            var item = new T();
            items[typeof(T)] = item;
            return item;
        }
        public bool Contains<T>() where T : ContextItem, new() => items.ContainsKey(typeof(T));
        public void Dispose() {
            foreach (ContextItem item in items.Values) item.Reset();
            items.Clear();
        }
    }
}

namespace UnityEngine.Rendering.RenderGraphModule {
    [Flags]
    public enum AccessFlags { None = 0, Read = 1, Write = 2, Discard = 4, WriteAll = Write | Discard, ReadWrite = Read | Write }

    public struct TextureHandle {
        internal int id;
        internal string name;
        public bool IsValid() => id != 0;
    }

    public struct RendererListHandle {
        internal int id;
        public bool IsValid() => id != 0;
    }

    public class RasterGraphContext {
        public RasterCommandBuffer cmd { get; } = new RasterCommandBuffer();
    }

    public delegate void BaseRenderFunc<PassData, ContextType>(PassData _data, ContextType _renderGraphContext) where PassData : class, new();

    public interface IRasterRenderGraphBuilder : IDisposable {
        void UseTexture(in TextureHandle _input, AccessFlags _flags = AccessFlags.Read);
        void UseRendererList(in RendererListHandle _input);
        void SetRenderAttachment(TextureHandle _tex, int _index, AccessFlags _flags = AccessFlags.Write);
        void SetRenderAttachmentDepth(TextureHandle _tex, AccessFlags _flags = AccessFlags.ReadWrite);
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> _renderFunc) where PassData : class, new();
    }

    /// <summary>A recorded pass: its name, data, what it reads and writes, and its render function.</summary>
    public sealed class RenderGraphPass {
        public string name;
        public object data;
        public readonly List<(TextureHandle texture, AccessFlags flags)> textures = new();
        public readonly List<RendererListHandle> rendererLists = new();
        public readonly Dictionary<int, TextureHandle> colorAttachments = new();
        public TextureHandle depthAttachment;
        public Delegate renderFunc;
    }

    public class RenderGraph {
        int nextId;
        readonly Dictionary<int, RendererListParams> rendererLists = new();
        public string name { get; }
        /// <summary>The passes recorded this frame, in order.</summary>
        public readonly List<RenderGraphPass> passes = new();

        public RenderGraph(string _name = "RenderGraph") { name = _name; }

        /// <summary>
        /// _file and _line are ignored. The pass joins passes only when the returned builder is
        /// disposed, so a builder that is never disposed leaves no pass behind.
        /// </summary>
        public IRasterRenderGraphBuilder AddRasterRenderPass<PassData>(string _passName, out PassData _passData, string _file = "", int _line = 0) where PassData : class, new() {
            _passData = new PassData();
            var pass = new RenderGraphPass { name = _passName, data = _passData };
            return new Builder(this, pass);
        }

        public RendererListHandle CreateRendererList(in RendererListParams _desc) {
            var handle = new RendererListHandle { id = ++nextId };
            rendererLists[handle.id] = _desc;
            return handle;
        }

        internal TextureHandle CreateTexture(string _name) => new TextureHandle { id = ++nextId, name = _name };

        sealed class Builder : IRasterRenderGraphBuilder {
            readonly RenderGraph graph;
            readonly RenderGraphPass pass;
            public Builder(RenderGraph _graph, RenderGraphPass _pass) { graph = _graph; pass = _pass; }
            public void UseTexture(in TextureHandle _input, AccessFlags _flags = AccessFlags.Read) => pass.textures.Add((_input, _flags));
            public void UseRendererList(in RendererListHandle _input) => pass.rendererLists.Add(_input);
            /// <summary>
            /// _flags is dropped here and in SetRenderAttachmentDepth, unlike UseTexture, which
            /// keeps it. Unity applies these flags to the attachment's access.
            /// </summary>
            public void SetRenderAttachment(TextureHandle _tex, int _index, AccessFlags _flags = AccessFlags.Write) => pass.colorAttachments[_index] = _tex;
            public void SetRenderAttachmentDepth(TextureHandle _tex, AccessFlags _flags = AccessFlags.ReadWrite) => pass.depthAttachment = _tex;
            /// <summary>
            /// The function is only stored, and nothing in this stub calls it. Unity's render graph
            /// calls it when it executes the pass.
            /// </summary>
            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> _renderFunc) where PassData : class, new() => pass.renderFunc = _renderFunc;
            public void Dispose() => graph.passes.Add(pass);
        }
    }
}
