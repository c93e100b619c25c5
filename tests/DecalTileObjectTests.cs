/*
 * Sweeps a tile along three straight samples over ground that steps up at z = 3, then checks the
 * strip. It must have one submesh and one copy of shape 0's points per sample. Each vertex's
 * height must be the ground beneath it plus the point's own y and the 0.015 push, minus the
 * object's y of 5.
 */
using Unity.Collections;
using UnityEngine;
using Xunit;

using PeldaTo.Splines;

namespace PeldaTo.Decals.Tests
{
    public class DecalTileObjectTests : Scene
    {
        [Fact]
        public void GenerateSweepsTheTileAlongTheSamplesOntoTheGround()
        {
            Ground(new Vector3(-10, 0, -10), new Vector3(10, 0, 3));
            Ground(new Vector3(-10, 1, 3), new Vector3(10, 1, 10));
            // This triangle lies in the plane x = 0, so it has no extent across x.
            var noXEdge = new Mesh { vertices = new[] { new Vector3(0, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1) }, triangles = new[] { 0, 1, 2 } };
            var road = Add("Road");
            var meshFilter = road.AddComponent<MeshFilter>();
            var tile = road.AddComponent<DecalTileObject>();
            tile.meshes = new[] { Box(new Vector3(-0.5f, 0, 0), new Vector3(0.5f, 0.2f, 1)), noXEdge };
            road.transform.position = new Vector3(0, 5, 0);
            var samples = new NativeArray<SplineSample>(new[]
            {
                new SplineSample { position = new Vector3(0, 0, 0) },
                new SplineSample { position = new Vector3(0, 0, 2) },
                new SplineSample { position = new Vector3(0, 0, 4) }
            }, Allocator.Temp);

            road.GetComponent<ISplineGeneratedGeometry>().Generate(samples, false);

            var mesh = meshFilter.sharedMesh;
            var points = tile.shapes[0].points;
            Assert.Equal(1, mesh.subMeshCount);
            // Three samples, so three rings of shape points.
            Assert.Equal(3 * points.Length, mesh.vertexCount);
            var vertices = mesh.vertices;
            for (int i = 0; i < vertices.Length; i++)
            {
                var ground = vertices[i].z > 3 ? 1 : 0;
                // For example, a point with y 0.2 at z 4 over the raised ground expects 1 + 0.2 +
                // 0.015 - 5 = -3.785.
                Assert.Equal(ground + points[i % points.Length].y + 0.015f - 5, vertices[i].y, 4);
            }
        }
    }
}
