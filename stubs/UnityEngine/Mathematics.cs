// Stands in for Unity's Unity.Mathematics and Unity.Burst packages; not Unity's code. Only the members
// the project calls, following Unity's documented conventions.
using System;

using UnityEngine;

namespace Unity.Burst
{
    /// <summary>
    /// Only an attribute: nothing is compiled by Burst here, so marked code runs as ordinary
    /// managed C#.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method)]
    public class BurstCompileAttribute : Attribute
    {
    }
}

namespace Unity.Mathematics
{
    public struct float2
    {
        public float x, y;

        public float2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct float3
    {
        public float x, y, z;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        static public float3 zero => default;

        static public float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        static public float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        static public float3 operator -(float3 a) => new float3(-a.x, -a.y, -a.z);
        static public float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
        static public float3 operator /(float3 a, float b) => new float3(a.x / b, a.y / b, a.z / b);

        static public implicit operator float3(Vector3 v) => new float3(v.x, v.y, v.z);
        static public implicit operator Vector3(float3 v) => new Vector3(v.x, v.y, v.z);
    }

    public struct float4
    {
        public float x, y, z, w;

        public float4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public float4(float3 xyz, float w) : this(xyz.x, xyz.y, xyz.z, w)
        {
        }

        public float3 xyz => new float3(x, y, z);

        static public float4 operator +(float4 a, float4 b) => new float4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        static public float4 operator *(float4 a, float b) => new float4(a.x * b, a.y * b, a.z * b, a.w * b);
    }

    /// <summary>
    /// Column-major: c0..c3 are the columns, and a point is a column vector multiplied on the right.
    /// </summary>
    public struct float4x4
    {
        public float4 c0, c1, c2, c3;

        // Matrix4x4 keeps a System.Numerics matrix, whose rows are Unity's columns.
        static public implicit operator float4x4(Matrix4x4 m) => new float4x4
        {
            c0 = new float4(m.value.M11, m.value.M12, m.value.M13, m.value.M14),
            c1 = new float4(m.value.M21, m.value.M22, m.value.M23, m.value.M24),
            c2 = new float4(m.value.M31, m.value.M32, m.value.M33, m.value.M34),
            c3 = new float4(m.value.M41, m.value.M42, m.value.M43, m.value.M44)
        };
    }

    public struct quaternion
    {
        internal System.Numerics.Quaternion value;

        static public quaternion AxisAngle(float3 axis, float angle)
        {
            return new quaternion { value = System.Numerics.Quaternion.CreateFromAxisAngle(new System.Numerics.Vector3(axis.x, axis.y, axis.z), angle) };
        }

        /// <summary>
        /// Radians; XYZ turns about x first, then y, then z.
        /// </summary>
        static public quaternion Euler(float x, float y, float z, math.RotationOrder order)
        {
            // The order argument is never read, and every call composes as XYZ; Unity honours each
            // RotationOrder.
            return math.mul(AxisAngle(new float3(0, 0, 1), z), math.mul(AxisAngle(new float3(0, 1, 0), y), AxisAngle(new float3(1, 0, 0), x)));
        }

        /// <summary>
        /// The rotation whose axes are x = normalize(cross(up, forward)), y = cross(forward, x) and z = forward.
        /// </summary>
        static public quaternion LookRotation(float3 forward, float3 up)
        {
            var x = math.normalize(math.cross(up, forward));
            var y = math.cross(forward, x);
            var rotation = new System.Numerics.Matrix4x4(x.x, x.y, x.z, 0, y.x, y.y, y.z, 0, forward.x, forward.y, forward.z, 0, 0, 0, 0, 1);
            return new quaternion { value = System.Numerics.Quaternion.CreateFromRotationMatrix(rotation) };
        }
    }

    static public class math
    {
        /// <summary>
        /// Only XYZ is declared; Unity's RotationOrder also has XZY, YXZ, YZX, ZXY, ZYX and
        /// Default.
        /// </summary>
        public enum RotationOrder : byte
        {
            XYZ
        }

        static public float abs(float x) => Math.Abs(x);
        static public float radians(float degrees) => degrees * (MathF.PI / 180.0f);
        static public float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        static public float3 cross(float3 a, float3 b) => new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        static public float length(float3 v) => MathF.Sqrt(dot(v, v));
        static public float distance(float3 a, float3 b) => length(b - a);
        // A zero vector gives NaN, as in Unity.
        static public float3 normalize(float3 v) => v / length(v);

        static public float4 mul(float4x4 m, float4 v) => m.c0 * v.x + m.c1 * v.y + m.c2 * v.z + m.c3 * v.w;

        /// <summary>
        /// The rotation that applies b first, then a.
        /// </summary>
        static public quaternion mul(quaternion a, quaternion b) => new quaternion { value = a.value * b.value };

        static public float3 mul(quaternion q, float3 v)
        {
            var rotated = System.Numerics.Vector3.Transform(new System.Numerics.Vector3(v.x, v.y, v.z), q.value);
            return new float3(rotated.X, rotated.Y, rotated.Z);
        }
    }
}
