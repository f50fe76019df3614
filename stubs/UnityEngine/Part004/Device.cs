// Stand-in for UnityEngine.Device (not Unity's code): only what the project calls.
// The simulated device is the host itself, so each member reads the plain UnityEngine one.
namespace UnityEngine.Device
{
    public static partial class Screen
    {
        public static int width => UnityEngine.Screen.width;
        public static int height => UnityEngine.Screen.height;
        public static Rect safeArea => UnityEngine.Screen.safeArea;
        public static Resolution currentResolution => UnityEngine.Screen.currentResolution;
        public static Resolution[] resolutions => UnityEngine.Screen.resolutions;
        public static FullScreenMode fullScreenMode { get => UnityEngine.Screen.fullScreenMode; set => UnityEngine.Screen.fullScreenMode = value; }
        public static void SetResolution(int width, int height, FullScreenMode mode) => UnityEngine.Screen.SetResolution(width, height, mode);
    }

    public static partial class Application
    {
        public static bool isMobilePlatform => UnityEngine.Application.isMobilePlatform;
        public static RuntimePlatform platform => UnityEngine.Application.platform;
    }
}
