// Stand-in for UnityEngine (not Unity's code): only what the project calls.
// Application (paths, platform and language from the host settings, Quit), Screen and SystemInfo as plain values.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, WebGLPlayer = 17
    }
    public enum SystemLanguage
    {
        Chinese = 6, English = 10, Japanese = 22, ChineseSimplified = 40, ChineseTraditional = 41
    }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event UnityEngine.Events.UnityAction onBeforeRender;
        public static event Action quitting;
        public static event Action<string> deepLinkActivated;

        static HostSettings S => EngineHost.Settings;
        public static RuntimePlatform platform => Enum.TryParse(S.Platform, true, out RuntimePlatform p) ? p : RuntimePlatform.WindowsPlayer;
        public static bool isEditor => platform == RuntimePlatform.WindowsEditor;
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
        /// <summary>
        /// Always true here; in Unity it is false in the editor outside Play mode.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isFocused { get; internal set; } = true;
        public static string persistentDataPath { get { Directory.CreateDirectory(S.DataPath); return S.DataPath; } }
        public static string dataPath => Path.Combine(S.AppFolder, isEditor ? "Assets" : "Data");
        public static string streamingAssetsPath => Path.Combine(S.AppFolder, "StreamingAssets");
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;

        /// <summary>From LANG: zh_CN → ChineseSimplified, zh_TW/zh_HK → ChineseTraditional, ja → Japanese, else English.</summary>
        public static SystemLanguage systemLanguage
        {
            get
            {
                var lang = (Environment.GetEnvironmentVariable("LANG") ?? "").Replace('-', '_').ToLowerInvariant();
                if (lang.StartsWith("zh_tw") || lang.StartsWith("zh_hk") || lang.StartsWith("zh_mo")) return SystemLanguage.ChineseTraditional;
                if (lang.StartsWith("zh")) return SystemLanguage.ChineseSimplified;
                if (lang.StartsWith("ja")) return SystemLanguage.Japanese;
                return SystemLanguage.English;
            }
        }

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            EngineHost.RequestQuit(exitCode);
        }
        /// <summary>
        /// Only logs the URL; Unity opens it in the system browser or the app that handles it.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL " + url);

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            try { logMessageReceived?.Invoke(condition, stackTrace, type); }
            catch (Exception e) { Console.Out.WriteLine("Exception: " + e); }
        }
        internal static void RaiseBeforeRender() => onBeforeRender?.Invoke();
        internal static void RaiseQuitting() => quitting?.Invoke();
        internal static void RaiseFocus(bool focus) => isFocused = focus;
        internal static void RaiseDeepLink(string url) => deepLinkActivated?.Invoke(url);

        internal static void Reset()
        {
            logMessageReceived = null; onBeforeRender = null; quitting = null; deepLinkActivated = null;
            isFocused = true; targetFrameRate = -1; runInBackground = true;
        }
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, Windowed = 3 }

    public partial struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }

    public static partial class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        /// <summary>
        /// Always 1920 x 1080 at 60 Hz, even after SetResolution; Unity reports the display's
        /// current mode.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080, refreshRate = 60 };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static Rect safeArea => new Rect(0, 0, width, height);

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { Screen.width = width; Screen.height = height; fullScreenMode = fullscreenMode; }

        internal static void Reset() { width = 1920; height = 1080; fullScreenMode = FullScreenMode.FullScreenWindow; }
    }

    public static partial class SystemInfo
    {
        public static string graphicsDeviceName => "Stand-in GPU";
    }
}
