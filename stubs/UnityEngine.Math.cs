// Stand-in for the Unity engine (UnityEngine): vectors, quaternions, matrices, bounds, colours and Mathf. Not the engine itself.
using System;
using N = System.Numerics;

namespace UnityEngine;

// ---- vectors ---------------------------------------------------------------------------------
//
// Unity's conventions: left-handed (x right, y up, z forward). The formulas are the usual ones;
// handedness only shows in which way a positive angle turns, and that falls out of them.

public struct Vector2
{
    /// <summary>
    /// Vector2 here has only its fields and constructor. Unity's Vector2 also has arithmetic,
    /// constants and conversions to and from Vector3.
    /// </summary>
    public float x, y;

    public Vector2(float x, float y) { this.x = x; this.y = y; }
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3 zero => new Vector3(0f, 0f, 0f);
    public static Vector3 one => new Vector3(1f, 1f, 1f);
    public static Vector3 up => new Vector3(0f, 1f, 0f);
    public static Vector3 down => new Vector3(0f, -1f, 0f);
    public static Vector3 left => new Vector3(-1f, 0f, 0f);
    public static Vector3 right => new Vector3(1f, 0f, 0f);
    public static Vector3 forward => new Vector3(0f, 0f, 1f);
    public static Vector3 back => new Vector3(0f, 0f, -1f);

    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);

    // As in Unity, a vector too short to have a direction normalizes to zero.
    public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
    public void Normalize() => this = normalized;

    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
    public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));

    public static Vector3 Project(Vector3 v, Vector3 onNormal)
    {
        float sq = onNormal.sqrMagnitude;
        return sq < Mathf.Epsilon ? zero : onNormal * (Dot(v, onNormal) / sq);
    }

    public static Vector3 ProjectOnPlane(Vector3 v, Vector3 planeNormal) => v - Project(v, planeNormal);

    public static float Angle(Vector3 from, Vector3 to)
    {
        float denominator = MathF.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
        if (denominator < 1e-15f) return 0f;
        return MathF.Acos(Mathf.Clamp(Dot(from, to) / denominator, -1f, 1f)) * Mathf.Rad2Deg;
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

    // Unity's == is approximate: closer than 1e-5 counts as equal.
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public override bool Equals(object o) => o is Vector3 v && v.x.Equals(x) && v.y.Equals(y) && v.z.Equals(z);
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
}

public struct Vector4
{
    public float x, y, z, w;

    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
    public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0f);
}

// ---- rotations -------------------------------------------------------------------------------

public struct Quaternion
{
    public float x, y, z, w;

    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

