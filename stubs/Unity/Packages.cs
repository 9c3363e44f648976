// Stand-in for the packages the Unity project imports besides the engine: Unity.Mathematics and
// the StylizedWater3 water asset (its namespaces; the height queries the boat uses are added with
// the boat prototype).
namespace Unity.Mathematics
{
    public static class math
    {
        public static float clamp(float x, float a, float b) => x < a ? a : x > b ? b : x;
        public static float lerp(float a, float b, float t) => a + (b - a) * t;
        public static float saturate(float x) => clamp(x, 0, 1);
    }
}

namespace SC.StylizedWater3
{
    internal static class Namespace { }
}
