/*
 * Drapes mesh vertices onto scene colliders with batched raycasts, and builds the strip meshes
 * that get draped. Project and ProjectExtrusion share one pipeline. Vertex data is copied into
 * pooled lists, PrepareRaycastingJob builds two rays per vertex, and RaycastCommand.ScheduleBatch
 * runs them. An apply job then keeps the nearer hit, moves the vertex off the hit surface by its
 * height above a ground offset and turns its normal, before the lists are written back to the
 * mesh. The jobs are chained by dependency handles and completed before any list is used.
 * FindTileShape and GenerateTileMeshJob supply the cross-section and the swept strip for tiled
 * decals.
 */
using System;

using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;

using UnityEngine;

using PeldaTo.Decals.Projecting;
using PeldaTo.Splines;

namespace PeldaTo.Decals
{
    static public class Utils
    {
        /// <summary>
        /// Moves each target vertex onto the nearest collider surface along its local Y axis. Rays
        /// start from the source vertices when takeSourceVertices is true and from the target's own
        /// otherwise, and normals and tangents come from that same mesh. The height kept above the
        /// ground is always read from sourceMesh, so it needs at least targetMesh.vertexCount
        /// vertices. A null mesh makes this a no-op.
        /// </summary>
        static public unsafe void Project(Mesh sourceMesh, Matrix4x4 localToWorld, Mesh targetMesh, bool takeSourceVertices, float pushDistance = 0.015f)
        {
            if (targetMesh == null || sourceMesh == null)
                return;

            // Offsets come from the source bounds: top is its highest y, bottom its lowest y minus
            // pushDistance. E.g. center y 0.5 and extents y 0.5 give top 1 and bottom -0.015 with
            // the default pushDistance.
            var surfaceCenterY = sourceMesh.bounds.center.y;
            var surfaceHalfHeight = sourceMesh.bounds.extents.y;
            var surfaceTopOffset = surfaceCenterY + surfaceHalfHeight;
            var surfaceBottomOffset = surfaceCenterY - surfaceHalfHeight - pushDistance;

            // Each pooled list taken here is released at the end of the method.
            var srcBuffer = ListPool<Vector3>.Get(true);
            var dstBuffer = ListPool<Vector3>.Get(true);
            var normalsBuffer = ListPool<Vector3>.Get(true);
            var tangentsBuffer = ListPool<Vector4>.Get(true);

            sourceMesh.GetVertices(srcBuffer);
            targetMesh.GetVertices(dstBuffer);
            // The normals list is written to the target afterwards either way, so with
            // takeSourceVertices the target receives the source's turned normals.
            if (takeSourceVertices)
            {
                sourceMesh.GetNormals(normalsBuffer);
                sourceMesh.GetTangents(tangentsBuffer);
            }
            else
            {
                targetMesh.GetNormals(normalsBuffer);
                targetMesh.GetTangents(tangentsBuffer);
            }

            var verticesCount = targetMesh.vertexCount;
            // Normals are turned only when both normals and tangents exist, since the tangent
            // supplies the up vector of the turn. Otherwise null pointers are passed and the
            // normals list is written back as it was read.
            var hasNormals = normalsBuffer.Count > 0 && tangentsBuffer.Count > 0;

            // The jobs read and write through these arrays, and the mesh is updated from the lists
            // at the end.
            var sourceVertices = NoAllocHelpers.Extract<Vector3>(srcBuffer);
            var vertices = NoAllocHelpers.Extract<Vector3>(dstBuffer);
            var normals = NoAllocHelpers.Extract<Vector3>(normalsBuffer);
            var tangents = NoAllocHelpers.Extract<Vector4>(tangentsBuffer);

            // Two ray slots per vertex: index*2 casts along negative local Y and index*2+1 along
            // positive, so vertex 5 uses commands and hits 10 and 11. The TempJob arrays are
            // disposed once the jobs complete.
            var commands = new NativeArray<RaycastCommand>(verticesCount * 2, Allocator.TempJob);
            var hits = new NativeArray<RaycastHit>(verticesCount * 2, Allocator.TempJob);

            // Backface hits are a physics-wide setting. It is restored only after the jobs
            // complete, because the batched raycasts run on worker threads after this method
            // schedules them.
            var queriesHitBackfaces = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;

            // Ray origins are raised by surfaceTopOffset in local space before conversion to world
            // space, so a vertex at y 0.2 with top 1 casts from local y 1.2.
            var prepareJob = new PrepareRaycastingJob()
            {
                vertices = takeSourceVertices ? UnsafeUtility.AddressOf(ref sourceVertices[0]) : UnsafeUtility.AddressOf(ref vertices[0]),
                offset = surfaceTopOffset,
                localToWorld = localToWorld,
                commands = commands
            }.Schedule(verticesCount, 16);

            // The batch waits on prepareJob and applyJob waits on the batch, so the three run in
            // order without intermediate Complete calls.
            var raycastJob = RaycastCommand.ScheduleBatch(commands, hits, 1, prepareJob);

            var applyJob = new ApplyRaycastHitsJob()
            {
                sourceVertices = UnsafeUtility.AddressOf(ref sourceVertices[0]),
                vertices = UnsafeUtility.AddressOf(ref vertices[0]),
                normals = hasNormals ? UnsafeUtility.AddressOf(ref normals[0]) : null,
                tangents = hasNormals ? UnsafeUtility.AddressOf(ref tangents[0]) : null,
                groundOffset = surfaceBottomOffset,
                worldToLocal = localToWorld.inverse,
                hits = hits,
                hasNormals = (byte)(hasNormals ? 1 : 0)
            }.Schedule(verticesCount, 16, raycastJob);

            // Blocks until the whole chain is done; only after this may the native arrays be
            // disposed or the lists read.
            applyJob.Complete();

            Physics.queriesHitBackfaces = queriesHitBackfaces;

            commands.Dispose();
            hits.Dispose();

            // Vertices whose rays hit nothing keep their old position and normal.
            targetMesh.SetVertices(dstBuffer);
            targetMesh.SetNormals(normalsBuffer);

            ListPool<Vector3>.Release(dstBuffer);
            ListPool<Vector3>.Release(normalsBuffer);
            ListPool<Vector4>.Release(tangentsBuffer);
            ListPool<Vector3>.Release(srcBuffer);
        }

