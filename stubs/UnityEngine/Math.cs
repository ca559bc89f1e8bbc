// Stand-in for UnityEngine's value types (Mathf, Vector2/3/4, Vector3Int, Quaternion, Matrix4x4, Color, Color32,
// Rect, Bounds, Ray, Plane): the members the project calls, computed as the engine documents them.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Infinity = float.PositiveInfinity;
        public const float Deg2Rad = PI * 2f / 360f;
        public const float Rad2Deg = 1f / Deg2Rad;
        public static readonly float Epsilon = float.Epsilon;
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Acos(float f) => (float)Math.Acos(f);
        public static float Atan(float f) => (float)Math.Atan(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Exp(float f) => (float)Math.Exp(f);
        public static float Round(float f) => (float)Math.Round(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        public static bool Approximately(float a, float b) => Abs(b - a) < Max(0.000001f * Max(Abs(a), Abs(b)), Epsilon * 8);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public static Vector2 up => new(0, 1);
        public static Vector2 right => new(1, 0);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public static Vector2 ClampMagnitude(Vector2 v, float maxLength) => v.sqrMagnitude > maxLength * maxLength ? v / v.magnitude * maxLength : v;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => new(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
    }

    public struct Vector3Int
    {
        public int x, y, z;
        public Vector3Int(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Vector3
    {
        const float kEpsilon = 0.00001f;
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 right => new(1, 0, 0);
        public static Vector3 forward => new(0, 0, 1);
        public static Vector3 back => new(0, 0, -1);
        public static Vector3 down => new(0, -1, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > kEpsilon ? this / m : zero; } }
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public void Normalize() => this = normalized;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static Vector3 Project(Vector3 vector, Vector3 onNormal)
        {
            float sqr = Dot(onNormal, onNormal);
            return sqr < Mathf.Epsilon ? zero : onNormal * (Dot(vector, onNormal) / sqr);
        }
        public static float Angle(Vector3 from, Vector3 to)
        {
            float denominator = (float)Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            return denominator < 1e-15f ? 0f : (float)Math.Acos(Mathf.Clamp(Dot(from, to) / denominator, -1f, 1f)) * Mathf.Rad2Deg;
        }
        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis) => Angle(from, to) * Mathf.Sign(Dot(axis, Cross(from, to)));
        // Directions turn about their common normal, lengths change linearly.
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            float la = a.magnitude, lb = b.magnitude;
            if (la < kEpsilon || lb < kEpsilon) return Lerp(a, b, t);
            Vector3 axis = Cross(a, b);
            if (axis.sqrMagnitude < 1e-12f)
            {
                if (Dot(a, b) > 0) return Lerp(a, b, t);
                axis = Cross(a, Math.Abs(a.x) < Math.Abs(a.z) ? right : up);
            }
            return Quaternion.AngleAxis(Angle(a, b) * t, axis) * (a / la) * (la + (lb - la) * t);
        }
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return new(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t); }
        public static Vector3 ClampMagnitude(Vector3 v, float maxLength)
        {
            float sqr = v.sqrMagnitude;
            if (sqr <= maxLength * maxLength) return v;
            float m = (float)Math.Sqrt(sqr);
            return new Vector3(v.x / m * maxLength, v.y / m * maxLength, v.z / m * maxLength);
        }
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float sqr = Dot(planeNormal, planeNormal);
            if (sqr < Mathf.Epsilon) return vector;
            float dot = Dot(vector, planeNormal);
            return new Vector3(vector.x - planeNormal.x * dot / sqr, vector.y - planeNormal.y * dot / sqr, vector.z - planeNormal.z * dot / sqr);
        }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < kEpsilon * kEpsilon;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && x == v.x && y == v.y && z == v.z;
        public override string ToString() => ToString("F2");
        public string ToString(string format) => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0}, {1}, {2})",
            x.ToString(format, System.Globalization.CultureInfo.InvariantCulture), y.ToString(format, System.Globalization.CultureInfo.InvariantCulture), z.ToString(format, System.Globalization.CultureInfo.InvariantCulture));
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => new(0, 0, 0, 0);
        public static Vector4 operator +(Vector4 a, Vector4 b) => new(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static Vector4 operator /(Vector4 a, float d) => new(a.x / d, a.y / d, a.z / d, a.w / d);
        public static implicit operator Vector4(Vector3 v) => new(v.x, v.y, v.z, 0);
    }

    /// <summary>
    /// This stub does not override ToString, so a Quaternion prints as its type name. Unity's
    /// Quaternion instead formats its four components as "(x, y, z, w)".
    /// </summary>
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        public Quaternion normalized { get { float m = (float)Math.Sqrt(Dot(this, this)); return m < Mathf.Epsilon ? identity : new(x / m, y / m, z / m, w / m); } }
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            axis = axis.normalized;
            if (axis == Vector3.zero) return identity;
            float h = angle * Mathf.Deg2Rad * 0.5f, s = (float)Math.Sin(h);
            return new(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(h));
        }
        // The engine's Euler order: z about Z, then x about X, then y about Y (all in degrees, extrinsic).
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);
        public Vector3 eulerAngles
        {
            get
            {
                Vector3 c0 = this * Vector3.right, c1 = this * Vector3.up, c2 = this * Vector3.forward;
                float sx = Mathf.Clamp(-c2.y, -1f, 1f), x = (float)Math.Asin(sx), y, z;
                if (Math.Abs(sx) < 0.9999f) { y = (float)Math.Atan2(c2.x, c2.z); z = (float)Math.Atan2(c0.y, c1.y); }
                else { y = (float)Math.Atan2(-c0.z, c0.x); z = 0f; }
                static float Deg(float r) { float d = r * Mathf.Rad2Deg % 360f; return d < 0 ? d + 360f : d; }
                return new Vector3(Deg(x), Deg(y), Deg(z));
            }
        }
        public static float Angle(Quaternion a, Quaternion b)
        {
            float d = Math.Min(Math.Abs(Dot(a, b)), 1f);
            return d > 1f - 0.000001f ? 0f : (float)Math.Acos(d) * 2f * Mathf.Rad2Deg;
        }
        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float d = Dot(a, b), wa = 1 - t, wb = t;
            if (d < 0) { b = new(-b.x, -b.y, -b.z, -b.w); d = -d; }
            if (d < 0.9995f) { float angle = (float)Math.Acos(d), sin = (float)Math.Sin(angle); wa = (float)Math.Sin(wa * angle) / sin; wb = (float)Math.Sin(wb * angle) / sin; }
            Quaternion q = new(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
            float m = (float)Math.Sqrt(Dot(q, q));
            return new(q.x / m, q.y / m, q.z / m, q.w / m);
        }
        public static Quaternion operator *(Quaternion l, Quaternion r) => new(
            l.w * r.x + l.x * r.w + l.y * r.z - l.z * r.y, l.w * r.y + l.y * r.w + l.z * r.x - l.x * r.z,
            l.w * r.z + l.z * r.w + l.x * r.y - l.y * r.x, l.w * r.w - l.x * r.x - l.y * r.y - l.z * r.z);
        public static Vector3 operator *(Quaternion q, Vector3 p)
        {
            float x = q.x * 2, y = q.y * 2, z = q.z * 2, xx = q.x * x, yy = q.y * y, zz = q.z * z, xy = q.x * y, xz = q.x * z, yz = q.y * z,
                wx = q.w * x, wy = q.w * y, wz = q.w * z;
            return new Vector3((1 - (yy + zz)) * p.x + (xy - wz) * p.y + (xz + wy) * p.z,
                (xy + wz) * p.x + (1 - (xx + zz)) * p.y + (yz - wx) * p.z,
                (xz - wy) * p.x + (yz + wx) * p.y + (1 - (xx + yy)) * p.z);
        }
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            Vector3 f = from.normalized, t = to.normalized;
            if (f == Vector3.zero || t == Vector3.zero) return identity;
            float d = Vector3.Dot(f, t);
            if (d >= 1 - 1e-6f) return identity;
            if (d <= -1 + 1e-6f)
            {
                Vector3 axis = Vector3.Cross(Vector3.right, f);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, f);
                axis = axis.normalized;
                return new Quaternion(axis.x, axis.y, axis.z, 0);
            }
            Vector3 c = Vector3.Cross(f, t);
            float s = (float)Math.Sqrt((1 + d) * 2);
            return new Quaternion(c.x / s, c.y / s, c.z / s, s * 0.5f);
        }
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 zAxis = forward.normalized;
            if (zAxis == Vector3.zero) return identity;
            Vector3 xAxis = Vector3.Cross(upwards, zAxis);
            float m = xAxis.magnitude;
            if (m < 1e-6f) return FromToRotation(Vector3.forward, zAxis);
            xAxis /= m;
            return FromAxes(xAxis, Vector3.Cross(zAxis, xAxis), zAxis);
        }
        internal static Quaternion FromAxes(Vector3 c0, Vector3 c1, Vector3 c2)
        {
            float m00 = c0.x, m10 = c0.y, m20 = c0.z, m01 = c1.x, m11 = c1.y, m21 = c1.z, m02 = c2.x, m12 = c2.y, m22 = c2.z, s;
            float trace = m00 + m11 + m22;
            if (trace > 0) { s = (float)Math.Sqrt(trace + 1) * 2; return new((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s); }
            if (m00 > m11 && m00 > m22) { s = (float)Math.Sqrt(1 + m00 - m11 - m22) * 2; return new(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s); }
            if (m11 > m22) { s = (float)Math.Sqrt(1 + m11 - m00 - m22) * 2; return new((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s); }
            s = (float)Math.Sqrt(1 + m22 - m00 - m11) * 2; return new((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
        }
        public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 1 - 0.000001f;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
        public override bool Equals(object o) => o is Quaternion q && x == q.x && y == q.y && z == q.z && w == q.w;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);
    }

    public struct Matrix4x4
    {
        // Column-major, as the engine stores it: the field order below is what the indexer relies on.
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
        public Matrix4x4(Vector4 c0, Vector4 c1, Vector4 c2, Vector4 c3)
        {
            m00 = c0.x; m10 = c0.y; m20 = c0.z; m30 = c0.w; m01 = c1.x; m11 = c1.y; m21 = c1.z; m31 = c1.w;
            m02 = c2.x; m12 = c2.y; m22 = c2.z; m32 = c2.w; m03 = c3.x; m13 = c3.y; m23 = c3.z; m33 = c3.w;
        }
        /// <summary>
        /// Unity throws IndexOutOfRangeException when column * 4 + row falls outside 0 to 15, but
        /// this stub has no such check and passes the offset straight to Unsafe.Add from m00.
        /// </summary>
        public float this[int row, int column]
        {
            get => Unsafe.Add(ref m00, column * 4 + row);
            set => Unsafe.Add(ref m00, column * 4 + row) = value;
        }
        public static Matrix4x4 identity => new(new(1, 0, 0, 0), new(0, 1, 0, 0), new(0, 0, 1, 0), new(0, 0, 0, 1));
        public static Matrix4x4 Translate(Vector3 v) => new(new(1, 0, 0, 0), new(0, 1, 0, 0), new(0, 0, 1, 0), new(v.x, v.y, v.z, 1));
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 x = q * Vector3.right * s.x, y = q * Vector3.up * s.y, z = q * Vector3.forward * s.z;
            return new(new(x.x, x.y, x.z, 0), new(y.x, y.y, y.z, 0), new(z.x, z.y, z.z, 0), new(pos.x, pos.y, pos.z, 1));
        }
        public Vector3 MultiplyPoint3x4(Vector3 p) => new(m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);
        public Vector3 MultiplyVector(Vector3 v) => new(m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);
        internal Vector4 MultiplyPoint4(Vector3 p) => new(m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23, m30 * p.x + m31 * p.y + m32 * p.z + m33);
        public static Matrix4x4 operator *(Matrix4x4 l, Matrix4x4 r)
        {
            Matrix4x4 m = default;
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    m[i, j] = l[i, 0] * r[0, j] + l[i, 1] * r[1, j] + l[i, 2] * r[2, j] + l[i, 3] * r[3, j];
            return m;
        }
        public Matrix4x4 inverse
        {
            get
            {
                // Gauss-Jordan elimination with partial pivoting; a singular matrix gives the zero matrix.
                Matrix4x4 a = this, inv = identity;
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                    if (a[p, c] == 0) return default;
                    for (int k = 0; k < 4; k++) { (a[c, k], a[p, k]) = (a[p, k], a[c, k]); (inv[c, k], inv[p, k]) = (inv[p, k], inv[c, k]); }
                    float d = a[c, c];
                    for (int k = 0; k < 4; k++) { a[c, k] /= d; inv[c, k] /= d; }
                    for (int r = 0; r < 4; r++)
                    {
                        if (r == c) continue;
                        float f = a[r, c];
                        for (int k = 0; k < 4; k++) { a[r, k] -= f * a[c, k]; inv[r, k] -= f * inv[c, k]; }
                    }
                }
                return inv;
            }
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new(1, 1, 1, 1);
        public static Color blue => new(0, 0, 1, 1);
        public static Color black => new(0, 0, 0, 1);
        public static Color yellow => new(1f, 0.92156863f, 0.015686275f, 1f);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public static Color operator +(Color a, Color b) => new(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
        public static Color operator *(Color a, float d) => new(a.r * d, a.g * d, a.b * d, a.a * d);
        public static implicit operator Color32(Color c) => new((byte)Mathf.Round(Mathf.Clamp01(c.r) * 255f),
            (byte)Mathf.Round(Mathf.Clamp01(c.g) * 255f), (byte)Mathf.Round(Mathf.Clamp01(c.b) * 255f), (byte)Mathf.Round(Mathf.Clamp01(c.a) * 255f));
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new(xmin, ymin, xmax - xmin, ymax - ymin);
        // Setting an edge moves that edge only, as in the engine.
        public float xMin { get => x; set { width += x - value; x = value; } }
        public float yMin { get => y; set { height += y - value; y = value; } }
        public float xMax { get => x + width; set => width = value - x; }
        public float yMax { get => y + height; set => height = value - y; }
        public Vector2 min => new(xMin, yMin);
        public Vector2 max => new(xMax, yMax);
        public Vector2 center => new(x + width / 2f, y + height / 2f);
        public Vector2 size => new(width, height);
        public Vector2 position { get => new(x, y); set { x = value.x; y = value.y; } }
        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        void SetMinMax(Vector3 lo, Vector3 hi) { extents = (hi - lo) * 0.5f; center = lo + extents; }
        public void Encapsulate(Vector3 p)
        {
            Vector3 lo = min, hi = max;
            SetMinMax(new(Math.Min(lo.x, p.x), Math.Min(lo.y, p.y), Math.Min(lo.z, p.z)), new(Math.Max(hi.x, p.x), Math.Max(hi.y, p.y), Math.Max(hi.z, p.z)));
        }
        internal Vector3 Corner(int i) => center + Vector3.Scale(extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1));
        // The box around this box's corners carried through m.
        internal Bounds TransformedBy(Matrix4x4 m)
        {
            var b = new Bounds(m.MultiplyPoint3x4(center), Vector3.zero);
            for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(Corner(i)));
            return b;
        }
        public void Encapsulate(Bounds b) { Encapsulate(b.center - b.extents); Encapsulate(b.center + b.extents); }
        public Vector3 ClosestPoint(Vector3 p) => Vector3.Max(min, new Vector3(Math.Min(p.x, max.x), Math.Min(p.y, max.y), Math.Min(p.z, max.z)));
        // Slab test along the ray; a ray starting inside hits at distance 0.
        public bool IntersectRay(Ray ray) => IntersectRay(ray, out _);
        public bool IntersectRay(Ray ray, out float distance)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            Vector3 lo = min, hi = max, o = ray.origin, d = ray.direction;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float l = i == 0 ? lo.x : i == 1 ? lo.y : lo.z, h = i == 0 ? hi.x : i == 1 ? hi.y : hi.z;
                if (Math.Abs(di) < 1e-12f) { if (oi < l || oi > h) { distance = 0; return false; } continue; }
                float t1 = (l - oi) / di, t2 = (h - oi) / di;
                near = Math.Max(near, Math.Min(t1, t2)); far = Math.Min(far, Math.Max(t1, t2));
            }
            distance = Math.Max(near, 0f);
            return near <= far && far >= 0;
        }
        public void Expand(float amount) => extents += new Vector3(amount, amount, amount) * 0.5f;
        public float SqrDistance(Vector3 p)
        {
            Vector3 lo = min, hi = max;
            float Axis(float v, float l, float h) => v < l ? l - v : v > h ? v - h : 0;
            float dx = Axis(p.x, lo.x, hi.x), dy = Axis(p.y, lo.y, hi.y), dz = Axis(p.z, lo.z, hi.z);
            return dx * dx + dy * dy + dz * dz;
        }
    }

    public struct Ray
    {
        Vector3 dir;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; dir = direction.normalized; }
        public Vector3 origin { get; set; }
        public Vector3 direction { get => dir; set => dir = value.normalized; }
        public Vector3 GetPoint(float distance) => origin + dir * distance;
    }

    /// <summary>
    /// This stub has only the two public fields. Unity's Plane also has constructors and methods
    /// such as Raycast, GetDistanceToPoint and ClosestPointOnPlane, none of which exist here.
    /// </summary>
    public struct Plane
    {
        public Vector3 normal;
        public float distance;
    }
}
