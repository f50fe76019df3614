// Stand-in for UnityEngine (not Unity's code): only what the project calls.
// Application (paths, platform and language from the host settings, Quit), Screen and SystemInfo as plain values.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, WSAPlayerX86 = 18, PS4 = 25, XboxOne = 27, tvOS = 31, Switch = 32
    }
    public enum SystemLanguage
    {
        Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian,
        Faroese, Finnish, French, German, Greek, Hebrew, Hugarian, Icelandic, Indonesian, Italian, Japanese, Korean,
        Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish,
        Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Hindi, Unknown,
        Hungarian = Hugarian
    }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event UnityEngine.Events.UnityAction onBeforeRender;
        public static event Action quitting;
        public static event Action unloading;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;
        public static event Action<string> deepLinkActivated;
        public static event Action lowMemory;

        static HostSettings S => EngineHost.Settings;
        public static RuntimePlatform platform => Enum.TryParse(S.Platform, true, out RuntimePlatform p) ? p : RuntimePlatform.WindowsPlayer;
        public static bool isEditor => platform == RuntimePlatform.WindowsEditor || platform == RuntimePlatform.OSXEditor || platform == RuntimePlatform.LinuxEditor;
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
        public static bool isConsolePlatform => false;
        public static bool isPlaying => true;
        public static bool isFocused { get; internal set; } = true;
        public static bool isBatchMode => false;
        public static bool genuine => true;
        public static bool genuineCheckAvailable => true;
        public static string persistentDataPath { get { Directory.CreateDirectory(S.DataPath); return S.DataPath; } }
        public static string dataPath => Path.Combine(S.AppFolder, isEditor ? "Assets" : "Data");
        public static string streamingAssetsPath => Path.Combine(S.AppFolder, "StreamingAssets");
        public static string temporaryCachePath { get { var p = Path.Combine(S.DataPath, "Cache"); Directory.CreateDirectory(p); return p; } }
        public static string absoluteURL => platform == RuntimePlatform.WebGLPlayer ? "http://localhost/" : "";
        public static string version => "1.0";
        public static string productName => "Game";
        public static string companyName => "DefaultCompany";
        public static string identifier => "com.DefaultCompany.Game";
        public static string unityVersion => "6000.0.0f1";
        public static string buildGUID => "";
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;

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
            if (wantsToQuit != null)
                foreach (Func<bool> f in wantsToQuit.GetInvocationList()) if (!f()) return;
            EngineHost.RequestQuit(exitCode);
        }
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL " + url);
        public static bool CanStreamedLevelBeLoaded(string levelName) => true;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            try { logMessageReceived?.Invoke(condition, stackTrace, type); logMessageReceivedThreaded?.Invoke(condition, stackTrace, type); }
            catch (Exception e) { Console.Out.WriteLine("Exception: " + e); }
        }
        internal static void RaiseBeforeRender() => onBeforeRender?.Invoke();
        internal static void RaiseQuitting() => quitting?.Invoke();
        internal static void RaiseFocus(bool focus) { isFocused = focus; focusChanged?.Invoke(focus); }
        internal static void RaiseDeepLink(string url) => deepLinkActivated?.Invoke(url);

        internal static void Reset()
        {
            logMessageReceived = null; logMessageReceivedThreaded = null; onBeforeRender = null; quitting = null; unloading = null;
            wantsToQuit = null; focusChanged = null; deepLinkActivated = null; lowMemory = null;
            isFocused = true; targetFrameRate = -1; runInBackground = true;
        }
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5, Landscape = 3 }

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
        public static float dpi => 96f;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static bool fullScreen { get => fullScreenMode != FullScreenMode.Windowed; set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080, refreshRate = 60 };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static int sleepTimeout { get; set; } = -2;

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { Screen.width = width; Screen.height = height; fullScreenMode = fullscreenMode; }
        public static void SetResolution(int width, int height, bool fullscreen) => SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);

        internal static void Reset() { width = 1920; height = 1080; fullScreenMode = FullScreenMode.FullScreenWindow; orientation = ScreenOrientation.LandscapeLeft; sleepTimeout = -2; }
    }

    public static partial class SystemInfo
    {
        public const string unsupportedIdentifier = "n/a";
        public static string deviceUniqueIdentifier => "standin-device";
        public static string deviceModel => "Stand-in PC";
        public static string deviceName => Environment.MachineName;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static float batteryLevel => -1f;
        public static int systemMemorySize => 16384;
        public static int processorCount => Environment.ProcessorCount;
        public static string graphicsDeviceName => "Stand-in GPU";
    }
}
