/*
 * Declares an edit-mode component that derives from EditMeshBehaviour and implements
 * IMergeableGeometry.
 */
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

using PeldaTo.Decals.Projecting;

namespace PeldaTo.Decals
{
    [ExecuteInEditMode]
    public class DecalObject : EditMeshBehaviour, IMergeableGeometry
    {
    }
}