        /// <summary>
        /// Drapes a swept strip whose vertices repeat the shape's points every shapeVertices.Length
        /// vertices. Both arrays must be non-empty; the normals are turned only when the target has
        /// tangents too.
        /// </summary>
        static public unsafe void ProjectExtrusion(Vector3[] shapeVertices, Vector2 shapeYBounds, Matrix4x4 localToWorld, Mesh targetMesh, float pushDistance = 0.015f)
        {
            if (targetMesh == null || shapeVertices == null)
                return;

            // Unlike Project, the offsets come from the shape's stored bounds, with x as the top
            // and y as the bottom, not from the target mesh's bounds.
            var surfaceTopOffset = shapeYBounds.x;
            var surfaceBottomOffset = shapeYBounds.y - pushDistance;

            var dstBuffer = ListPool<Vector3>.Get(true);
            var normalsBuffer = ListPool<Vector3>.Get(true);
            var tangentsBuffer = ListPool<Vector4>.Get(true);

            // The strip's own normals and tangents are used; Generate calls RecalculateTangents
            // before calling this.
            targetMesh.GetVertices(dstBuffer);
            targetMesh.GetNormals(normalsBuffer);
            targetMesh.GetTangents(tangentsBuffer);

            var verticesCount = targetMesh.vertexCount;
            var hasNormals = normalsBuffer.Count > 0 && tangentsBuffer.Count > 0;

            var vertices = NoAllocHelpers.Extract<Vector3>(dstBuffer);
            var normals = NoAllocHelpers.Extract<Vector3>(normalsBuffer);
            var tangents = NoAllocHelpers.Extract<Vector4>(tangentsBuffer);

            // Same two-slot layout as in Project: down ray at index*2, up ray at index*2+1.
            var commands = new NativeArray<RaycastCommand>(verticesCount * 2, Allocator.TempJob);
            var hits = new NativeArray<RaycastHit>(verticesCount * 2, Allocator.TempJob);

            var queriesHitBackfaces = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;

            var prepareJob = new PrepareRaycastingJob()
            {
                vertices = UnsafeUtility.AddressOf(ref vertices[0]),
                offset = surfaceTopOffset,
                localToWorld = localToWorld,
                commands = commands
            }.Schedule(verticesCount, 16);

            var raycastJob = RaycastCommand.ScheduleBatch(commands, hits, 1, prepareJob);

            // Reads each vertex's height from the shape point it was swept from, instead of from a
            // second mesh.
            var applyJob = new ApplyRaycastHitsToExtrusionMeshJob()
            {
                shapeVerticesCount = shapeVertices.Length,
                shapeVertices = UnsafeUtility.AddressOf(ref shapeVertices[0]),
                vertices = UnsafeUtility.AddressOf(ref vertices[0]),
                normals = hasNormals ? UnsafeUtility.AddressOf(ref normals[0]) : null,
                tangents = hasNormals ? UnsafeUtility.AddressOf(ref tangents[0]) : null,
                groundOffset = surfaceBottomOffset,
                worldToLocal = localToWorld.inverse,
                hits = hits,
                hasNormals = (byte)(hasNormals ? 1 : 0)
            }.Schedule(verticesCount, 16, raycastJob);

            applyJob.Complete();

            // Restored only after Complete, as in Project.
            Physics.queriesHitBackfaces = queriesHitBackfaces;

            commands.Dispose();
            hits.Dispose();

            targetMesh.SetVertices(dstBuffer);
            targetMesh.SetNormals(normalsBuffer);

            ListPool<Vector3>.Release(dstBuffer);
            ListPool<Vector3>.Release(normalsBuffer);
            ListPool<Vector4>.Release(tangentsBuffer);
        }

