/*
 * Tests decal projection and tile meshing against ground colliders and meshes that the Scene base
 * class builds and destroys after each test. Project is checked for where it drops target vertices
 * and how it turns normals. FindTileShape is checked for the cross-section it cuts from a box.
 * GenerateTileMeshJob, driven through the Sweep helper, is checked for the rings, uvs and triangle
 * indices it writes.
 */
using System.Linq;

using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

using PeldaTo.Decals.Projecting;
using PeldaTo.Splines;

namespace PeldaTo.Decals.Tests
{
    public class ProjectingTests : Scene
    {
        [Fact]
        public void ProjectDrapesTheTargetFromItsOwnVerticesOntoTheGroundBelowOrAbove()
        {
            Ground(new Vector3(-10, 0, -10), new Vector3(10, 0, 10));
            Ground(new Vector3(-10, 1, -10), new Vector3(10, 1, 10), 2);
            var source = Facing(new[] { new Vector3(0, 0.5f, 0), new Vector3(1, 0.2f, 3), new Vector3(2, 0.7f, 1), new Vector3(30, 0.6f, 1) });
            var target = Facing(new[] { new Vector3(1, 0, 0), new Vector3(2, 3, 3), new Vector3(3, -9, 1), new Vector3(31, 4, 1) });

            // Bounds run from 0.2 to 0.7 and the object stands at y -1: the rays start 0.7 above each
            // target vertex, the first and third below the ground, the second above the layer 2 ground.
            Utils.Project(source, Matrix4x4.Translate(new Vector3(0, -1, 0)), target, false, 0.1f);

            var vertices = target.vertices;
            // Each hit vertex is expected on the layer 2 ground at y 1, raised by its source
            // vertex's height above the 0.2 lower bound plus the 0.1 offset: vertex 0 gives 1 +
            // 0.3 + 0.1 = 1.4.
            AssertNear(new Vector3(1, 1 + 0.5f - 0.2f + 0.1f, 0), vertices[0]);
            AssertNear(new Vector3(2, 1 + 0.2f - 0.2f + 0.1f, 3), vertices[1]);
            AssertNear(new Vector3(3, 1 + 0.7f - 0.2f + 0.1f, 1), vertices[2]);
            // The fourth vertex lies at x 31, past the ground's edge at x 10, so it is expected to
            // keep its position.
            AssertNear(new Vector3(31, 4, 1), vertices[3]);
        }

        [Fact]
        public void ProjectTurnsNormalsWithTangentsOntoASlope()
        {
            Ground(new Vector3(-10, -5, -10), new Vector3(10, 5, 10));
            var quad = Facing(new[] { new Vector3(-1, 0, -2), new Vector3(-1, 0, 2), new Vector3(1, 0, 2), new Vector3(1, 0, -2) });
            // The target has all-zero positions with up normals and x tangents, so any turn in the
            // normals comes from the projection.
            var target = Facing(new Vector3[4]);

            Utils.Project(quad, Matrix4x4.Translate(new Vector3(0, 3, 0)), target, true);

            // The ground rises 10 over 20 along x, giving surface direction (2, 1, 0); its upward
            // perpendicular is (-1, 2, 0).
            var slopeNormal = new Vector3(-1, 2, 0).normalized;
            foreach (var normal in target.normals)
                AssertNear(slopeNormal, normal);
        }

        [Fact]
        public void FindTileShapeTakesTheCrossSectionAtTheLowestZ()
        {
            // The box is 1 wide in x, 0.2 high and 1 deep, with its lowest z face at 0.
            Assert.True(Utils.FindTileShape(Box(new Vector3(-0.5f, 0, 0), new Vector3(0.5f, 0.2f, 1)), out var shape));

            // Top, bottom and lowest-z faces each give two x edges; the lowest-z face's normals lose
            // their only component.
            Assert.Equal(new[] { 0.2f, 0.2f, 0.2f, 0.2f, 0, 0, 0, 0, 0.2f, 0.2f, 0, 0 }, shape.points.Select(p => p.y));
            Assert.Equal(new[] { 0f, 1, 1, 0, 0, 1, 1, 0, 0, 1, 1, 0 }, shape.uCoords);
            // Each point's x is its u minus 0.5, matching the box's uv x, which runs 0 to 1 across
            // x -0.5 to 0.5.
            Assert.Equal(shape.uCoords.Select(u => u - 0.5f), shape.points.Select(p => p.x));
            Assert.All(shape.points, p => Assert.Equal(0, p.z));
            Assert.Equal(new[] { 1f, 1, 1, 1, -1, -1, -1, -1, 0, 0, 0, 0 }, shape.normals.Select(n => n.y));
            Assert.All(shape.normals, n => Assert.Equal(0, n.z));
            Assert.Equal(new Vector2(0.2f, 0), shape.yBounds);

            // An empty mesh yields false and a null shape.
            Assert.False(Utils.FindTileShape(new Mesh(), out shape));
            Assert.Null(shape);
        }

