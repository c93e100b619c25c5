/*
 * Builds a tiled decal mesh along a spline. Each tile mesh contributes a strip, made by sweeping
 * its cross-section along the samples and draping it onto colliders. Cross-sections are kept in
 * the serialized shapes array, one per tile mesh. Utils.FindTileShape fills an entry only when it
 * is null, so later calls reuse the stored shapes. GenerateTileMeshJob builds each strip,
 * Utils.ProjectExtrusion drapes it, and CombineMeshes merges the strips into the mesh shown by the
 * MeshFilter.
 */
using System;
using System.Collections.Generic;

using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;

using UnityEngine;

using PeldaTo.Decals.Projecting;
using PeldaTo.Splines;

namespace PeldaTo.Decals
{
    [ExecuteInEditMode]
    public class DecalTileObject : EditMeshBehaviour, IMergeableGeometry, ISplineGeneratedGeometry
    {
        /// <summary>
        /// Cross-section of one tile mesh as FindTileShape extracts it: points flattened to z = 0,
        /// optional normals and U coordinates per point, and yBounds as (top, bottom) of the tile's
        /// bounds.
        /// </summary>
        [Serializable]
        public class Shape
        {
            public Vector3[] points;
            public Vector3[] normals;
            public float[] uCoords;
            public Vector2 yBounds;
        }

        public Mesh[] meshes;
        public Shape[] shapes;
        public float bias;
        public float scale = 1.0f;

        /// <summary>
        /// Sweeps each tile mesh's shape along the samples, drapes the strip and combines the
        /// strips into the MeshFilter's mesh, one submesh per tile mesh that has a shape.
        /// </summary>
        public unsafe void Generate(NativeArray<SplineSample> samples, bool loop)
        {
            // Keeps existing shapes and pads new slots with null, so a shape is searched for only
            // once per tile mesh.
            Array.Resize(ref shapes, meshes.Length);
            var strips = new List<CombineInstance>();

            for (int i = 0; i < meshes.Length; i++)
            {
                // A tile mesh whose shape cannot be found gets no strip and no submesh.
                if (shapes[i] == null && !Utils.FindTileShape(meshes[i], out shapes[i]))
                    continue;

                var shape = shapes[i];
                var shapeVertexCount = shape.points.Length;
                // One ring of shapeVertexCount vertices per sample: 10 samples and 4 shape points
                // give 40 vertices and 9 * 4 * 6 = 216 indices. Every array must be non-empty for
                // the AddressOf calls below, so at least two samples are needed.
                var positions = new Vector3[samples.Length * shapeVertexCount];
                var normals = new Vector3[positions.Length];
                var uvs = new Vector2[positions.Length];
                var triangles = new int[(samples.Length - 1) * shapeVertexCount * 6];

                // The job writes straight into the managed arrays through raw pointers; Complete
                // returns before the arrays are read.
                new GenerateTileMeshJob()
                {
                    samples = samples,
                    loop = (byte)(loop ? 1 : 0),
                    bias = bias,
                    scale = scale,
                    hasNormals = (byte)(shape.normals != null ? 1 : 0),
                    hasUVs = (byte)(shape.uCoords != null ? 1 : 0),
                    shapeVertexCount = shapeVertexCount,
                    shapePositions = UnsafeUtility.AddressOf(ref shape.points[0]),
                    shapeNormals = shape.normals != null ? UnsafeUtility.AddressOf(ref shape.normals[0]) : null,
                    shapeUCoords = shape.uCoords != null ? UnsafeUtility.AddressOf(ref shape.uCoords[0]) : null,
                    positions = UnsafeUtility.AddressOf(ref positions[0]),
                    triangles = UnsafeUtility.AddressOf(ref triangles[0]),
                    normals = UnsafeUtility.AddressOf(ref normals[0]),
                    uvs = UnsafeUtility.AddressOf(ref uvs[0])
                }.Schedule().Complete();

                var strip = new Mesh { vertices = positions, normals = normals, uv = uvs, triangles = triangles };
                // ProjectExtrusion turns the strip's normals only when it has tangents.
                strip.RecalculateTangents();
                // The vertex index modulo the shape's point count matches the ring layout the job
                // produced, which is how each vertex finds its height.
                Utils.ProjectExtrusion(shape.points, shape.yBounds, transform.localToWorldMatrix, strip, pushDistance);
                strips.Add(new CombineInstance { mesh = strip });
            }

            if (mesh == null)
                mesh = new Mesh();
            // mergeSubMeshes false keeps one submesh per strip; useMatrices false ignores the
            // CombineInstance transforms, so strips stay in the space the job built them in.
            mesh.CombineMeshes(strips.ToArray(), false, false);
            GetComponent<MeshFilter>().sharedMesh = mesh;
        }
    }
}