        /// <summary>
        /// Recovers a tile mesh's cross-section from its face at the lowest z. For each submesh-0
        /// triangle whose first vertex lies within 0.001 of that z, the first edge (a-b, then b-c,
        /// then c-a) that runs almost along X adds both end indices. The points therefore come in
        /// pairs, and shared vertices can repeat. Returns false with a null shape when fewer than
        /// two indices are found, which includes an empty mesh.
        /// </summary>
        static public bool FindTileShape(Mesh mesh, out DecalTileObject.Shape shape)
        {
            var vertices = ListPool<Vector3>.Get(true);
            var normals = ListPool<Vector3>.Get(true);
            var uv0 = ListPool<Vector2>.Get(true);

            var triangles = ListPool<int>.Get(true);

            var verticesCount = mesh.vertexCount;

            mesh.GetVertices(vertices);
            mesh.GetNormals(normals);
            mesh.GetUVs(0, uv0);

            mesh.GetIndices(triangles, 0);

            var hasNormals = normals.Count > 0;
            var hasUVs = uv0.Count > 0;

            // Minimum z over all vertices, e.g. -0.5 for vertices spanning z -0.5 to 0.5; stays
            // float.MaxValue when the mesh has no vertices.
            var requiredZ = float.MaxValue;
            for (int i = 0; i < verticesCount; i++)
            {
                var z = vertices[i].z;
                if (z < requiredZ)
                    requiredZ = z;
            }

            var shapeIndices = ListPool<int>.Get(true);

            for (int i = 0, count = triangles.Count; i < count; i += 3)
            {
                var a = triangles[i];
                var b = triangles[i + 1];
                var c = triangles[i + 2];

                var v0 = vertices[a];
                var v1 = vertices[b];
                var v2 = vertices[c];

                // Only the triangle's first vertex is tested against the minimum z.
                if (math.abs(v0.z - requiredZ) < 0.001f)
                {
                    // An edge from (-1,0,-0.5) to (1,0,-0.5) has normalized direction (1,0,0) and
                    // is taken; an edge from (1,0,-0.5) to (1,0.2,-0.5) has x 0 and is not.
                    if (Mathf.Abs((v0 - v1).normalized.x) > 0.999f)
                    {
                        shapeIndices.Add(a);
                        shapeIndices.Add(b);
                    }
                    else if (Mathf.Abs((v1 - v2).normalized.x) > 0.999f)
                    {
                        shapeIndices.Add(b);
                        shapeIndices.Add(c);
                    }
                    else if (Mathf.Abs((v2 - v0).normalized.x) > 0.999f)
                    {
                        shapeIndices.Add(c);
                        shapeIndices.Add(a);
                    }
                }
            }

            var bResult = true;

            if (shapeIndices.Count < 2)
            {
                shape = null;
                bResult = false;
            }
            else
            {
                // yBounds holds (top, bottom) of the mesh bounds with no push distance;
                // ProjectExtrusion subtracts pushDistance from the bottom.
                var surfaceCenterY = mesh.bounds.center.y;
                var surfaceHalfHeight = mesh.bounds.extents.y;
                var surfaceTopOffset = surfaceCenterY + surfaceHalfHeight;
                var surfaceBottomOffset = surfaceCenterY - surfaceHalfHeight;

                var pointsCount = shapeIndices.Count;
                shape = new DecalTileObject.Shape
                {
                    points = new Vector3[pointsCount],
                    normals = hasNormals ? new Vector3[pointsCount] : null,
                    uCoords = hasUVs ? new float[pointsCount] : null,
                    yBounds = new Vector2(surfaceTopOffset, surfaceBottomOffset)
                };


                for (int i = 0; i < pointsCount; i++)
                {
                    shape.points[i] = vertices[shapeIndices[i]];
                    // Points are flattened to z = 0, so the sweep places them using only x and y.
                    shape.points[i].z = 0.0f;
                }

                if (hasNormals)
                {
                    for (int i = 0; i < pointsCount; i++)
                    {
                        shape.normals[i] = normals[shapeIndices[i]];
                        // Normal z is zeroed, but the vector is not renormalized.
                        shape.normals[i].z = 0.0f;
                    }
                }

                if (hasUVs)
                {
                    // Only the U coordinate is kept; GenerateTileMeshJob makes V from the distance
                    // along the path.
                    for (int i = 0; i < pointsCount; i++)
                        shape.uCoords[i] = uv0[shapeIndices[i]].x;
                }
            }

            // Every pooled list is released whether or not a shape was found.
            ListPool<Vector3>.Release(vertices);
            ListPool<Vector3>.Release(normals);
            ListPool<Vector2>.Release(uv0);

            ListPool<int>.Release(triangles);
            ListPool<int>.Release(shapeIndices);

            return bResult;
        }
    }
}

