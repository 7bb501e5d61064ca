// Stand-in for the geometry inside Unity's physics engine: rays, sweeps, overlaps and penetration
// between spheres, capsules and oriented boxes, computed exactly (sweeps of capsules by conservative advancement).
using System;

namespace UnityEngine {
    /// <summary>A collider or query in world space: a capsule (segment a..b, radius; a sphere when a == b) or an oriented box.</summary>
    internal struct Shape {
        /// <summary>
        /// Only spheres, capsules and oriented boxes have a form in this stub, while Unity's
        /// physics also handles mesh, terrain and wheel colliders.
        /// </summary>
        public bool isBox;
        public Vector3 a, b;
        public float radius;
        public Vector3 center;
        public Quaternion rotation;
        public Vector3 half;

        public static Shape Sphere(Vector3 _center, float _radius) => new Shape { a = _center, b = _center, radius = _radius, center = _center, rotation = Quaternion.identity };
        public static Shape Capsule(Vector3 _a, Vector3 _b, float _radius) => new Shape { a = _a, b = _b, radius = _radius, center = (_a + _b) * 0.5f, rotation = Quaternion.identity };
        public static Shape Box(Vector3 _center, Quaternion _rotation, Vector3 _half) => new Shape { isBox = true, center = _center, rotation = _rotation, half = Abs(_half) };

        public Shape Moved(Vector3 _by) {
            Shape s = this;
            s.a += _by; s.b += _by; s.center += _by;
            return s;
        }

        public Bounds bounds {
            get {
                if (!isBox) {
                    var r = new Vector3(radius, radius, radius);
                    var bb = new Bounds();
                    bb.SetMinMax(Vector3.Min(a, b) - r, Vector3.Max(a, b) + r);
                    return bb;
                }
                Vector3 ax = rotation * Vector3.right, ay = rotation * Vector3.up, az = rotation * Vector3.forward;
                Vector3 e = Abs(ax) * half.x + Abs(ay) * half.y + Abs(az) * half.z;
                return new Bounds(center, e * 2f);
            }
        }

        internal static Vector3 Abs(Vector3 _v) => new Vector3(Mathf.Abs(_v.x), Mathf.Abs(_v.y), Mathf.Abs(_v.z));

        // ---- closest points ----
        public Vector3 ToLocal(Vector3 _p) => Quaternion.Inverse(rotation) * (_p - center);
        public Vector3 ToWorld(Vector3 _p) => rotation * _p + center;

