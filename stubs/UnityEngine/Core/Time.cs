// Stand-in for UnityEngine (not Unity's code): only what the project calls.
// Game time only: every frame advances by 1/60 s (or 1/captureFramerate), so runs are deterministic.
namespace UnityEngine
{
    public static partial class Time
    {
        internal static double scaled, unscaled;
        internal static float delta, unscaledDelta;
        internal static int frames;

        public static float time => (float)scaled;
        public static double timeAsDouble => scaled;
        public static float deltaTime => delta;
        public static float unscaledTime => (float)unscaled;
        public static double unscaledTimeAsDouble => unscaled;
        public static float unscaledDeltaTime => unscaledDelta;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => frames;
        public static float realtimeSinceStartup => (float)unscaled;
        public static double realtimeSinceStartupAsDouble => unscaled;
        public static int captureFramerate { get; set; }

        internal static void Reset()
        {
            scaled = unscaled = 0; delta = unscaledDelta = 0; frames = 0;
            timeScale = 1f; captureFramerate = 0;
        }

        /// <summary>Starts a frame: 1/60 s of unscaled time (1/captureFramerate when that is set).</summary>
        internal static void Advance()
        {
            double dt = captureFramerate > 0 ? 1.0 / captureFramerate : 1.0 / 60;
            frames++;
            unscaledDelta = (float)dt;
            unscaled += dt;
            delta = (float)(dt * timeScale);
            scaled += dt * timeScale;
        }
    }
}