namespace PeldaTo.Decals.Projecting
{
    /// <summary>
    /// For each vertex, keeps the nearer real hit of its two rays, places the vertex off the hit
    /// surface and, if enabled, turns its normal. Each index reads and writes only its own element
    /// of the float3/float4 data behind the raw pointers.
    /// </summary>
    [BurstCompile]
    internal struct ApplyRaycastHitsJob : IJobParallelFor
    {
        [ReadOnly]
        public NativeArray<RaycastHit> hits;

        /// <summary>
        /// Read only for the y coordinate, which sets how far from the hit surface the vertex ends
        /// up.
        /// </summary>
        [NativeDisableUnsafePtrRestriction]
        public unsafe void* sourceVertices;

        [NativeDisableUnsafePtrRestriction]
        public unsafe void* vertices;

        [NativeDisableUnsafePtrRestriction]
        public unsafe void* normals;

        [NativeDisableUnsafePtrRestriction]
        public unsafe void* tangents;

        /// <summary>
        /// Local y treated as ground level; Project passes the source bounds' lowest y minus
        /// pushDistance.
        /// </summary>
        public float groundOffset;
        /// <summary>
        /// Maps the world hit point and normal back into the mesh's local space; the callers pass
        /// the inverse of the matrix used to build the rays.
        /// </summary>
        public float4x4 worldToLocal;
        public byte hasNormals;

