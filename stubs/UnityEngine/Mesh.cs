// Stands in for Unity's UnityEngine.Mesh; not Unity's code. Setters and getters copy, so a mesh
// never shares its arrays with a caller; only uv channel 0 is kept.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh;
    }

    public class Mesh : Object
    {
        internal Vector3[] vertexArray = new Vector3[0];
        internal int[][] submeshes = { new int[0] };
        Vector3[] normalArray = new Vector3[0];
        Vector4[] tangentArray = new Vector4[0];
        Vector2[] uvArray = new Vector2[0];

        public int vertexCount => vertexArray.Length;
        public int subMeshCount => submeshes.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])vertexArray.Clone();
            set => vertexArray = (Vector3[])value.Clone();
        }

        public Vector3[] normals
        {
            get => (Vector3[])normalArray.Clone();
            set => normalArray = (Vector3[])value.Clone();
        }

        /// <summary>
        /// Set only; Unity's Mesh also returns tangents and uv as arrays, which here can be read
        /// only through GetTangents and GetUVs.
        /// </summary>
        public Vector4[] tangents
        {
            set => tangentArray = (Vector4[])value.Clone();
        }

        public Vector2[] uv
        {
            set => uvArray = (Vector2[])value.Clone();
        }

        /// <summary>
        /// All submeshes' indices in a row; setting them leaves one submesh.
        /// </summary>
        public int[] triangles
        {
            get => submeshes.SelectMany(indices => indices).ToArray();
            // No index is checked against vertexCount, whereas Unity refuses triangles that point
            // past the vertices.
            set => submeshes = new[] { (int[])value.Clone() };
        }

        /// <summary>
        /// The box around the vertices.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                if (vertexArray.Length == 0)
                    return default;

                var min = vertexArray[0];
                var max = vertexArray[0];
                foreach (var v in vertexArray)
                {
                    min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                    max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
                }
                return new Bounds { center = (min + max) * 0.5f, extents = (max - min) * 0.5f };
            }
        }

        public void GetVertices(List<Vector3> vertices) => Fill(vertices, vertexArray);
        public void GetNormals(List<Vector3> normals) => Fill(normals, normalArray);
        public void GetTangents(List<Vector4> tangents) => Fill(tangents, tangentArray);
        public void GetUVs(int channel, List<Vector2> uvs) => Fill(uvs, channel == 0 ? uvArray : new Vector2[0]);
        public void GetIndices(List<int> indices, int submesh) => Fill(indices, submeshes[submesh]);

        public void SetVertices(List<Vector3> vertices) => vertexArray = vertices.ToArray();
        public void SetNormals(List<Vector3> normals) => normalArray = normals.ToArray();

        static void Fill<T>(List<T> list, T[] items)
        {
            list.Clear();
            list.AddRange(items);
        }

        /// <summary>
        /// Tangents along the direction in which uv.x grows, made orthogonal to the normals; w is -1
        /// where cross(normal, tangent) runs against the direction in which uv.y grows.
        /// </summary>
        public void RecalculateTangents()
        {
            var uDirections = new Vector3[vertexArray.Length];
            var vDirections = new Vector3[vertexArray.Length];
            foreach (var indices in submeshes)
            {
                for (int i = 0; i < indices.Length; i += 3)
                {
                    int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                    var e1 = vertexArray[b] - vertexArray[a];
                    var e2 = vertexArray[c] - vertexArray[a];
                    float s1 = uvArray[b].x - uvArray[a].x, t1 = uvArray[b].y - uvArray[a].y;
                    float s2 = uvArray[c].x - uvArray[a].x, t2 = uvArray[c].y - uvArray[a].y;
                    var r = 1.0f / (s1 * t2 - s2 * t1);
                    if (float.IsInfinity(r))
                        continue;

                    var u = (e1 * t2 - e2 * t1) * r;
                    var v = (e2 * s1 - e1 * s2) * r;
                    foreach (var index in new[] { a, b, c })
                    {
                        uDirections[index] += u;
                        vDirections[index] += v;
                    }
                }
            }

            tangentArray = new Vector4[vertexArray.Length];
            for (int i = 0; i < vertexArray.Length; i++)
            {
                var n = normalArray[i];
                var t = (uDirections[i] - n * Vector3.Dot(n, uDirections[i])).normalized;
                var w = Vector3.Dot(Vector3.Cross(n, t), vDirections[i]) < 0.0f ? -1.0f : 1.0f;
                tangentArray[i] = new Vector4(t.x, t.y, t.z, w);
            }
        }

        /// <summary>
        /// Puts each instance's mesh into a submesh of its own, as Unity does with mergeSubMeshes
        /// false; the stand-in applies no matrices.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            // Unity's defaults are true for both flags, and this stub refuses either.
            if (mergeSubMeshes || useMatrices)
                throw new NotSupportedException("The stand-in combines into submeshes, without matrices.");

            var offsets = new int[combine.Length];
            for (int i = 1; i < combine.Length; i++)
                offsets[i] = offsets[i - 1] + combine[i - 1].mesh.vertexCount;

            vertexArray = combine.SelectMany(c => c.mesh.vertexArray).ToArray();
            normalArray = combine.SelectMany(c => c.mesh.normalArray).ToArray();
            tangentArray = combine.SelectMany(c => c.mesh.tangentArray).ToArray();
            uvArray = combine.SelectMany(c => c.mesh.uvArray).ToArray();
            // Each instance gives one submesh holding all of its submeshes' indices, shifted by
            // the vertices before it; for example, after a 4-vertex mesh, the next mesh's index 0
            // becomes 4. Unity takes only the instance's subMeshIndex submesh.
            submeshes = combine.Select((c, i) => c.mesh.triangles.Select(index => index + offsets[i]).ToArray()).ToArray();
        }
    }
}
