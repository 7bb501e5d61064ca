// Stand-in for Unity's renderers, meshes, lights and gizmos: state holders (nothing is drawn); bounds are
// computed from the meshes as Unity does.
using System;
using UnityEngine.Rendering;

namespace UnityEngine {
    public class Mesh : Object {
        Vector3[] verticesField = Array.Empty<Vector3>();
        public Vector3[] vertices {
            get => (Vector3[])verticesField.Clone();
            set { verticesField = value != null ? (Vector3[])value.Clone() : Array.Empty<Vector3>(); RecalculateBounds(); }
        }
        /// <summary>
        /// No check is made here that the indices lie within the vertex array, while Unity rejects
        /// such triangles with an error.
        /// </summary>
        public int[] triangles { get; set; } = Array.Empty<int>();
        public int vertexCount => verticesField.Length;
        public Bounds bounds { get; set; }

        public void RecalculateBounds() {
            if (verticesField.Length == 0) { bounds = default; return; }
            var b = new Bounds(verticesField[0], Vector3.zero);
            foreach (Vector3 v in verticesField) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>The axis-aligned box around _local carried through _matrix.</summary>
        internal static Bounds Transform(Bounds _local, Matrix4x4 _matrix) {
            Vector3 c = _matrix.MultiplyPoint3x4(_local.center);
            Vector3 e = _local.extents;
            var world = new Vector3(
                Mathf.Abs(_matrix.m00) * e.x + Mathf.Abs(_matrix.m01) * e.y + Mathf.Abs(_matrix.m02) * e.z,
                Mathf.Abs(_matrix.m10) * e.x + Mathf.Abs(_matrix.m11) * e.y + Mathf.Abs(_matrix.m12) * e.z,
                Mathf.Abs(_matrix.m20) * e.x + Mathf.Abs(_matrix.m21) * e.y + Mathf.Abs(_matrix.m22) * e.z);
            return new Bounds(c, world * 2f);
        }
    }

    public sealed class MeshFilter : Component {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component {
        Material[] materials_ = Array.Empty<Material>();
        bool[] instanced = Array.Empty<bool>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public uint renderingLayerMask { get; set; } = 1u;

        public Material sharedMaterial {
            get => materials_.Length > 0 ? materials_[0] : null;
            set {
                if (materials_.Length == 0) sharedMaterials = new[] { value };
                else { materials_[0] = value; instanced[0] = false; }
            }
        }
        public Material[] sharedMaterials {
            get => (Material[])materials_.Clone();
            set { materials_ = value != null ? (Material[])value.Clone() : Array.Empty<Material>(); instanced = new bool[materials_.Length]; }
        }
        /// <summary>As Unity: reading gives this renderer its own copy of the material.</summary>
        public Material material {
            get => materials_.Length > 0 ? Own(0) : null;
            set => sharedMaterial = value;
        }

        Material Own(int _index) {
            if (!instanced[_index] && materials_[_index] != null) {
                materials_[_index] = new Material(materials_[_index]) { name = materials_[_index].name + " (Instance)" };
                instanced[_index] = true;
            }
            return materials_[_index];
        }

        /// <summary>The mesh box in the renderer's local space; an empty box at the origin without a mesh.</summary>
        internal virtual Bounds LocalMeshBounds => default;
        internal virtual Transform BoundsSpace => transform;

        /// <summary>World axis-aligned box around the rendered mesh.</summary>
        public Bounds bounds => Mesh.Transform(LocalMeshBounds, BoundsSpace.localToWorldMatrix);
    }

    public class MeshRenderer : Renderer {
        internal override Bounds LocalMeshBounds {
            get {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                return m != null ? m.bounds : default;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }

        internal override Bounds LocalMeshBounds => sharedMesh != null ? sharedMesh.bounds : default;
        internal override Transform BoundsSpace => rootBone != null ? rootBone : transform;

        /// <summary>Headless there is no animation: the baked mesh is the bind pose, scaled by the transform when _useScale.</summary>
        public void BakeMesh(Mesh _mesh, bool _useScale) {
            if (_mesh == null) return;
            Vector3[] v = sharedMesh != null ? sharedMesh.vertices : Array.Empty<Vector3>();
            if (_useScale) {
                Vector3 s = transform.lossyScale;
                for (int i = 0; i < v.Length; i++) v[i] = Vector3.Scale(v[i], s);
            }
            _mesh.vertices = v;
            _mesh.triangles = sharedMesh != null ? (int[])sharedMesh.triangles.Clone() : Array.Empty<int>();
        }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Rectangle = 3, Disc = 4 }

    public class Light : Behaviour {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    /// <summary>Editor drawing aids: the calls keep the colour and matrix, and draw nothing.</summary>
    public static class Gizmos {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawLine(Vector3 _from, Vector3 _to) { }
        public static void DrawWireSphere(Vector3 _center, float _radius) { }
        public static void DrawMesh(Mesh _mesh) { }
    }

    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    /// <summary>Rendering layers (the bits of Renderer.renderingLayerMask), named in the project's table.</summary>
    public struct RenderingLayerMask {
        /// <summary>
        /// Names come from this fixed table, unlike Unity, which reads them from the project's
        /// settings. A name not in the table gives -1, and so does an empty _name, so the empty
        /// slots can never be found.
        /// </summary>
        static readonly string[] names = { "Default", "", "", "", "", "", "", "CharacterPreview", "Outline" };

        uint mask;
        public uint value { get => mask; set => mask = value; }
        public static implicit operator uint(RenderingLayerMask _mask) => _mask.mask;
        public static implicit operator RenderingLayerMask(uint _value) => new RenderingLayerMask { mask = _value };

        public static int NameToRenderingLayer(string _name) => string.IsNullOrEmpty(_name) ? -1 : Array.IndexOf(names, _name);
    }

    public struct RenderTextureDescriptor {
        public RenderTextureDescriptor(int _width, int _height) : this() {
            width = _width; height = _height; msaaSamples = 1;
            graphicsFormat = Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm;
        }
        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        public Experimental.Rendering.GraphicsFormat graphicsFormat { get; set; }
        public Experimental.Rendering.GraphicsFormat depthStencilFormat { get; set; }
    }
}

namespace UnityEngine.Experimental.Rendering {
    public enum GraphicsFormat { None = 0, R8G8B8A8_UNorm = 8 }
}
