/*
 * Checks that Update on a DecalObject puts a draped copy of its source mesh on the MeshFilter and
 * drapes it again after a move, leaving the source unchanged. It then covers a source holding only
 * vertices, reached while the pooled lists were released empty. Last comes an object with no
 * source mesh, whose filter must stay unset.
 */
using System.Collections.Generic;

using UnityEngine;
using Xunit;

namespace PeldaTo.Decals.Tests
{
    public class DecalObjectTests : Scene
    {
        [Fact]
        public void UpdateDrapesACopyOfTheSourceMeshWhereverTheObjectIsMoved()
        {
            Ground(new Vector3(-10, 0, -10), new Vector3(10, 0, 10));
            Ground(new Vector3(20, 2, -10), new Vector3(40, 2, 10));
            var quad = Facing(new[] { new Vector3(-1, 0, -1), new Vector3(-1, 0, 1), new Vector3(1, 0, 1), new Vector3(1, 0, -1) });
            var decal = Add("Decal");
            var meshFilter = decal.AddComponent<MeshFilter>();
            decal.AddComponent<DecalObject>().sourceMesh = quad;
            decal.transform.position = new Vector3(0, 5, 0);

            decal.SendMessage("Update");

            // In local space a vertex sits at ground 0 plus the 0.015 push minus the object's y of
            // 5, giving -4.985.
            Assert.All(meshFilter.sharedMesh.vertices, v => Assert.Equal(0.015f - 5, v.y, 4));
            Assert.All(quad.vertices, v => Assert.Equal(0, v.y));

            decal.transform.position = new Vector3(30, 5, 0);
            decal.SendMessage("Update");

            // Over the second ground at y 2 the same sum gives 2 + 0.015 - 5 = -2.985.
            Assert.All(meshFilter.sharedMesh.vertices, v => Assert.Equal(2.015f - 5, v.y, 4));

            // A source mesh with no normals or tangents is draped too, even while the pooled lists
            // have never grown.
            for (int i = 0; i < 3; i++)
                ListPool<Vector3>.Release(new List<Vector3>());
            ListPool<Vector4>.Release(new List<Vector4>());
            var plain = Add("Plain");
            var plainFilter = plain.AddComponent<MeshFilter>();
            // Only vertices are set, so normals, tangents, uv and triangles stay empty.
            plain.AddComponent<DecalObject>().sourceMesh = new Mesh { vertices = quad.vertices };
            plain.transform.position = new Vector3(0, 5, 0);
            plain.SendMessage("Update");

            Assert.All(plainFilter.sharedMesh.vertices, v => Assert.Equal(0.015f - 5, v.y, 4));

            var empty = Add("Empty");
            var emptyFilter = empty.AddComponent<MeshFilter>();
            empty.AddComponent<DecalObject>();
            empty.SendMessage("Update");

            // With no sourceMesh, Update returns before assigning anything to the filter.
            Assert.Null(emptyFilter.sharedMesh);
        }
    }
}
