using Unity.Collections;
using Unity.Mathematics;

namespace PeldaTo.Splines
{
    public struct SplineSample
    {
        public float3 position;
    }

    public interface ISplineGeneratedGeometry
    {
        /// <summary>
        /// Called by the spline with its samples in the object's local space.
        /// </summary>
        void Generate(NativeArray<SplineSample> samples, bool loop);
    }
}
