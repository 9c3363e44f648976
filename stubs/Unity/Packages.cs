// Stand-in for the packages the Unity project imports besides the engine: Unity.Mathematics and
// the StylizedWater3 water asset (its namespaces and the height queries the boat makes: the water is
// flat at height 0 everywhere, and an issued request completes at the start of every frame).
namespace Unity.Mathematics
{
    public static class math { }
}

namespace SC.StylizedWater3
{
    internal static class Namespace { }
}

namespace StylizedWater3
{
    public static class HeightQuerySystem
    {
        /// <summary>Height given where no water lies under a sample.</summary>
        public const float VoidValue = -1000f;
        public static bool EqualsVoid(float height) => UnityEngine.Mathf.Approximately(height, VoidValue);

        /// <summary>Surface normal of four samples spread left/right and back/forward; roll scales the sideways tilt.</summary>
        public static UnityEngine.Vector3 DeriveNormal(float left, float right, float back, float forward, float roll) =>
            new UnityEngine.Vector3((left - right) * roll, 1f, back - forward).normalized;

        public class Interface
        {
            public enum Method { Simple, Compute }
            public Method method = Method.Simple;
            bool found;
            public void GetWaterObject(UnityEngine.Vector3 position) => found = true;
            public bool HasMissingReferences() => !found;
        }

        public class Sampler : System.IDisposable
        {
            public UnityEngine.Vector3[] positions = new UnityEngine.Vector3[0];
            public float[] heightValues = new float[0];
            public void SetSampleCount(int count, bool keep)
            {
                System.Array.Resize(ref positions, count);
                System.Array.Resize(ref heightValues, count);
            }
            public void SetSamplePosition(int index, UnityEngine.Vector3 position) => positions[index] = position;
            internal void Sample() { for (int i = 0; i < heightValues.Length; i++) heightValues[i] = 0f; }
            public void Dispose() => SetSampleCount(0, false);
        }

        public class AsyncRequest : System.IDisposable
        {
            readonly Sampler sampler;
            public readonly string label;
            public bool invalidateMisses;
            public event System.Action onCompleted;
            public AsyncRequest(int hashCode, Sampler sampler, string label) { this.sampler = sampler; this.label = label; }
            public void Issue() => UnityEngine.Player.BeforeFrame += Complete;
            void Complete() { sampler.Sample(); onCompleted?.Invoke(); }
            public void Dispose() => UnityEngine.Player.BeforeFrame -= Complete;
        }
    }

    public static class Gerstner
    {
        public static void ComputeHeight(HeightQuerySystem.Sampler sampler, HeightQuerySystem.Interface water) => sampler.Sample();
    }
}
