// Stand-in for Unity's Quaternion: rotations in degrees, Euler order ZXY (z, then x, then y), left-handed.
using System;
using System.Globalization;

namespace UnityEngine {
    public struct Quaternion : IEquatable<Quaternion>, IFormattable {
        public const float kEpsilon = 0.000001f;

        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w) {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public float this[int index] {
            get {
                switch (index) {
                    case 0: return x;
                    case 1: return y;
                    case 2: return z;
                    case 3: return w;
                    default: throw new IndexOutOfRangeException("Invalid Quaternion index!");
                }
            }
            set {
                switch (index) {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    case 3: w = value; break;
                    default: throw new IndexOutOfRangeException("Invalid Quaternion index!");
                }
            }
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion lhs, Quaternion rhs) {
            return new Quaternion(
                lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
                lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z,
                lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x,
                lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);
        }

        // Rotates the point by the rotation.
        public static Vector3 operator *(Quaternion rotation, Vector3 point) {
            float x = rotation.x * 2f;
            float y = rotation.y * 2f;
            float z = rotation.z * 2f;
            float xx = rotation.x * x;
            float yy = rotation.y * y;
            float zz = rotation.z * z;
            float xy = rotation.x * y;
            float xz = rotation.x * z;
            float yz = rotation.y * z;
            float wx = rotation.w * x;
            float wy = rotation.w * y;
            float wz = rotation.w * z;

            Vector3 res;
            res.x = (1f - (yy + zz)) * point.x + (xy - wz) * point.y + (xz + wy) * point.z;
            res.y = (xy + wz) * point.x + (1f - (xx + zz)) * point.y + (yz - wx) * point.z;
            res.z = (xz - wy) * point.x + (yz + wx) * point.y + (1f - (xx + yy)) * point.z;
            return res;
        }

        private static bool IsEqualUsingDot(float dot) => dot > 1f - kEpsilon;

        public static bool operator ==(Quaternion lhs, Quaternion rhs) => IsEqualUsingDot(Dot(lhs, rhs));
        public static bool operator !=(Quaternion lhs, Quaternion rhs) => !(lhs == rhs);

        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        public static Quaternion Inverse(Quaternion rotation) => new Quaternion(-rotation.x, -rotation.y, -rotation.z, rotation.w);

        private static Quaternion Normalize(Quaternion q) {
            float mag = Mathf.Sqrt(Dot(q, q));
            if (mag < Mathf.Epsilon) {
                return identity;
            }
            return new Quaternion(q.x / mag, q.y / mag, q.z / mag, q.w / mag);
        }

        public static Quaternion AngleAxis(float angle, Vector3 axis) {
            float mag = axis.magnitude;
            if (mag < Vector3.kEpsilon) {
                return identity;
            }
            axis /= mag;
            float half = angle * Mathf.Deg2Rad * 0.5f;
            float s = Mathf.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, Mathf.Cos(half));
        }