        public unsafe void Execute(int index)
        {
            var bHit = false;
            var closestHit = new RaycastHit()
            {
                distance = float.MaxValue
            };

            var startHitsIdx = index * 2;
            for (int i = startHitsIdx, count = startHitsIdx + 2; i < count; i++)
            {
                var hit = hits[i];
                // A missed ray's result has a zero normal, so a squared length above 0.001 marks a
                // real hit; when both rays hit, the shorter distance wins.
                if (math.dot(hit.normal, hit.normal) > 0.001f && hit.distance < closestHit.distance)
                {
                    closestHit = hit;
                    bHit = true;
                }
            }

            if (bHit)
            {
                var src = UnsafeUtility.ReadArrayElement<float3>(sourceVertices, index);
                // Worked example: src y 0.2 and groundOffset -0.015 give 0.215, so the vertex is
                // placed 0.215 along the hit normal from the hit point.
                var neededGroundOffset = src.y - groundOffset;
                var worldPoint = closestHit.point + closestHit.normal * neededGroundOffset;

                // w = 1 makes the inverse transform's translation apply to the point.
                var localPoint = math.mul(worldToLocal, new float4(worldPoint, 1.0f)).xyz;
                UnsafeUtility.WriteArrayElement<float3>(vertices, index, localPoint);

                if (hasNormals > 0)
                {
                    var normal = UnsafeUtility.ReadArrayElement<float3>(normals, index);
                    var tangent = UnsafeUtility.ReadArrayElement<float4>(tangents, index);

                    // w = 0 drops translation for the direction; the result is renormalized
                    // because the transform may scale.
                    var hitLocalNormal = math.normalize(math.mul(worldToLocal, new float4(closestHit.normal, 0.0f)).xyz);

                    // The look rotation points forward along the hit normal, with the vertex
                    // bitangent (normal cross tangent, signed by tangent.w) as up.
                    var q = quaternion.LookRotation(hitLocalNormal, math.cross(normal, tangent.xyz) * tangent.w);

                    // The extra 90° turn about X maps +Y onto +Z before q is applied, so a vertex
                    // normal of +Y ends up along the hit normal. Other normals are turned by the
                    // same rotation.
                    normal = math.mul(math.mul(q, quaternion.Euler(math.radians(90.0f), 0.0f, 0.0f, math.RotationOrder.XYZ)), normal);
                    UnsafeUtility.WriteArrayElement<float3>(normals, index, normal);
                }
            }
        }
    }

    /// <summary>
    /// Works like ApplyRaycastHitsJob, except that the height above ground comes from the sweep's
    /// shape points instead of a source mesh.
    /// </summary>
    [BurstCompile]
    internal struct ApplyRaycastHitsToExtrusionMeshJob : IJobParallelFor
    {
        [ReadOnly]
        public NativeArray<RaycastHit> hits;

        [NativeDisableUnsafePtrRestriction]
        public unsafe void* shapeVertices;

        /// <summary>
        /// Number of points in the strip's ring; it divides the vertex index, so it must be
        /// non-zero.
        /// </summary>
        public int shapeVerticesCount;

        [NativeDisableUnsafePtrRestriction]
        public unsafe void* vertices;

        [NativeDisableUnsafePtrRestriction]
        public unsafe void* normals;

        [NativeDisableUnsafePtrRestriction]
        public unsafe void* tangents;

        public float groundOffset;
        public float4x4 worldToLocal;
        public byte hasNormals;

        public unsafe void Execute(int index)
        {
            var bHit = false;
            var closestHit = new RaycastHit()
            {
                distance = float.MaxValue
            };

            var startHitsIdx = index * 2;
            for (int i = startHitsIdx, count = startHitsIdx + 2; i < count; i++)
            {
                var hit = hits[i];
                if (math.dot(hit.normal, hit.normal) > 0.001f && hit.distance < closestHit.distance)
                {
                    closestHit = hit;
                    bHit = true;
                }
            }

            if (bHit)
            {
                // Strip vertices repeat the shape ring once per sample, so with 4 shape points
                // vertex 9 takes point 1.
                var shapeVertex = UnsafeUtility.ReadArrayElement<float3>(shapeVertices, index % shapeVerticesCount);
                var neededGroundOffset = shapeVertex.y - groundOffset;
                var worldPoint = closestHit.point + closestHit.normal * neededGroundOffset;

                var localPoint = math.mul(worldToLocal, new float4(worldPoint, 1.0f)).xyz;
                UnsafeUtility.WriteArrayElement<float3>(vertices, index, localPoint);

                if (hasNormals > 0)
                {
                    var normal = UnsafeUtility.ReadArrayElement<float3>(normals, index);
                    var tangent = UnsafeUtility.ReadArrayElement<float4>(tangents, index);

                    var hitLocalNormal = math.normalize(math.mul(worldToLocal, new float4(closestHit.normal, 0.0f)).xyz);

                    var q = quaternion.LookRotation(hitLocalNormal, math.cross(normal, tangent.xyz) * tangent.w);

                    normal = math.mul(math.mul(q, quaternion.Euler(math.radians(90.0f), 0.0f, 0.0f, math.RotationOrder.XYZ)), normal);
                    UnsafeUtility.WriteArrayElement<float3>(normals, index, normal);
                }
            }
        }
    }