        /// <summary>
        /// Runs GenerateTileMeshJob over a flat two-point shape at height 0.1 with up normals and u
        /// from 0 to 1. The job writes one ring of shape points per spline sample.
        /// </summary>
        static unsafe (Vector3[] positions, Vector2[] uvs, int[] triangles) Sweep(Vector3[] points, float scale, bool loop)
        {
            var samples = new NativeArray<SplineSample>(points.Select(p => new SplineSample { position = p }).ToArray(), Allocator.Temp);
            var shape = new[] { new Vector3(-0.5f, 0.1f, 0), new Vector3(0.5f, 0.1f, 0) };
            var normals = new[] { new Vector3(0, 1, 0), new Vector3(0, 1, 0) };
            var uCoords = new[] { 0f, 1f };
            var positions = new Vector3[points.Length * shape.Length];
            var vertexNormals = new Vector3[positions.Length];
            var uvs = new Vector2[positions.Length];
            // Filled with -1, so any slot the job leaves unwritten shows up in the distinct index
            // check.
            var triangles = Enumerable.Repeat(-1, (points.Length - 1) * shape.Length * 6).ToArray();

            // The job gets the raw addresses of the managed arrays' first elements. Complete runs
            // it to the end before the arrays are returned.
            new GenerateTileMeshJob()
            {
                samples = samples,
                loop = (byte)(loop ? 1 : 0),
                scale = scale,
                hasNormals = 1,
                hasUVs = 1,
                shapeVertexCount = shape.Length,
                shapePositions = UnsafeUtility.AddressOf(ref shape[0]),
                shapeNormals = UnsafeUtility.AddressOf(ref normals[0]),
                shapeUCoords = UnsafeUtility.AddressOf(ref uCoords[0]),
                positions = UnsafeUtility.AddressOf(ref positions[0]),
                triangles = UnsafeUtility.AddressOf(ref triangles[0]),
                normals = UnsafeUtility.AddressOf(ref vertexNormals[0]),
                uvs = UnsafeUtility.AddressOf(ref uvs[0])
            }.Schedule().Complete();

            return (positions, uvs, triangles);
        }

        [Fact]
        public void GenerateTileMeshJobSweepsTheShapeIntoRingsJoinedByQuads()
        {
            var (positions, uvs, triangles) = Sweep(new[] { new Vector3(0, 0, 0), new Vector3(0, 0, 1), new Vector3(0, 0, 3) }, 2, false);

            // With scale 2, v is the distance along the spline divided by the scale, so z 1 and z
            // 3 give 0.5 and 1.5; position z itself is not scaled.
            Assert.Equal(new[] { 0, 0.5f, 1.5f }, new[] { uvs[0].y, uvs[2].y, uvs[4].y });
            Assert.Equal(new[] { 0f, 0, 1, 1, 3, 3 }, positions.Select(p => p.z));
            // The shape's y of 0.1 times the scale of 2 gives 0.2.
            Assert.All(positions, p => Assert.Equal(0.2f, p.y, 4));
            // Every vertex 0 to 5 is used, and no -1 slot is left.
            Assert.Equal(Enumerable.Range(0, positions.Length), triangles.Distinct().OrderBy(i => i));

            // The last sample stands for the first, so the loop's last ring lies on its first.
            (positions, _, _) = Sweep(new[] { new Vector3(0, 0, 0), new Vector3(4, 0, 0), new Vector3(4, 0, 4), new Vector3(0, 0, 4), new Vector3(0, 0, 0) }, 1, true);

            // Five samples give five rings of two points each, so ring 4 (indices 8 and 9) is
            // expected to lie on ring 0.
            AssertNear(positions[0], positions[8]);
            AssertNear(positions[1], positions[9]);
        }
    }
}