        // Applies z, then x, then y (Unity's order), angles in degrees.
        public static Quaternion Euler(float x, float y, float z) {
            float hx = x * Mathf.Deg2Rad * 0.5f;
            float hy = y * Mathf.Deg2Rad * 0.5f;
            float hz = z * Mathf.Deg2Rad * 0.5f;
            float cx = Mathf.Cos(hx);
            float sx = Mathf.Sin(hx);
            float cy = Mathf.Cos(hy);
            float sy = Mathf.Sin(hy);
            float cz = Mathf.Cos(hz);
            float sz = Mathf.Sin(hz);
            return new Quaternion(
                cy * sx * cz + sy * cx * sz,
                sy * cx * cz - cy * sx * sz,
                cy * cx * sz - sy * sx * cz,
                cy * cx * cz + sy * sx * sz);
        }

        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        // Each angle in [0, 360), like Unity.
        public Vector3 eulerAngles {
            get => MakePositive(ToEulerRadians(this) * Mathf.Rad2Deg);
            set => this = Euler(value);
        }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards) {
            float mag = forward.magnitude;
            if (mag < Vector3.kEpsilon) {
                // Unity logs "Look rotation viewing vector is zero" and returns identity.
                return identity;
            }
            Vector3 z = forward / mag;
            Vector3 xAxis = Vector3.Cross(upwards, z);
            float xMag = xAxis.magnitude;
            if (xMag < Vector3.kEpsilon) {
                // Up is parallel to forward: Unity falls back to the shortest turn from +z.
                return FromToRotation(Vector3.forward, z);
            }
            xAxis /= xMag;
            Vector3 yAxis = Vector3.Cross(z, xAxis);
            return FromBasis(xAxis, yAxis, z);
        }

        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection) {
            Vector3 from = fromDirection.normalized;
            Vector3 to = toDirection.normalized;
            if (from == Vector3.zero || to == Vector3.zero) {
                return identity;
            }
            float dot = Vector3.Dot(from, to);
            if (dot < -1f + Vector3.kEpsilon) {
                // Opposite: half a turn about any perpendicular axis.
                Vector3 axis = Vector3.Cross(Vector3.right, from);
                if (axis.sqrMagnitude < Vector3.kEpsilon) {
                    axis = Vector3.Cross(Vector3.up, from);
                }
                axis.Normalize();
                return new Quaternion(axis.x, axis.y, axis.z, 0f);
            }
            Vector3 c = Vector3.Cross(from, to);
            return Normalize(new Quaternion(c.x, c.y, c.z, 1f + dot));
        }

        public override bool Equals(object other) => other is Quaternion q && Equals(q);
        public bool Equals(Quaternion other) => x == other.x && y == other.y && z == other.z && w == other.w;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);

        public override string ToString() => ToString(null, null);
        public string ToString(string format) => ToString(format, null);

        public string ToString(string format, IFormatProvider formatProvider) {
            if (string.IsNullOrEmpty(format)) {
                format = "F5";
            }
            formatProvider ??= CultureInfo.InvariantCulture.NumberFormat;
            return string.Format("({0}, {1}, {2}, {3})", x.ToString(format, formatProvider), y.ToString(format, formatProvider), z.ToString(format, formatProvider), w.ToString(format, formatProvider));
        }

        // Rotation from orthonormal basis columns (right, up, forward), Shepperd's method as in Unity.
        private static Quaternion FromBasis(Vector3 xAxis, Vector3 yAxis, Vector3 zAxis) {
            float m00 = xAxis.x, m01 = yAxis.x, m02 = zAxis.x;
            float m10 = xAxis.y, m11 = yAxis.y, m12 = zAxis.y;
            float m20 = xAxis.z, m21 = yAxis.z, m22 = zAxis.z;
            float trace = m00 + m11 + m22;
            Quaternion q;
            if (trace > 0f) {
                float root = Mathf.Sqrt(trace + 1f);
                q.w = 0.5f * root;
                root = 0.5f / root;
                q.x = (m21 - m12) * root;
                q.y = (m02 - m20) * root;
                q.z = (m10 - m01) * root;
            } else if (m00 >= m11 && m00 >= m22) {
                float root = Mathf.Sqrt(m00 - m11 - m22 + 1f);
                q.x = 0.5f * root;
                root = 0.5f / root;
                q.w = (m21 - m12) * root;
                q.y = (m10 + m01) * root;
                q.z = (m20 + m02) * root;
            } else if (m11 >= m22) {
                float root = Mathf.Sqrt(m11 - m22 - m00 + 1f);
                q.y = 0.5f * root;
                root = 0.5f / root;
                q.w = (m02 - m20) * root;
                q.z = (m21 + m12) * root;
                q.x = (m01 + m10) * root;
            } else {
                float root = Mathf.Sqrt(m22 - m00 - m11 + 1f);
                q.z = 0.5f * root;
                root = 0.5f / root;
                q.w = (m10 - m01) * root;
                q.x = (m02 + m20) * root;
                q.y = (m12 + m21) * root;
            }
            return Normalize(q);
        }

        // Euler angles (radians) for the ZXY order, read off the rotation matrix.
        private static Vector3 ToEulerRadians(Quaternion q) {
            float xx = q.x * q.x, yy = q.y * q.y, zz = q.z * q.z;
            float xy = q.x * q.y, xz = q.x * q.z, yz = q.y * q.z;
            float wx = q.w * q.x, wy = q.w * q.y, wz = q.w * q.z;

            float m00 = 1f - 2f * (yy + zz);
            float m01 = 2f * (xy - wz);
            float m02 = 2f * (xz + wy);
            float m10 = 2f * (xy + wz);
            float m11 = 1f - 2f * (xx + zz);
            float m12 = 2f * (yz - wx);
            float m22 = 1f - 2f * (xx + yy);

            // m12 = -sin(x); within about 0.1 degrees of +-90 the other angles are read as gimbal lock.
            const float cutoff = (1f - 2e-6f) * (1f - 2e-6f);
            Vector3 v;
            if (m12 * m12 < cutoff) {
                v.x = Mathf.Asin(-m12);
                v.y = Mathf.Atan2(m02, m22);
                v.z = Mathf.Atan2(m10, m11);
            } else if (m12 < 0f) {
                // Looking straight down: only y - z is defined, z is set to 0.
                v.x = Mathf.PI * 0.5f;
                v.y = Mathf.Atan2(m01, m00);
                v.z = 0f;
            } else {
                // Looking straight up: only y + z is defined, z is set to 0.
                v.x = -Mathf.PI * 0.5f;
                v.y = Mathf.Atan2(-m01, m00);
                v.z = 0f;
            }
            return v;
        }

        private static Vector3 MakePositive(Vector3 euler) {
            const float negativeFlip = -0.0001f * Mathf.Rad2Deg;
            const float positiveFlip = 360f + negativeFlip;
            euler.x = MakePositive(euler.x, negativeFlip, positiveFlip);
            euler.y = MakePositive(euler.y, negativeFlip, positiveFlip);
            euler.z = MakePositive(euler.z, negativeFlip, positiveFlip);
            return euler;
        }

        private static float MakePositive(float angle, float negativeFlip, float positiveFlip) {
            if (angle < negativeFlip) {
                return angle + 360f;
            }
            if (angle > positiveFlip) {
                return angle - 360f;
            }
            return angle;
        }
    }
}
