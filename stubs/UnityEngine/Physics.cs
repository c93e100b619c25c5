// Stands in for Unity's physics queries; not Unity's code. Rays are cast against the triangles of every
// MeshCollider in the scene, on the calling thread, allocating nothing.
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace UnityEngine
{
    static public class Physics
    {
        /// <summary>
        /// Every layer but layer 2, Ignore Raycast.
        /// </summary>
        public const int DefaultRaycastLayers = ~(1 << 2);

        static public bool queriesHitBackfaces;
    }

    /// <summary>
    /// A miss leaves default(RaycastHit), whose normal is zero.
    /// </summary>
    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    public struct RaycastCommand
    {
        public Vector3 from;
        public Vector3 direction;
        public float distance;
        public int layerMask;

        public RaycastCommand(Vector3 from, Vector3 direction, float distance, int layerMask)
        {
            this.from = from;
            this.direction = direction;
            this.distance = distance;
            this.layerMask = layerMask;
        }

        static public JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results, int minCommandsPerJob, JobHandle dependsOn)
        {
            for (int i = 0; i < commands.Length; i++)
                results[i] = commands[i].Cast();
            return default;
        }

        /// <summary>
        /// The nearest hit within distance. A triangle's front face is the side from which a, b, c run
        /// clockwise; the hit's normal is that face's normal whichever side was hit, and back faces count
        /// only while Physics.queriesHitBackfaces is true.
        /// </summary>
        RaycastHit Cast()
        {
            var result = default(RaycastHit);
            var ray = direction.normalized;
            var nearest = distance;
            foreach (var gameObject in GameObject.scene)
            {
                var collider = gameObject.GetComponent<MeshCollider>();
                if (collider == null || collider.sharedMesh == null || (layerMask & (1 << gameObject.layer)) == 0)
                    continue;

                float4x4 localToWorld = gameObject.transform.localToWorldMatrix;
                var vertices = collider.sharedMesh.vertexArray;
                foreach (var indices in collider.sharedMesh.submeshes)
                {
                    for (int i = 0; i < indices.Length; i += 3)
                    {
                        Vector3 a = math.mul(localToWorld, new float4(vertices[indices[i]], 1.0f)).xyz;
                        Vector3 b = math.mul(localToWorld, new float4(vertices[indices[i + 1]], 1.0f)).xyz;
                        Vector3 c = math.mul(localToWorld, new float4(vertices[indices[i + 2]], 1.0f)).xyz;
                        var normal = Vector3.Cross(b - a, c - a).normalized;
                        var facing = Vector3.Dot(ray, normal);
                        if (facing == 0.0f || (facing > 0.0f && !Physics.queriesHitBackfaces))
                            continue;

                        var t = Vector3.Dot(a - from, normal) / facing;
                        if (t < 0.0f || t > nearest)
                            continue;

                        var point = from + ray * t;
                        if (Vector3.Dot(Vector3.Cross(b - a, point - a), normal) < 0.0f ||
                            Vector3.Dot(Vector3.Cross(c - b, point - b), normal) < 0.0f ||
                            Vector3.Dot(Vector3.Cross(a - c, point - c), normal) < 0.0f)
                            continue;

                        nearest = t;
                        result = new RaycastHit { point = point, normal = normal, distance = t };
                    }
                }
            }
            return result;
        }
    }
}
