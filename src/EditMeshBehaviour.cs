using UnityEngine;

namespace PeldaTo.Decals
{
    public interface IMergeableGeometry
    {
    }

    /// <summary>
    /// Keeps the GameObject's MeshFilter on its own copy of sourceMesh, draped onto the ground
    /// again whenever the transform changes.
    /// </summary>
    public abstract class EditMeshBehaviour : MonoBehaviour
    {
        public Mesh sourceMesh;
        public float pushDistance = 0.015f;

        protected Mesh mesh;

        void Update()
        {
            if (!transform.hasChanged || sourceMesh == null)
                return;

            var meshFilter = GetComponent<MeshFilter>();
            if (mesh == null || meshFilter.sharedMesh != mesh)
                meshFilter.sharedMesh = mesh = Instantiate(sourceMesh);

            Utils.Project(sourceMesh, transform.localToWorldMatrix, mesh, true, pushDistance);
            transform.hasChanged = false;
        }
    }
}
