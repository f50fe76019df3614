// Stand-in for UnityEngine.Device (not Unity's code): only what the project calls.
// The simulated device is the host itself, so each member reads the plain UnityEngine one.
namespace UnityEngine.Device
{
    public static partial class Screen
    {
        public static int width => UnityEngine.Screen.width;
        public static int height => UnityEngine.Screen.height;
        public static Rect safeArea => UnityEngine.Screen.safeArea;
    }

    public static partial class Application
    {
        public static bool isMobilePlatform => UnityEngine.Application.isMobilePlatform;
    }
}