    // a * b turns by b first, then by a.
    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        Vector3 t = 2f * Vector3.Cross(u, v);
        return v + q.w * t + Vector3.Cross(u, t);
    }

    // Unity compares rotations by their dot product, so q and a hair's breadth off q are equal.
    public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f;
    public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
    public override bool Equals(object o) => o is Quaternion q && q.x.Equals(x) && q.y.Equals(y) && q.z.Equals(z) && q.w.Equals(w);
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);

    public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        Vector3 n = axis.normalized;
        if (n.sqrMagnitude == 0f) return identity;
        float half = angle * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(half);
        return new Quaternion(n.x * s, n.y * s, n.z * s, MathF.Cos(half));
    }

    // Z first, then X, then Y, each about the fixed world axes.
    public static Quaternion Euler(float x, float y, float z) =>
        AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

    public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

    public Vector3 eulerAngles
    {
        get
        {
            // Terms of the matrix R = Ry * Rx * Rz: m12 = -sin x, m02/m22 give y, m10/m11 give z.
            double m12 = 2.0 * (y * z - x * w), m02 = 2.0 * (x * z + y * w), m22 = 1.0 - 2.0 * (x * x + y * y);
            double m10 = 2.0 * (x * y + z * w), m11 = 1.0 - 2.0 * (x * x + z * z);
            double m20 = 2.0 * (x * z - y * w), m00 = 1.0 - 2.0 * (y * y + z * z);
            double cosX = Math.Sqrt(m02 * m02 + m22 * m22), ex = Math.Atan2(-m12, cosX), ey, ez;
            if (cosX > 1e-6) { ey = Math.Atan2(m02, m22); ez = Math.Atan2(m10, m11); }
            else { ey = Math.Atan2(-m20, m00); ez = 0.0; }   // gimbal lock: put all the turn in y
            return new Vector3(Wrap(ex), Wrap(ey), Wrap(ez));
        }
    }

    private static float Wrap(double radians) => Mathf.Repeat((float)(radians * (180.0 / Math.PI)), 360f);

    public static Quaternion Inverse(Quaternion q)
    {
        float n = Dot(q, q);
        return n < Mathf.Epsilon ? identity : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
    }

    public static Quaternion Normalize(Quaternion q)
    {
        float m = MathF.Sqrt(Dot(q, q));
        return m < Mathf.Epsilon ? identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
    }

    public static float Angle(Quaternion a, Quaternion b)
    {
        float d = MathF.Min(MathF.Abs(Dot(a, b)), 1f);
        return d > 0.999999f ? 0f : MathF.Acos(d) * 2f * Mathf.Rad2Deg;
    }

    public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
    {
        Vector3 a = fromDirection.normalized, b = toDirection.normalized;
        float d = Vector3.Dot(a, b);
        if (d < -0.999999f)
        {
            // Opposite directions: half a turn about any axis at right angles to the start.
            Vector3 axis = Vector3.Cross(Vector3.right, a);
            if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, a);
            return AngleAxis(180f, axis);
        }
        Vector3 c = Vector3.Cross(a, b);
        return Normalize(new Quaternion(c.x, c.y, c.z, 1f + d));
    }

    public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        Vector3 z = forward.normalized;
        // Unity also logs a message about a zero viewing vector before it returns identity. This
        // stub returns identity without any message.
        if (z.sqrMagnitude == 0f) return identity;
        Vector3 x = Vector3.Cross(upwards, z);
        if (x.sqrMagnitude < 1e-12f) return FromToRotation(Vector3.forward, z);   // up along forward
        x = x.normalized;
        return FromAxes(x, Vector3.Cross(z, x), z);
    }

    // The rotation whose matrix has the columns x, y, z (orthonormal).
    internal static Quaternion FromAxes(Vector3 x, Vector3 y, Vector3 z)
    {
        float trace = x.x + y.y + z.z, s;
        if (trace > 0f)
        {
            s = MathF.Sqrt(trace + 1f) * 2f;
            return new Quaternion((y.z - z.y) / s, (z.x - x.z) / s, (x.y - y.x) / s, 0.25f * s);
        }
        if (x.x > y.y && x.x > z.z)
        {
            s = MathF.Sqrt(1f + x.x - y.y - z.z) * 2f;
            return new Quaternion(0.25f * s, (y.x + x.y) / s, (z.x + x.z) / s, (y.z - z.y) / s);
        }
        if (y.y > z.z)
        {
            s = MathF.Sqrt(1f + y.y - x.x - z.z) * 2f;
            return new Quaternion((y.x + x.y) / s, 0.25f * s, (z.y + y.z) / s, (z.x - x.z) / s);
        }
        s = MathF.Sqrt(1f + z.z - x.x - y.y) * 2f;
        return new Quaternion((z.x + x.z) / s, (z.y + y.z) / s, 0.25f * s, (x.y - y.x) / s);
    }

    public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
    {
        t = Mathf.Clamp01(t);
        float d = Dot(a, b);
        if (d < 0f) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); d = -d; }   // the short way round
        float wa = 1f - t, wb = t;
        if (d < 0.9995f)
        {
            float angle = MathF.Acos(d), s = MathF.Sin(angle);
            wa = MathF.Sin((1f - t) * angle) / s;
            wb = MathF.Sin(t * angle) / s;
        }
        return Normalize(new Quaternion(wa * a.x + wb * b.x, wa * a.y + wb * b.y, wa * a.z + wb * b.z, wa * a.w + wb * b.w));
    }
}

// ---- matrices --------------------------------------------------------------------------------
//
// m<row><column>; vectors are columns (M * v), so the translation is column 3.

public struct Matrix4x4
{
    public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;

    public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3)
    {
        m00 = column0.x; m10 = column0.y; m20 = column0.z; m30 = column0.w;
        m01 = column1.x; m11 = column1.y; m21 = column1.z; m31 = column1.w;
        m02 = column2.x; m12 = column2.y; m22 = column2.z; m32 = column2.w;
        m03 = column3.x; m13 = column3.y; m23 = column3.z; m33 = column3.w;
    }

    public float this[int row, int column]
    {
        get => (row + column * 4) switch
        {
            0 => m00, 1 => m10, 2 => m20, 3 => m30, 4 => m01, 5 => m11, 6 => m21, 7 => m31,
            8 => m02, 9 => m12, 10 => m22, 11 => m32, 12 => m03, 13 => m13, 14 => m23, 15 => m33,
            _ => throw new IndexOutOfRangeException("Invalid matrix index!"),
        };
        set
        {
            switch (row + column * 4)
            {
                case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
                case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
                case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
                case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break;
                default: throw new IndexOutOfRangeException("Invalid matrix index!");
            }
        }
    }

    public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) =>
        new Matrix4x4(q * new Vector3(s.x, 0f, 0f), q * new Vector3(0f, s.y, 0f), q * new Vector3(0f, 0f, s.z), new Vector4(pos.x, pos.y, pos.z, 1f));

    public Vector4 GetColumn(int index) => new Vector4(this[0, index], this[1, index], this[2, index], this[3, index]);

    // System.Numerics does the arithmetic on the same elements (its M<r+1><c+1> is our m<r><c>).
    private N.Matrix4x4 ToN() => new N.Matrix4x4(m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33);

    private static Matrix4x4 FromN(N.Matrix4x4 n) => new Matrix4x4(
        new Vector4(n.M11, n.M21, n.M31, n.M41), new Vector4(n.M12, n.M22, n.M32, n.M42),
        new Vector4(n.M13, n.M23, n.M33, n.M43), new Vector4(n.M14, n.M24, n.M34, n.M44));

    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => FromN(a.ToN() * b.ToN());

    // A singular matrix has no inverse; Unity then gives all zeros.
    public Matrix4x4 inverse => N.Matrix4x4.Invert(ToN(), out N.Matrix4x4 r) ? FromN(r) : default;
    public float determinant => ToN().GetDeterminant();
    public Quaternion rotation => Quaternion.LookRotation(GetColumn(2), GetColumn(1));
}