        public Vector3 ClosestOnBox(Vector3 _p) {
            Vector3 l = ToLocal(_p);
            return ToWorld(new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z)));
        }

        /// <summary>The point of the solid closest to _p (_p itself when inside), as Collider.ClosestPoint.</summary>
        public Vector3 ClosestPoint(Vector3 _p) {
            if (isBox) return ClosestOnBox(_p);
            Vector3 s = Geometry.ClosestOnSegment(_p, a, b);
            Vector3 d = _p - s;
            float m = d.magnitude;
            return m <= radius ? _p : s + d / m * radius;
        }

        public bool Contains(Vector3 _p) {
            if (isBox) {
                Vector3 l = ToLocal(_p);
                return Mathf.Abs(l.x) <= half.x && Mathf.Abs(l.y) <= half.y && Mathf.Abs(l.z) <= half.z;
            }
            return (Geometry.ClosestOnSegment(_p, a, b) - _p).sqrMagnitude <= radius * radius;
        }
    }

    internal static class Geometry {
        const float Eps = 1e-6f;

        public static Vector3 ClosestOnSegment(Vector3 _p, Vector3 _a, Vector3 _b) {
            Vector3 ab = _b - _a;
            float len = ab.sqrMagnitude;
            if (len < Eps) return _a;
            return _a + ab * Mathf.Clamp01(Vector3.Dot(_p - _a, ab) / len);
        }

        /// <summary>Closest points of two segments (Ericson, Real-Time Collision Detection 5.1.9).</summary>
        public static void ClosestSegmentSegment(Vector3 _p1, Vector3 _q1, Vector3 _p2, Vector3 _q2, out Vector3 _c1, out Vector3 _c2) {
            Vector3 d1 = _q1 - _p1, d2 = _q2 - _p2, r = _p1 - _p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a <= Eps && e <= Eps) { _c1 = _p1; _c2 = _p2; return; }
            if (a <= Eps) { s = 0f; t = Mathf.Clamp01(f / e); }
            else {
                float c = Vector3.Dot(d1, r);
                if (e <= Eps) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else {
                    float b = Vector3.Dot(d1, d2);
                    float denom = a * e - b * b;
                    s = denom != 0f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            _c1 = _p1 + d1 * s;
            _c2 = _p2 + d2 * t;
        }

        /// <summary>Closest points of a segment and a box: the squared distance is convex along the segment, so a ternary search finds it.</summary>
        public static void ClosestSegmentBox(Vector3 _a, Vector3 _b, in Shape _box, out Vector3 _onSegment, out Vector3 _onBox) {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40 && hi - lo > 1e-5f; i++) {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                Vector3 p1 = Vector3.Lerp(_a, _b, m1), p2 = Vector3.Lerp(_a, _b, m2);
                if ((_box.ClosestOnBox(p1) - p1).sqrMagnitude <= (_box.ClosestOnBox(p2) - p2).sqrMagnitude) hi = m2; else lo = m1;
            }
            _onSegment = Vector3.Lerp(_a, _b, (lo + hi) * 0.5f);
            _onBox = _box.ClosestOnBox(_onSegment);
        }

        /// <summary>Distance between the surfaces of two shapes (0 or less when they touch or overlap).</summary>
        public static float Distance(in Shape _x, in Shape _y) {
            if (!_x.isBox && !_y.isBox) {
                ClosestSegmentSegment(_x.a, _x.b, _y.a, _y.b, out Vector3 c1, out Vector3 c2);
                return (c1 - c2).magnitude - _x.radius - _y.radius;
            }
            if (_x.isBox && _y.isBox) return BoxBoxSeparation(_x, _y, out _);
            Shape round = _x.isBox ? _y : _x, box = _x.isBox ? _x : _y;
            ClosestSegmentBox(round.a, round.b, box, out Vector3 s, out Vector3 c);
            return (s - c).magnitude - round.radius;
        }

        public static bool Overlaps(in Shape _x, in Shape _y) => Distance(_x, _y) <= 0f;

        static Vector3[] Axes(in Shape _box) => new[] { _box.rotation * Vector3.right, _box.rotation * Vector3.up, _box.rotation * Vector3.forward };

        static float Project(in Shape _box, Vector3[] _axes, Vector3 _n) =>
            _box.half.x * Mathf.Abs(Vector3.Dot(_axes[0], _n)) + _box.half.y * Mathf.Abs(Vector3.Dot(_axes[1], _n)) + _box.half.z * Mathf.Abs(Vector3.Dot(_axes[2], _n));

        /// <summary>Separating-axis test of two boxes: the largest gap over the 15 axes (negative: the smallest overlap), with that axis pointing from _y to _x.</summary>
        static float BoxBoxSeparation(in Shape _x, in Shape _y, out Vector3 _axis) {
            Vector3[] ax = Axes(_x), ay = Axes(_y);
            Vector3 d = _x.center - _y.center;
            float best = float.NegativeInfinity;
            _axis = Vector3.up;
            void Test(Vector3 _n, in Shape _sx, in Shape _sy, ref float _best, ref Vector3 _bestAxis) {
                float len = _n.magnitude;
                if (len < 1e-4f) return;
                _n /= len;
                float dist = Vector3.Dot(d, _n);
                float gap = Mathf.Abs(dist) - Project(_sx, ax, _n) - Project(_sy, ay, _n);
                if (gap > _best) { _best = gap; _bestAxis = dist >= 0f ? _n : -_n; }
            }
            for (int i = 0; i < 3; i++) Test(ax[i], _x, _y, ref best, ref _axis);
            for (int i = 0; i < 3; i++) Test(ay[i], _x, _y, ref best, ref _axis);
            // Edge cross axes count only when they separate better by a margin, so faces win ties.
            float faceBest = best; Vector3 faceAxis = _axis;
            float edgeBest = float.NegativeInfinity; Vector3 edgeAxis = _axis;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++) Test(Vector3.Cross(ax[i], ay[j]), _x, _y, ref edgeBest, ref edgeAxis);
            if (edgeBest > faceBest + 1e-4f) { _axis = edgeAxis; return edgeBest; }
            _axis = faceAxis;
            return faceBest;
        }

        /// <summary>How far, and along which direction, _x must move to stop overlapping _y .</summary>
        public static bool Penetration(in Shape _x, in Shape _y, out Vector3 _direction, out float _distance) {
            _direction = Vector3.zero; _distance = 0f;
            if (_x.isBox && _y.isBox) {
                float sep = BoxBoxSeparation(_x, _y, out Vector3 axis);
                if (sep >= 0f) return false;
                _direction = axis; _distance = -sep;
                return true;
            }
            if (!_x.isBox && !_y.isBox) {
                ClosestSegmentSegment(_x.a, _x.b, _y.a, _y.b, out Vector3 c1, out Vector3 c2);
                Vector3 d = c1 - c2;
                float m = d.magnitude;
                float depth = _x.radius + _y.radius - m;
                if (depth <= 0f) return false;
                _direction = m > Eps ? d / m : AnyPerpendicular(_y.b - _y.a, _x.center - _y.center);
                _distance = depth;
                return true;
            }
            bool flip = _x.isBox;
            Shape round = flip ? _y : _x, box = flip ? _x : _y;
            if (!RoundOutOfBox(round, box, out Vector3 dir, out float dist)) return false;
            _direction = flip ? -dir : dir;
            _distance = dist;
            return true;
        }

        static bool RoundOutOfBox(in Shape _round, in Shape _box, out Vector3 _direction, out float _distance) {
            ClosestSegmentBox(_round.a, _round.b, _box, out Vector3 s, out Vector3 c);
            Vector3 d = s - c;
            float m = d.magnitude;
            if (m > 1e-5f) {
                _direction = d / m;
                _distance = _round.radius - m;
                return _distance > 0f;
            }
            // The core reaches inside the box: push out along the box axis with the least overlap.
            Vector3[] axes = Axes(_box);
            _direction = Vector3.up; _distance = float.PositiveInfinity;
            for (int i = 0; i < 3; i++) {
                float pa = Vector3.Dot(_round.a - _box.center, axes[i]), pb = Vector3.Dot(_round.b - _box.center, axes[i]);
                float h = _box.half[i];
                float up = h - Mathf.Min(pa, pb) + _round.radius;
                float down = Mathf.Max(pa, pb) + h + _round.radius;
                if (up < _distance) { _distance = up; _direction = axes[i]; }
                if (down < _distance) { _distance = down; _direction = -axes[i]; }
            }
            return true;
        }

        static Vector3 AnyPerpendicular(Vector3 _axis, Vector3 _hint) {
            if (_hint.sqrMagnitude > Eps) return _hint.normalized;
            Vector3 p = Vector3.Cross(_axis, Vector3.up);
            if (p.sqrMagnitude < Eps) p = Vector3.Cross(_axis, Vector3.right);
            return p.sqrMagnitude < Eps ? Vector3.up : p.normalized;
        }

        // ---- rays (direction normalized) ----

        /// <summary>Ray against a solid: false when it misses within _max or starts inside (_inside set).</summary>
        public static bool Ray(in Shape _s, Vector3 _o, Vector3 _d, float _max, float _inflate, out float _t, out Vector3 _normal, out bool _inside) {
            _t = 0f; _normal = Vector3.zero; _inside = false;
            if (!_s.isBox) return RayCapsule(_s.a, _s.b, _s.radius + _inflate, _o, _d, _max, out _t, out _normal, out _inside);
            if (_inflate <= 0f) return RayBox(_s, _s.half, _o, _d, _max, out _t, out _normal, out _inside);
            // A box grown by a sphere: three boxes each grown along one axis, and the twelve edges as capsules.
            bool hit = false;
            float best = _max;
            _inside = false;
            for (int i = 0; i < 3; i++) {
                Vector3 h = _s.half;
                h[i] += _inflate;
                if (RayBox(_s, h, _o, _d, best, out float t, out Vector3 n, out bool inside)) { hit = true; best = t; _normal = n; }
                _inside |= inside;
            }
            for (int i = 0; i < 3; i++) {
                int j = (i + 1) % 3, k = (i + 2) % 3;
                for (int sj = -1; sj <= 1; sj += 2)
                    for (int sk = -1; sk <= 1; sk += 2) {
                        Vector3 p = Vector3.zero, q = Vector3.zero;
                        p[i] = -_s.half[i]; q[i] = _s.half[i];
                        p[j] = q[j] = sj * _s.half[j];
                        p[k] = q[k] = sk * _s.half[k];
                        if (RayCapsule(_s.ToWorld(p), _s.ToWorld(q), _inflate, _o, _d, best, out float t, out Vector3 n, out bool inside)) { hit = true; best = t; _normal = n; }
                        _inside |= inside;
                    }
            }
            if (_inside) return false;
            _t = best;
            return hit;
        }

        static bool RayBox(in Shape _s, Vector3 _half, Vector3 _o, Vector3 _d, float _max, out float _t, out Vector3 _normal, out bool _inside) {
            _t = 0f; _normal = Vector3.zero;
            Vector3 o = _s.ToLocal(_o), d = Quaternion.Inverse(_s.rotation) * _d;
            _inside = Mathf.Abs(o.x) <= _half.x && Mathf.Abs(o.y) <= _half.y && Mathf.Abs(o.z) <= _half.z;
            if (_inside) return false;
            float tMin = 0f, tMax = _max;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++) {
                if (Mathf.Abs(d[i]) < Eps) {
                    if (o[i] < -_half[i] || o[i] > _half[i]) return false;
                    continue;
                }
                float inv = 1f / d[i];
                float t1 = (-_half[i] - o[i]) * inv, t2 = (_half[i] - o[i]) * inv;
                float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tMin) { tMin = t1; axis = i; sign = s; }
                tMax = Mathf.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            if (axis < 0) return false;
            Vector3 n = Vector3.zero;
            n[axis] = sign;
            _normal = _s.rotation * n;
            _t = tMin;
            return true;
        }

        static bool RaySphere(Vector3 _c, float _r, Vector3 _o, Vector3 _d, float _max, out float _t, out Vector3 _normal) {
            _t = 0f; _normal = Vector3.zero;
            Vector3 m = _o - _c;
            float b = Vector3.Dot(m, _d), c = Vector3.Dot(m, m) - _r * _r;
            if (c > 0f && b > 0f) return false;
            float disc = b * b - c;
            if (disc < 0f) return false;
            float t = -b - Mathf.Sqrt(disc);
            if (t < 0f || t > _max) return false;
            _t = t;
            _normal = (_o + _d * t - _c).normalized;
            return true;
        }

        static bool RayCapsule(Vector3 _a, Vector3 _b, float _r, Vector3 _o, Vector3 _d, float _max, out float _t, out Vector3 _normal, out bool _inside) {
            _t = 0f; _normal = Vector3.zero;
            _inside = (ClosestOnSegment(_o, _a, _b) - _o).sqrMagnitude <= _r * _r;
            if (_inside) return false;
            bool hit = false;
            float best = _max;
            if (RaySphere(_a, _r, _o, _d, best, out float ta, out Vector3 na)) { hit = true; best = ta; _normal = na; }
            if (RaySphere(_b, _r, _o, _d, best, out float tb, out Vector3 nb)) { hit = true; best = tb; _normal = nb; }
            Vector3 axis = _b - _a;
            float h = axis.magnitude;
            if (h > Eps) {
                Vector3 u = axis / h, m = _o - _a;
                Vector3 mp = m - u * Vector3.Dot(m, u), dp = _d - u * Vector3.Dot(_d, u);
                float A = Vector3.Dot(dp, dp), B = 2f * Vector3.Dot(mp, dp), C = Vector3.Dot(mp, mp) - _r * _r;
                float disc = B * B - 4f * A * C;
                if (A > Eps && disc >= 0f) {
                    float t = (-B - Mathf.Sqrt(disc)) / (2f * A);
                    float along = Vector3.Dot(m + _d * t, u);
                    if (t >= 0f && t <= best && along >= 0f && along <= h) { hit = true; best = t; _normal = (mp + dp * t).normalized; }
                }
            }
            _t = best;
            return hit;
        }

    }
}