    /// <summary>
    /// Sweeps the shape along the spline samples into raw arrays. Each sample gets one ring of
    /// shapeVertexCount positions, normals and UVs, and each pair of consecutive rings is joined by
    /// two triangles per ring edge. Each ring is shifted by bias along a mitred side vector and
    /// widened at bends. The output pointers need room for samples.Length * shapeVertexCount
    /// vertices and (samples.Length - 1) * shapeVertexCount * 6 indices.
    /// </summary>
    [BurstCompile]
    public struct GenerateTileMeshJob : IJob
    {
        public NativeArray<SplineSample> samples;
        /// <summary>
        /// Non-zero closes the path: the last ring is built at the first sample's position, and
        /// both seam rings get the same side vector.
        /// </summary>
        public byte loop;
        /// <summary>
        /// Sideways offset of every ring, stretched at bends by 1 / sin of the mitre angle.
        /// </summary>
        public float bias;
        /// <summary>
        /// Multiplies shape positions and divides the V coordinate.
        /// </summary>
        public float scale;
        public float height;

        public byte hasNormals;
        public byte hasUVs;
        public int shapeVertexCount;

        [NativeDisableUnsafePtrRestriction]
        public unsafe void* shapePositions;

        [NativeDisableUnsafePtrRestriction]
        public unsafe void* shapeNormals;

        [NativeDisableUnsafePtrRestriction]
        public unsafe void* shapeUCoords;

        [NativeDisableUnsafePtrRestriction]
        public unsafe void* positions;

        [NativeDisableUnsafePtrRestriction]
        public unsafe void* triangles;

        [NativeDisableUnsafePtrRestriction]
        public unsafe void* normals;

        [NativeDisableUnsafePtrRestriction]
        public unsafe void* uvs;


