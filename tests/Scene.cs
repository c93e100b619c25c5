using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeldaTo.Decals.Tests
{
    /// <summary>
    /// Builds each test's scene and destroys it afterwards.
    /// </summary>
    public abstract class Scene : IDisposable
    {
        readonly List<GameObject> objects = new List<GameObject>();

        protected GameObject Add(string name)
        {
            var gameObject = new GameObject(name);
            objects.Add(gameObject);
            return gameObject;
        }

        /// <summary>
        /// A ground collider facing up: one quad from corner to corner, sloping along x.
        /// </summary>
        protected GameObject Ground(Vector3 from, Vector3 to, int layer = 0)
        {
            var ground = Add("Ground");
            ground.layer = layer;
            ground.AddComponent<MeshCollider>().sharedMesh = new Mesh
            {
                vertices = new[] { from, new Vector3(from.x, from.y, to.z), to, new Vector3(to.x, to.y, from.z) },
                triangles = new[] { 0, 1, 2, 0, 2, 3 }
            };
            return ground;
        }

        /// <summary>
        /// A mesh facing up: normals along y and tangents along x.
        /// </summary>
        static protected Mesh Facing(Vector3[] vertices)
        {
            return new Mesh
            {
                vertices = vertices,
                normals = Enumerable.Repeat(new Vector3(0, 1, 0), vertices.Length).ToArray(),
                tangents = Enumerable.Repeat(new Vector4(1, 0, 0, 1), vertices.Length).ToArray()
            };
        }

        /// <summary>
        /// A box with four vertices a face, face normals and uv (x, z) across the box.
        /// </summary>
        static protected Mesh Box(Vector3 min, Vector3 max)
        {
            // Corner i takes max.x when bit 1 is set, max.y for bit 2 and max.z for bit 4; each face
            // runs clockwise seen from outside: top, bottom, lowest z, highest z, lowest x, highest x.
            var faces = new[] { 2, 6, 7, 3, 0, 1, 5, 4, 0, 2, 3, 1, 4, 5, 7, 6, 0, 4, 6, 2, 1, 3, 7, 5 };
            var faceNormals = new[] { new Vector3(0, 1, 0), new Vector3(0, -1, 0), new Vector3(0, 0, -1), new Vector3(0, 0, 1), new Vector3(-1, 0, 0), new Vector3(1, 0, 0) };
            var vertices = new Vector3[24];
            var normals = new Vector3[24];
            var uv = new Vector2[24];
            var triangles = new int[36];
            for (int i = 0; i < 24; i++)
            {
                var corner = faces[i];
                vertices[i] = new Vector3((corner & 1) != 0 ? max.x : min.x, (corner & 2) != 0 ? max.y : min.y, (corner & 4) != 0 ? max.z : min.z);
                normals[i] = faceNormals[i / 4];
                uv[i] = new Vector2((corner & 1) != 0 ? 1 : 0, (corner & 4) != 0 ? 1 : 0);
            }
            var quad = new[] { 0, 1, 2, 0, 2, 3 };
            for (int face = 0; face < 6; face++)
            {
                for (int i = 0; i < 6; i++)
                    triangles[face * 6 + i] = face * 4 + quad[i];
            }
            return new Mesh { vertices = vertices, normals = normals, uv = uv, triangles = triangles };
        }

        static protected void AssertNear(Vector3 expected, Vector3 actual)
        {
            Assert.Equal(expected.x, actual.x, 4);
            Assert.Equal(expected.y, actual.y, 4);
            Assert.Equal(expected.z, actual.z, 4);
        }

        public void Dispose()
        {
            foreach (var gameObject in objects)
                UnityEngine.Object.DestroyImmediate(gameObject);
        }
    }
}
