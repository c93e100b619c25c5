// Stands in for Unity's UnityEngine vector and matrix types; not Unity's code. Left-handed, y up.
using System;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    /// <summary>
    /// Lacks Unity's == operator, which treats vectors closer than about 1e-5 as equal; Equals here
    /// compares the fields exactly.
    /// </summary>
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float magnitude => MathF.Sqrt(Dot(this, this));
        // Zero below a magnitude of 1e-5, as in Unity.
        public Vector3 normalized => magnitude > 1e-5f ? this * (1.0f / magnitude) : default;

        static public Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        static public Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        static public Vector3 operator *(Vector3 a, float b) => new Vector3(a.x * b, a.y * b, a.z * b);

        static public float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        static public Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
    }

    static public class Mathf
    {
        static public float Abs(float f) => Math.Abs(f);
        static public float Sqrt(float f) => MathF.Sqrt(f);
    }

    /// <summary>
    /// Keeps a System.Numerics matrix, which multiplies row vectors: its rows are Unity's columns.
    /// </summary>
    public struct Matrix4x4
    {
        internal System.Numerics.Matrix4x4 value;

        public Matrix4x4 inverse
        {
            get
            {
                System.Numerics.Matrix4x4.Invert(value, out var result);
                return new Matrix4x4 { value = result };
            }
        }

        static public Matrix4x4 Translate(Vector3 v) => new Matrix4x4 { value = System.Numerics.Matrix4x4.CreateTranslation(v.x, v.y, v.z) };
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;
    }
}
