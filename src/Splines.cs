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
    }
}
