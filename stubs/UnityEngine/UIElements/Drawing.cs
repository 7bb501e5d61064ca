// Stand-in for UI Toolkit's vector and mesh drawing (Painter2D, MeshGenerationContext): headless, the calls are taken and nothing is drawn.
using System;

namespace UnityEngine.UIElements {
    public enum LineCap { Butt = 0, Round = 1 }
    public enum LineJoin { Miter = 0, Bevel = 1, Round = 2 }
    public enum ArcDirection { Clockwise = 0, CounterClockwise = 1 }
    public enum FillRule { NonZero = 0, OddEven = 1 }

    public struct Vertex {
        public Vector3 position;
        public Color32 tint;
        public Vector2 uv;
    }

    /// <summary>The vertices and indices a mesh was given (kept, not drawn).</summary>
    public class MeshWriteData {
        readonly Vertex[] vertices;
        readonly ushort[] indices;
        int nextVertex, nextIndex;

        internal MeshWriteData(int _vertexCount, int _indexCount) {
            vertices = new Vertex[_vertexCount];
            indices = new ushort[_indexCount];
        }

        public int vertexCount => vertices.Length;

        public void SetNextVertex(Vertex _vertex) {
            if (nextVertex >= vertices.Length) throw new ArgumentOutOfRangeException(nameof(_vertex), "More vertices than allocated");
            vertices[nextVertex++] = _vertex;
        }

        public void SetNextIndex(ushort _index) {
            if (nextIndex >= indices.Length) throw new ArgumentOutOfRangeException(nameof(_index), "More indices than allocated");
            indices[nextIndex++] = _index;
        }


    }

    public class MeshGenerationContext {
        Painter2D painter;
        internal MeshGenerationContext(VisualElement _element) { visualElement = _element; }

        public VisualElement visualElement { get; }
        public Painter2D painter2D => painter ??= new Painter2D();

        /// <summary>
        /// The texture is ignored and nothing is drawn; in Unity the allocated mesh is rendered
        /// with that texture as part of the element.
        /// </summary>
        public MeshWriteData Allocate(int _vertexCount, int _indexCount, Texture _texture = null) => new MeshWriteData(_vertexCount, _indexCount);
    }

    /// <summary>Vector drawing: keeps its pen state; paths are not drawn.</summary>
    public class Painter2D : IDisposable {
        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.black;
        public LineJoin lineJoin { get; set; } = LineJoin.Miter;
        public LineCap lineCap { get; set; } = LineCap.Butt;

        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 _pos) { }
        public void LineTo(Vector2 _pos) { }
        public void ArcTo(Vector2 _p1, Vector2 _p2, float _radius) { }
        public void Arc(Vector2 _center, float _radius, Angle _startAngle, Angle _endAngle, ArcDirection _direction = ArcDirection.Clockwise) { }
        public void BezierCurveTo(Vector2 _p1, Vector2 _p2, Vector2 _p3) { }
        public void QuadraticCurveTo(Vector2 _p1, Vector2 _p2) { }
        /// <summary>
        /// Stroke and Fill draw nothing here, and the path calls above keep no points; in Unity
        /// they tessellate the current path into the element's mesh.
        /// </summary>
        public void Stroke() { }
        public void Fill(FillRule _fillRule = FillRule.NonZero) { }
        public void Clear() { }
        public void Dispose() { }
    }
}