        public unsafe void Execute()
        {
            // Running path length of the shifted sample positions, used for V.
            var distance = 0.0f;
            var prevPosition = float3.zero;

            // Side vector of the previous segment; it is zero at the first sample of an open path,
            // so that ring uses its own segment's side vector alone.
            var prevFlatSideVector = float3.zero;

            // -90° about Y, applied after the look rotation to bring the shape's axes onto the
            // path.
            var qAlignToFront = quaternion.AxisAngle(new float3(0, 1, 0), math.radians(-90));
            var upVector = new float3(0, 1, 0);

            var tangent = float3.zero;

            for (int sampleIdx = 0; sampleIdx < samples.Length; sampleIdx++)
            {
                var sample = samples[sampleIdx];

                var tan = float3.zero;
                if (loop > 0)
                {
                    // Both seam rings mitre the segment from samples[Length-2] to samples[0] with
                    // the segment from samples[0] to samples[1], in swapped roles. Their side
                    // vectors therefore sum to the same bisector, and the two rings coincide.
                    if (sampleIdx == 0)
                    {
                        tan = samples[sampleIdx + 1].position - sample.position;
                        // The previous flat side vector is seeded from the segment before the seam.
                        prevFlatSideVector = math.cross(math.normalize(sample.position - samples[samples.Length - 2].position), upVector);
                    }
                    else if (sampleIdx == samples.Length - 1)
                    {
                        // The last ring is built at samples[0], closing the loop whatever the
                        // final sample holds.
                        sample = samples[0];
                        tan = sample.position - samples[samples.Length - 2].position;
                        prevFlatSideVector = math.cross(math.normalize(samples[1].position - sample.position), upVector);
                    }
                    else if (sampleIdx == samples.Length - 2)
                    {
                        // After the second-to-last sample, the next point is samples[0], where the
                        // last ring is placed.
                        tan = samples[0].position - sample.position;
                    }
                    else
                    {
                        tan = samples[sampleIdx + 1].position - sample.position;
                    }
                }
                else
                {
                    // Open path: forward differences everywhere except the last sample, which
                    // looks back.
                    if (sampleIdx == samples.Length - 1)
                    {
                        tan = sample.position - samples[sampleIdx - 1].position;
                    }
                    else
                    {
                        tan = samples[sampleIdx + 1].position - sample.position;
                    }
                }


                // Consecutive samples must differ in position, since the difference is divided by
                // its length.
                var tanLength = math.length(tan);
                tangent = tan / tanLength;
                

                // Horizontal perpendicular to the path: for tangent +Z and up +Y it is -X.
                var flatSideVector = math.cross(tangent, upVector);

                // Mitre direction: the bisector of the previous and current side vectors; on a
                // straight run it equals flatSideVector.
                var sideVector = math.normalize(prevFlatSideVector + flatSideVector);
                var cosAngle = Vector3.Dot(tangent, sideVector);

                // sinAngle is the sine between the tangent and the mitre direction. Dividing by it
                // stretches the side vector so the offset keeps its perpendicular distance from
                // both segments. A 90° bend puts the mitre 45° off each side, giving sin 0.707 and
                // length 1.414; a straight run gives sin 1 and no change.
                var sinAngle = Mathf.Sqrt(1 - cosAngle * cosAngle);
                sideVector = sideVector / sinAngle;

                // Shifts the ring centre by bias against the side vector.
                sample.position -= sideVector * bias;

                // Measured between shifted positions, so V follows the offset path; the current
                // side vector is then kept for the next sample's mitre.
                distance += math.distance(prevPosition, sample.position);
                prevPosition = sample.position;
                prevFlatSideVector = flatSideVector;

                for (int shapeVertexIdx = 0; shapeVertexIdx < shapeVertexCount; shapeVertexIdx++)
                {

                    var vertexIdx = sampleIdx * shapeVertexCount + shapeVertexIdx;

                    var pos = UnsafeUtility.ReadArrayElement<float3>(shapePositions, shapeVertexIdx);

                    pos *= scale;

                    // The look rotation sends shape +Z along the side vector with Y kept up; the
                    // -90° about Y then brings shape +X onto the side vector. For tangent +Z the
                    // side is -X, and shape +X ends at -X, across the path.
                    var sampleRot = quaternion.LookRotation(math.normalize(sideVector), upVector);

                    sampleRot = math.mul(qAlignToFront, sampleRot);

                    // Widens the cross-section by the same 1 / sin as the side vector; this is
                    // applied before rotation, while x still runs across the path.
                    pos.x /= sinAngle;

                    pos = math.mul(sampleRot, pos) + sample.position;

                    UnsafeUtility.WriteArrayElement<float3>(positions, vertexIdx, pos);

                    if (hasNormals > 0)
                    {
                        var normal = UnsafeUtility.ReadArrayElement<float3>(shapeNormals, shapeVertexIdx);
                        // Normals get the rotation only, without the widening.
                        normal = math.mul(sampleRot, normal);
                        UnsafeUtility.WriteArrayElement<float3>(normals, vertexIdx, normal);
                    }

                    if (hasUVs > 0)
                    {
                        var uCoord = UnsafeUtility.ReadArrayElement<float>(shapeUCoords, shapeVertexIdx);
                        // V is path length divided by scale: with scale 2, a 4-unit run gives V 2.
                        UnsafeUtility.WriteArrayElement<float2>(uvs, vertexIdx, new float2(uCoord, distance / scale));
                    }
                }
            }

            var quadIdx = 0;

            // Rings are joined only between consecutive samples, giving samples.Length - 1 bands
            // of quads; a loop closes through the coinciding seam rings, not through index
            // wrapping.
            for (int sampleIdx = 0; sampleIdx < samples.Length - 1; sampleIdx++)
            {
                for (int shapeVertexIdx = 0; shapeVertexIdx < shapeVertexCount; shapeVertexIdx++)
                {
                    // Treats the ring as closed, so the last shape vertex pairs with the first.
                    // With 4 shape points on ring 0 and vertex 3: br 3, cr 0, ar 7 and dr 4 give
                    // triangles (0, 3, 7) and (7, 4, 0).
                    var rightBorderOffset = (shapeVertexIdx == shapeVertexCount - 1) ? -(shapeVertexCount - 1) : 1;

                    // quadIdx equals the vertex index in the current ring, since every sample
                    // except the last adds exactly shapeVertexCount quads.
                    var ar = quadIdx + shapeVertexCount;
                    var br = quadIdx;
                    var cr = quadIdx + rightBorderOffset;
                    var dr = quadIdx + rightBorderOffset + shapeVertexCount;

                    // Six indices per quad, so quad q fills triangles q*6 to q*6+5.
                    var triBaseIdx = quadIdx * 6;
                    
                    UnsafeUtility.WriteArrayElement<int>(triangles, triBaseIdx, cr);
                    UnsafeUtility.WriteArrayElement<int>(triangles, triBaseIdx + 1, br);
                    UnsafeUtility.WriteArrayElement<int>(triangles, triBaseIdx + 2, ar);

                    UnsafeUtility.WriteArrayElement<int>(triangles, triBaseIdx + 3, ar);
                    UnsafeUtility.WriteArrayElement<int>(triangles, triBaseIdx + 4, dr);
                    UnsafeUtility.WriteArrayElement<int>(triangles, triBaseIdx + 5, cr);

                    quadIdx++;
                }
            }
        }
    }

