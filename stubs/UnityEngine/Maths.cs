// Stand-in for the Unity engine's maths types (UnityEngine), written from the plug-in's calls; not the
// engine. Conventions as in Unity: column vectors, so A * B applies B first; angles in degrees.
using System;
using N = System.Numerics;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static implicit operator Vector4(Vector2 v) => new(v.x, v.y, 0f, 0f);
        public static implicit operator Vector2(Vector4 v) => new(v.x, v.y);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        internal Vector3(N.Vector3 v) : this(v.X, v.Y, v.Z) { }
        internal N.Vector3 Numeric => new(x, y, z);
        public static Vector3 zero => default;
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 right => new(1f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        // As in Unity, a vector too short to normalise gives zero.
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(N.Vector3.Cross(a.Numeric, b.Numeric));
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 Lerp(Vector4 a, Vector4 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t);
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        Quaternion(N.Quaternion q) : this(q.X, q.Y, q.Z, q.W) { }
        N.Quaternion Numeric => new(x, y, z, w);
        internal N.Matrix4x4 Matrix => N.Matrix4x4.CreateFromQuaternion(Numeric);
        public static Quaternion identity => new(0f, 0f, 0f, 1f);
        // Unity's order: z first, then x, then y, which is also System.Numerics' roll, pitch, yaw.
        public static Quaternion Euler(float x, float y, float z) =>
            new(N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));
        public static Quaternion Inverse(Quaternion q) => new(N.Quaternion.Inverse(q.Numeric));
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(a.Numeric * b.Numeric);
        public static Vector3 operator *(Quaternion q, Vector3 v) => new(N.Vector3.Transform(v.Numeric, q.Numeric));
    }

    // Held as the System.Numerics transpose of Unity's matrix, so that products read the other way.
    public struct Matrix4x4
    {
        readonly N.Matrix4x4 rows;
        Matrix4x4(N.Matrix4x4 rows) { this.rows = rows; }
        public Matrix4x4 inverse => N.Matrix4x4.Invert(rows, out var inverted) ? new(inverted) : default;
        public Matrix4x4 transpose => new(N.Matrix4x4.Transpose(rows));
        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) =>
            new(N.Matrix4x4.CreateScale(scale.Numeric) * rotation.Matrix * N.Matrix4x4.CreateTranslation(position.Numeric));
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new(b.rows * a.rows);
        public Vector3 MultiplyPoint3x4(Vector3 point) => new(N.Vector3.Transform(point.Numeric, rows));
        public Vector3 MultiplyVector(Vector3 vector) => new(N.Vector3.TransformNormal(vector.Numeric, rows));
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * .5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Vector3 point)
        {
            Vector3 low = new(Math.Min(min.x, point.x), Math.Min(min.y, point.y), Math.Min(min.z, point.z));
            Vector3 high = new(Math.Max(max.x, point.x), Math.Max(max.y, point.y), Math.Max(max.z, point.z));
            center = (low + high) * .5f; extents = (high - low) * .5f;
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));
    }
}
