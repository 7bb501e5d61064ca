// Stand-in for Unity's Matrix4x4: column-vector 4x4 transform (mRowColumn fields), only the members in use.
using System;
using System.Globalization;

namespace UnityEngine {
    public struct Matrix4x4 : IEquatable<Matrix4x4>, IFormattable {
        // Declared in Unity's column-major order.
        public float m00;
        public float m10;
        public float m20;
        public float m30;

        public float m01;
        public float m11;
        public float m21;
        public float m31;

        public float m02;
        public float m12;
        public float m22;
        public float m32;

        public float m03;
        public float m13;
        public float m23;
        public float m33;

        public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3) {
            m00 = column0.x; m01 = column1.x; m02 = column2.x; m03 = column3.x;
            m10 = column0.y; m11 = column1.y; m12 = column2.y; m13 = column3.y;
            m20 = column0.z; m21 = column1.z; m22 = column2.z; m23 = column3.z;
            m30 = column0.w; m31 = column1.w; m32 = column2.w; m33 = column3.w;
        }

        public float this[int row, int column] {
            get => this[row + column * 4];
            set => this[row + column * 4] = value;
        }

        // Column-major index: row + column * 4.
        public float this[int index] {
            get {
                switch (index) {
                    case 0: return m00;
                    case 1: return m10;
                    case 2: return m20;
                    case 3: return m30;
                    case 4: return m01;
                    case 5: return m11;
                    case 6: return m21;
                    case 7: return m31;
                    case 8: return m02;
                    case 9: return m12;
                    case 10: return m22;
                    case 11: return m32;
                    case 12: return m03;
                    case 13: return m13;
                    case 14: return m23;
                    case 15: return m33;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
            set {
                switch (index) {
                    case 0: m00 = value; break;
                    case 1: m10 = value; break;
                    case 2: m20 = value; break;
                    case 3: m30 = value; break;
                    case 4: m01 = value; break;
                    case 5: m11 = value; break;
                    case 6: m21 = value; break;
                    case 7: m31 = value; break;
                    case 8: m02 = value; break;
                    case 9: m12 = value; break;
                    case 10: m22 = value; break;
                    case 11: m32 = value; break;
                    case 12: m03 = value; break;
                    case 13: m13 = value; break;
                    case 14: m23 = value; break;
                    case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
        }

        public static Matrix4x4 zero => new Matrix4x4(Vector4.zero, Vector4.zero, Vector4.zero, Vector4.zero);

        public static Matrix4x4 identity => new Matrix4x4(
            new Vector4(1f, 0f, 0f, 0f),
            new Vector4(0f, 1f, 0f, 0f),
            new Vector4(0f, 0f, 1f, 0f),
            new Vector4(0f, 0f, 0f, 1f));

        // Translation * rotation * scale, as used for a transform's local-to-parent matrix.
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) {
            float x = q.x * 2f;
            float y = q.y * 2f;
            float z = q.z * 2f;
            float xx = q.x * x;
            float yy = q.y * y;
            float zz = q.z * z;
            float xy = q.x * y;
            float xz = q.x * z;
            float yz = q.y * z;
            float wx = q.w * x;
            float wy = q.w * y;
            float wz = q.w * z;

            Matrix4x4 m;
            m.m00 = (1f - (yy + zz)) * s.x;
            m.m10 = (xy + wz) * s.x;
            m.m20 = (xz - wy) * s.x;
            m.m30 = 0f;

            m.m01 = (xy - wz) * s.y;
            m.m11 = (1f - (xx + zz)) * s.y;
            m.m21 = (yz + wx) * s.y;
            m.m31 = 0f;

            m.m02 = (xz + wy) * s.z;
            m.m12 = (yz - wx) * s.z;
            m.m22 = (1f - (xx + yy)) * s.z;
            m.m32 = 0f;

            m.m03 = pos.x;
            m.m13 = pos.y;
            m.m23 = pos.z;
            m.m33 = 1f;
            return m;
        }

        public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs) {
            Matrix4x4 res;
            res.m00 = lhs.m00 * rhs.m00 + lhs.m01 * rhs.m10 + lhs.m02 * rhs.m20 + lhs.m03 * rhs.m30;
            res.m01 = lhs.m00 * rhs.m01 + lhs.m01 * rhs.m11 + lhs.m02 * rhs.m21 + lhs.m03 * rhs.m31;
            res.m02 = lhs.m00 * rhs.m02 + lhs.m01 * rhs.m12 + lhs.m02 * rhs.m22 + lhs.m03 * rhs.m32;
            res.m03 = lhs.m00 * rhs.m03 + lhs.m01 * rhs.m13 + lhs.m02 * rhs.m23 + lhs.m03 * rhs.m33;

            res.m10 = lhs.m10 * rhs.m00 + lhs.m11 * rhs.m10 + lhs.m12 * rhs.m20 + lhs.m13 * rhs.m30;
            res.m11 = lhs.m10 * rhs.m01 + lhs.m11 * rhs.m11 + lhs.m12 * rhs.m21 + lhs.m13 * rhs.m31;
            res.m12 = lhs.m10 * rhs.m02 + lhs.m11 * rhs.m12 + lhs.m12 * rhs.m22 + lhs.m13 * rhs.m32;
            res.m13 = lhs.m10 * rhs.m03 + lhs.m11 * rhs.m13 + lhs.m12 * rhs.m23 + lhs.m13 * rhs.m33;

            res.m20 = lhs.m20 * rhs.m00 + lhs.m21 * rhs.m10 + lhs.m22 * rhs.m20 + lhs.m23 * rhs.m30;
            res.m21 = lhs.m20 * rhs.m01 + lhs.m21 * rhs.m11 + lhs.m22 * rhs.m21 + lhs.m23 * rhs.m31;
            res.m22 = lhs.m20 * rhs.m02 + lhs.m21 * rhs.m12 + lhs.m22 * rhs.m22 + lhs.m23 * rhs.m32;
            res.m23 = lhs.m20 * rhs.m03 + lhs.m21 * rhs.m13 + lhs.m22 * rhs.m23 + lhs.m23 * rhs.m33;

            res.m30 = lhs.m30 * rhs.m00 + lhs.m31 * rhs.m10 + lhs.m32 * rhs.m20 + lhs.m33 * rhs.m30;
            res.m31 = lhs.m30 * rhs.m01 + lhs.m31 * rhs.m11 + lhs.m32 * rhs.m21 + lhs.m33 * rhs.m31;
            res.m32 = lhs.m30 * rhs.m02 + lhs.m31 * rhs.m12 + lhs.m32 * rhs.m22 + lhs.m33 * rhs.m32;
            res.m33 = lhs.m30 * rhs.m03 + lhs.m31 * rhs.m13 + lhs.m32 * rhs.m23 + lhs.m33 * rhs.m33;
            return res;
        }

        // Affine transform of a point (ignores the bottom row).
        public Vector3 MultiplyPoint3x4(Vector3 point) {
            Vector3 res;
            res.x = m00 * point.x + m01 * point.y + m02 * point.z + m03;
            res.y = m10 * point.x + m11 * point.y + m12 * point.z + m13;
            res.z = m20 * point.x + m21 * point.y + m22 * point.z + m23;
            return res;
        }

        // General inverse by cofactors; a singular matrix gives the zero matrix.
        public Matrix4x4 inverse {
            get {
                double a00 = m00, a01 = m01, a02 = m02, a03 = m03;
                double a10 = m10, a11 = m11, a12 = m12, a13 = m13;
                double a20 = m20, a21 = m21, a22 = m22, a23 = m23;
                double a30 = m30, a31 = m31, a32 = m32, a33 = m33;

                double b00 = a00 * a11 - a01 * a10;
                double b01 = a00 * a12 - a02 * a10;
                double b02 = a00 * a13 - a03 * a10;
                double b03 = a01 * a12 - a02 * a11;
                double b04 = a01 * a13 - a03 * a11;
                double b05 = a02 * a13 - a03 * a12;
                double b06 = a20 * a31 - a21 * a30;
                double b07 = a20 * a32 - a22 * a30;
                double b08 = a20 * a33 - a23 * a30;
                double b09 = a21 * a32 - a22 * a31;
                double b10 = a21 * a33 - a23 * a31;
                double b11 = a22 * a33 - a23 * a32;

                double det = b00 * b11 - b01 * b10 + b02 * b09 + b03 * b08 - b04 * b07 + b05 * b06;
                if (det == 0.0) {
                    return zero;
                }
                double inv = 1.0 / det;

                Matrix4x4 r;
                r.m00 = (float)((a11 * b11 - a12 * b10 + a13 * b09) * inv);
                r.m01 = (float)((-a01 * b11 + a02 * b10 - a03 * b09) * inv);
                r.m02 = (float)((a31 * b05 - a32 * b04 + a33 * b03) * inv);
                r.m03 = (float)((-a21 * b05 + a22 * b04 - a23 * b03) * inv);
                r.m10 = (float)((-a10 * b11 + a12 * b08 - a13 * b07) * inv);
                r.m11 = (float)((a00 * b11 - a02 * b08 + a03 * b07) * inv);
                r.m12 = (float)((-a30 * b05 + a32 * b02 - a33 * b01) * inv);
                r.m13 = (float)((a20 * b05 - a22 * b02 + a23 * b01) * inv);
                r.m20 = (float)((a10 * b10 - a11 * b08 + a13 * b06) * inv);
                r.m21 = (float)((-a00 * b10 + a01 * b08 - a03 * b06) * inv);
                r.m22 = (float)((a30 * b04 - a31 * b02 + a33 * b00) * inv);
                r.m23 = (float)((-a20 * b04 + a21 * b02 - a23 * b00) * inv);
                r.m30 = (float)((-a10 * b09 + a11 * b07 - a12 * b06) * inv);
                r.m31 = (float)((a00 * b09 - a01 * b07 + a02 * b06) * inv);
                r.m32 = (float)((-a30 * b03 + a31 * b01 - a32 * b00) * inv);
                r.m33 = (float)((a20 * b03 - a21 * b01 + a22 * b00) * inv);
                return r;
            }
        }

        /// <summary>
        /// Exact comparison of all sixteen floats, unlike Unity, whose == compares the four columns
        /// as Vector4 values and so treats nearly equal columns as equal.
        /// </summary>
        public static bool operator ==(Matrix4x4 lhs, Matrix4x4 rhs) => lhs.Equals(rhs);
        public static bool operator !=(Matrix4x4 lhs, Matrix4x4 rhs) => !lhs.Equals(rhs);

        public override bool Equals(object other) => other is Matrix4x4 m && Equals(m);

        public bool Equals(Matrix4x4 other) {
            for (int i = 0; i < 16; i++) {
                if (!this[i].Equals(other[i])) {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode() {
            int hash = 0;
            for (int i = 0; i < 16; i++) {
                hash = hash * 31 + this[i].GetHashCode();
            }
            return hash;
        }

        public override string ToString() => ToString(null, null);
        public string ToString(string format) => ToString(format, null);

        // Four tab-separated rows, like Unity.
        public string ToString(string format, IFormatProvider formatProvider) {
            if (string.IsNullOrEmpty(format)) {
                format = "F5";
            }
            formatProvider ??= CultureInfo.InvariantCulture.NumberFormat;
            string row(float a, float b, float c, float d) =>
                a.ToString(format, formatProvider) + "\t" + b.ToString(format, formatProvider) + "\t" +
                c.ToString(format, formatProvider) + "\t" + d.ToString(format, formatProvider) + "\n";
            return row(m00, m01, m02, m03) + row(m10, m11, m12, m13) + row(m20, m21, m22, m23) + row(m30, m31, m32, m33);
        }
    }
}
