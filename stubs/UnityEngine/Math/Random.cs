// Stand-in for UnityEngine (not Unity's code): only what the project calls.
namespace UnityEngine
{
    /// <summary>Engine-wide random numbers over one System.Random.</summary>
    public static partial class Random
    {
        static System.Random rng = new System.Random();

        /// <summary>0..1 inclusive.</summary>
        public static float value => (float)(rng.Next(0, 16777217) / 16777216.0);

        /// <summary>min..max, both inclusive.</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>min..max-1; min when the range is empty.</summary>
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive > minInclusive ? rng.Next(minInclusive, maxExclusive) : minInclusive;
    }
}