// ---- bounds ----------------------------------------------------------------------------------

public struct Bounds
{
    private Vector3 c, e;

    public Bounds(Vector3 center, Vector3 size) { c = center; e = size * 0.5f; }

    public Vector3 center { get => c; set => c = value; }
    public Vector3 extents { get => e; set => e = value; }
    public Vector3 size { get => e * 2f; set => e = value * 0.5f; }
    public Vector3 min => c - e;
    public Vector3 max => c + e;

    private void SetMinMax(Vector3 lo, Vector3 hi) { e = (hi - lo) * 0.5f; c = lo + e; }

    public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
    public void Encapsulate(Bounds bounds) { Encapsulate(bounds.min); Encapsulate(bounds.max); }

    public float SqrDistance(Vector3 p)
    {
        Vector3 lo = min, hi = max;
        float dx = MathF.Max(0f, MathF.Max(lo.x - p.x, p.x - hi.x));
        float dy = MathF.Max(0f, MathF.Max(lo.y - p.y, p.y - hi.y));
        float dz = MathF.Max(0f, MathF.Max(lo.z - p.z, p.z - hi.z));
        return dx * dx + dy * dy + dz * dz;
    }
}

// ---- colours ---------------------------------------------------------------------------------

public struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

    public static Color white => new Color(1f, 1f, 1f);
}

public struct Color32
{
    public byte r, g, b, a;

    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

    public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    public static implicit operator Color32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
    private static byte ToByte(float f) => (byte)MathF.Round(Mathf.Clamp01(f) * 255f);
}

// ---- Mathf -----------------------------------------------------------------------------------

public static class Mathf
{
    public const float PI = MathF.PI;
    public const float Deg2Rad = PI / 180f;
    public const float Rad2Deg = 180f / PI;
    public static readonly float Epsilon = float.Epsilon;

    public static float Abs(float f) => Math.Abs(f);
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float Sqrt(float f) => MathF.Sqrt(f);
    public static float Sin(float f) => MathF.Sin(f);
    public static float Cos(float f) => MathF.Cos(f);
    public static float Floor(float f) => MathF.Floor(f);
    public static int FloorToInt(float f) => (int)MathF.Floor(f);
    public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);

    public static float SmoothStep(float from, float to, float t)
    {
        t = Clamp01(t);
        t = -2f * t * t * t + 3f * t * t;
        return to * t + from * (1f - t);
    }

    public static bool Approximately(float a, float b) =>
        Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);

    // 2-D gradient (Perlin) noise mapped into 0..1; the lattice gradients come from a hash, so
    // the same point always gives the same value.
    public static float PerlinNoise(float x, float y)
    {
        // The gradients come from this hash, not from Unity's table, so the values differ from
        // Unity's at the same point. The result is also clamped to 0..1, while Unity's noise can
        // go slightly below 0 or above 1.
        float fx = MathF.Floor(x), fy = MathF.Floor(y);
        int ix = (int)fx, iy = (int)fy;
        float dx = x - fx, dy = y - fy;
        float u = Fade(dx), v = Fade(dy);
        float n0 = Grad(ix, iy, dx, dy) + (Grad(ix + 1, iy, dx - 1f, dy) - Grad(ix, iy, dx, dy)) * u;
        float n1 = Grad(ix, iy + 1, dx, dy - 1f) + (Grad(ix + 1, iy + 1, dx - 1f, dy - 1f) - Grad(ix, iy + 1, dx, dy - 1f)) * u;
        return Clamp01(0.5f + 0.5f * (n0 + (n1 - n0) * v));
    }

    private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

    private static float Grad(int ix, int iy, float dx, float dy)
    {
        uint h = unchecked((uint)ix * 0x8da6b343u ^ (uint)iy * 0xd8163841u);
        h ^= h >> 13; h = unchecked(h * 0x5bd1e995u); h ^= h >> 15;
        return (h & 7) switch
        {
            0 => dx + dy, 1 => -dx + dy, 2 => dx - dy, 3 => -dx - dy,
            4 => dx, 5 => -dx, 6 => dy, _ => -dy,
        };
    }
}
