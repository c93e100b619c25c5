using System;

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
        [Serializable]
        public class Shape
        {
            /// <summary>
            /// Cross-section points in mesh space with z flattened to 0; PrepareRaycastingJob and
            /// the apply jobs read them as float3, one per shape vertex.
            /// </summary>
            public Vector3[] points;
            public Vector3[] normals;
            /// <summary>
            /// U coordinate per point taken from uv0.x; null when the source mesh has no UVs.
            /// </summary>
            public float[] uCoords;
            /// <summary>
            /// x is the top of the source mesh bounds in y and y is the bottom; ProjectExtrusion
            /// casts from x and rests on y.
            /// </summary>
            public Vector2 yBounds;
        }

        public Mesh[] meshes;
        public Shape[] shapes;
    }
}
