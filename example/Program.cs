using System;
using System.Linq;

using Unity.Collections;
using UnityEngine;

using PeldaTo.Decals;
using PeldaTo.Splines;

// Does Unity's part: builds a scene with a sloping ground, sends Update to a DecalObject as the editor
// does, and hands a DecalTileObject spline samples as a spline would.
static void Print(string title, Mesh mesh)
{
    Console.WriteLine(title);
    // mesh.vertices hands back a copy, so printing never touches the mesh.
    foreach (var v in mesh.vertices)
        Console.WriteLine($"  {v.x:F3} {v.y:F3} {v.z:F3}");
}

// A flat, upward-facing quad on y = 0, one unit wide across x and spanning minZ to maxZ, with uv
// running 0 to 1 across x and along z.
static Mesh Quad(float minZ, float maxZ) => new Mesh
{
    vertices = new[] { new Vector3(-0.5f, 0, minZ), new Vector3(-0.5f, 0, maxZ), new Vector3(0.5f, 0, maxZ), new Vector3(0.5f, 0, minZ) },
    normals = Enumerable.Repeat(new Vector3(0, 1, 0), 4).ToArray(),
    tangents = Enumerable.Repeat(new Vector4(1, 0, 0, 1), 4).ToArray(),
    uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) },
    triangles = new[] { 0, 1, 2, 0, 2, 3 }
};

// The ground rises 1 for every 4 along x.
var ground = new GameObject("Ground");
ground.AddComponent<MeshCollider>().sharedMesh = new Mesh
{
    vertices = new[] { new Vector3(-20, -5, -20), new Vector3(-20, -5, 20), new Vector3(20, 5, 20), new Vector3(20, 5, -20) },
    triangles = new[] { 0, 1, 2, 0, 2, 3 }
};

var decal = new GameObject("Decal");
var decalFilter = decal.AddComponent<MeshFilter>();
decal.AddComponent<DecalObject>().sourceMesh = Quad(-0.5f, 0.5f);
decal.transform.position = new Vector3(0, 3, 0);
decal.SendMessage("Update");
Print("DecalObject at (0, 3, 0), vertices in its local space:", decalFilter.sharedMesh);

// Setting position marks the transform changed again, and EditMeshBehaviour.Update returns early
// for an unchanged transform. The ground under x = 8 is 2 higher than under the origin, so the
// printed y values should rise by about 2.
decal.transform.position = new Vector3(8, 3, 0);
decal.SendMessage("Update");
Print("DecalObject moved to (8, 3, 0):", decalFilter.sharedMesh);

var road = new GameObject("Road");
var roadFilter = road.AddComponent<MeshFilter>();
road.AddComponent<DecalTileObject>().meshes = new[] { Quad(0, 1) };
road.transform.position = new Vector3(0, 3, 0);
// In the road's local space the samples run straight along z to the origin, then bend to run
// diagonally toward +x, +z.
var samples = new NativeArray<SplineSample>(new[]
{
    new SplineSample { position = new Vector3(0, 0, -4) },
    new SplineSample { position = new Vector3(0, 0, 0) },
    new SplineSample { position = new Vector3(4, 0, 4) },
    new SplineSample { position = new Vector3(8, 0, 8) }
}, Allocator.Temp);
road.GetComponent<ISplineGeneratedGeometry>().Generate(samples, false);
Console.WriteLine($"DecalTileObject strip: {roadFilter.sharedMesh.vertexCount} vertices, {roadFilter.sharedMesh.triangles.Length} indices");
Print("Strip vertices in the road's local space:", roadFilter.sharedMesh);