    /// <summary>
    /// Builds two raycasts of unlimited length per vertex from a raised local point. One runs along
    /// the object's negative local Y axis in world space, the other along the positive.
    /// </summary>
    [BurstCompile]
    internal struct PrepareRaycastingJob : IJobParallelFor
    {
        [NativeDisableUnsafePtrRestriction]
        public unsafe void* vertices;

        public float offset;
        public float4x4 localToWorld;

        /// <summary>
        /// Each index writes slots index*2 and index*2+1, outside the one-element-per-index rule
        /// that IJobParallelFor checks by default, so that check is turned off.
        /// </summary>
        [NativeDisableParallelForRestriction]
        [WriteOnly]
        public NativeArray<RaycastCommand> commands;

        public unsafe void Execute(int index)
        {
            var localPoint = UnsafeUtility.ReadArrayElement<float3>(vertices, index);
            // Raising by offset, the mesh or shape top, starts the rays above the geometry.
            localPoint.y += offset;

            var worldPoint = math.mul(localToWorld, new float4(localPoint, 1.0f)).xyz;
            // Column 1 of localToWorld is the local Y axis in world space, scale included; its
            // negation points down.
            var worldDirection = -localToWorld.c1.xyz;

            // DefaultRaycastLayers has all bits set but bit 2, so every layer except layer 2 is tested.
            commands[index * 2] = new RaycastCommand(worldPoint, worldDirection, float.MaxValue, Physics.DefaultRaycastLayers);
            // The opposite ray reaches surfaces above the raised start point.
            commands[index * 2 + 1] = new RaycastCommand(worldPoint, -worldDirection, float.MaxValue, Physics.DefaultRaycastLayers);
        }
    }

    /// <summary>
    /// Variant with one ray per vertex, cast against the vertex normal in world space. Commands
    /// need only one slot per vertex, written at index, so no parallel-for restriction is lifted.
    /// </summary>
    [BurstCompile]
    internal struct PrepareRaycastingWithNormalsJob : IJobParallelFor
    {
        [NativeDisableUnsafePtrRestriction]
        public unsafe void* vertices;

        [NativeDisableUnsafePtrRestriction]
        public unsafe void* normals;

        public float offset;
        public float4x4 localToWorld;

        [WriteOnly]
        public NativeArray<RaycastCommand> commands;

        public unsafe void Execute(int index)
        {
            var localPoint = UnsafeUtility.ReadArrayElement<float3>(vertices, index);
            var localNormal = UnsafeUtility.ReadArrayElement<float3>(normals, index);

            localPoint.y += offset;

            var worldPoint = math.mul(localToWorld, new float4(localPoint, 1.0f)).xyz;
            // w = 0 applies only rotation and scale to the normal, which is then renormalized.
            var worldDirection = math.normalize(math.mul(localToWorld, new float4(localNormal, 0.0f)).xyz);

            commands[index] = new RaycastCommand(worldPoint, -worldDirection, float.MaxValue, Physics.DefaultRaycastLayers);
        }
    }
}
