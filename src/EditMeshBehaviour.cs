using UnityEngine;

namespace PeldaTo.Decals
{
    public interface IMergeableGeometry
    {
    }

    public abstract class EditMeshBehaviour : MonoBehaviour
    {
    }
}
