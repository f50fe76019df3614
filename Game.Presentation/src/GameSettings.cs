/*
 * Loads display, quality, frame-rate, audio and post-effect preferences from Persistence on Awake,
 * builds a global URP Volume with its own depth of field, motion blur, chromatic aberration and
 * film grain overrides, and pushes the settings to Unity. ApplyDisplay handles screen mode,
 * resolution, quality level and the foreground frame cap, then saves; ApplyLive switches the
 * effect overrides on or off and raises the change callbacks. Update watches window focus to swap
 * between foreground and background frame caps and to pause audio. Each frame it also steers the
 * depth-of-field focus toward the first registered character's head unless ExternalFocus is set.
 * Modes.Low forces all four effects off.
 */
using System;
using Game.Core;
using Game.Contracts;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Game.Presentation
{
    public sealed class GameSettings : MonoBehaviour
    {
        /// <summary>
        /// Indices 0, 1 and 2 become exclusive full screen, full-screen window and windowed in
        /// ApplyDisplay; displayMode stores the index.
        /// </summary>
        public static readonly string[] DisplayModes = { "全屏", "无边框窗口", "窗口" };
        /// <summary>
        /// Indexed by fps through ForegroundRate, which clamps the index, so the default fps of 1
        /// means 60.
        /// </summary>
        public static readonly int[] FpsOptions = { 30, 60, 120 };
        public static readonly string[] BackgroundFpsLabels = { "5 FPS", "15 FPS", "30 FPS", "不限" };
        /// <summary>
        /// Parallel to BackgroundFpsLabels; the last entry, -1, is the unlimited choice, which as a
        /// targetFrameRate means the platform default.
        /// </summary>
        static readonly int[] BackgroundFps = { 5, 15, 30, -1 };

        /// <summary>
        /// Awake replaces these field defaults with stored values, and Save writes every one back
        /// under the same keys.
        /// </summary>
        public int displayMode = 1;
        public int width;
        public int height;
        public int quality;
        public int fps = 1;
        public int theme;
        public int bgFps = 1;
        public float uiScale = 1f;
        public float master = 1f;
        public bool dof = true;
        public bool motionBlur;
        public bool powerSave = true;
        public bool playInBackground = true;
        public bool lensGlow = true;
        public bool filmGrain = true;

        /// <summary>
        /// Raised on every ApplyLive call, not only when the value changed, so listeners receive
        /// repeated values.
        /// </summary>
        public Action<float> UiScaleChanged;
        public Action<int> ThemeChanged;

        /// <summary>
        /// Effect components belong to the profile created in Awake; ApplyLive and Update toggle
        /// their active flags directly.
        /// </summary>
        Volume volume;
        DepthOfField dofFx;
        MotionBlur mbFx;
        ChromaticAberration caFx;
        FilmGrain grainFx;
        /// <summary>
        /// Remembers the last focus state so Update only reacts when focus changes instead of
        /// rewriting the frame cap every frame.
        /// </summary>
        bool wasFocused = true;

        public DepthOfField Dof => dofFx;
        /// <summary>
        /// When true, Update leaves focus distance and the DOF active flag to outside code working
        /// through Dof.
        /// </summary>
        public bool ExternalFocus { get; set; }

        void Awake()
        {
            // Modes is loaded first because ApplyLive and ForegroundRate read Modes.Low.
            Modes.Load();
            displayMode = Persistence.GetInt("set.display", 1);
            // Width and height fall back to the current monitor resolution when nothing was saved.
            width = Persistence.GetInt("set.w", Screen.currentResolution.width);
            height = Persistence.GetInt("set.h", Screen.currentResolution.height);
            quality = Persistence.GetInt("set.quality", DefaultQuality);
            fps = Persistence.GetInt("set.fps", 1);
            theme = Persistence.GetInt("set.theme", 0);
            bgFps = Persistence.GetInt("set.bgfps", 1);
            uiScale = Persistence.GetFloat("set.uiscale", 1f);
            master = Persistence.GetFloat("audio.master", 1f);
            dof = Persistence.GetInt("set.dof", 1) == 1;
            lensGlow = Persistence.GetInt("set.lensglow", 1) == 1;
            filmGrain = Persistence.GetInt("set.grain", 1) == 1;
            motionBlur = Persistence.GetInt("set.mblur", 0) == 1;
            powerSave = Persistence.GetInt("set.powersave", 1) == 1;
            playInBackground = Persistence.GetInt("set.bgaudio", 1) == 1;

            // The volume is a child of this object; priority 20 lets its overrides take precedence
            // over lower-priority global volumes.
            var go = new GameObject("Settings Volume");
            go.transform.SetParent(transform, false);
            volume = go.AddComponent<Volume>();
            volume.isGlobal = true;
            volume.priority = 20f;
            // Every effect is added with its overrides enabled; ApplyLive and Update decide
            // whether each one is active.
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            dofFx = profile.Add<DepthOfField>(true);
            dofFx.mode.Override(DepthOfFieldMode.Bokeh);
            dofFx.focalLength.Override(35f);
            dofFx.aperture.Override(8f);
            dofFx.bladeCount.Override(6);
            mbFx = profile.Add<MotionBlur>(true);
            mbFx.intensity.Override(0.25f);
            mbFx.quality.Override(MotionBlurQuality.Medium);
            caFx = profile.Add<ChromaticAberration>(true);
            caFx.intensity.Override(0.04f);
            grainFx = profile.Add<FilmGrain>(true);
            grainFx.type.Override(FilmGrainLookup.Thin1);
            grainFx.intensity.Override(0.18f);
            grainFx.response.Override(0.85f);
            volume.sharedProfile = profile;

            // Kept on so Update keeps running while unfocused and can apply the background cap;
            // audio pausing is handled through AudioListener.pause instead.
            Application.runInBackground = true;
            AudioListener.volume = master;
            // ApplyDisplay ends with Save, so the loaded values are written straight back.
            ApplyDisplay();
            ApplyLive();
        }

        // 前台目标帧率；WebGL 上 60 及以上交给浏览器自己的节奏（-1）
        public static int ForegroundRate(int fpsIndex)
        {
            // Example: an index of 5 clamps to 2 and gives 120; with Modes.Low the choice is
            // ignored and 30 is used. On WebGL both 60 and 120 turn into -1.
            int rate = Modes.Low ? 30 : FpsOptions[Mathf.Clamp(fpsIndex, 0, FpsOptions.Length - 1)];
            return Application.platform == RuntimePlatform.WebGLPlayer && rate >= 60 ? -1 : rate;
        }

        static bool WebOnPhone => Application.platform == RuntimePlatform.WebGLPlayer && Application.isMobilePlatform;
        /// <summary>
        /// Phone browsers default to quality level 0; elsewhere the project's current level is the
        /// default.
        /// </summary>
        static int DefaultQuality => WebOnPhone ? 0 : QualitySettings.GetQualityLevel();

        public void ApplyDisplay()
        {
            // Any displayMode other than 0 or 1 falls through to windowed.
            var mode = displayMode == 0 ? FullScreenMode.ExclusiveFullScreen
                : displayMode == 1 ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
            // 网页端 Screen.SetResolution 是同步调用 = 立刻进全屏 = 浏览器报 transient user gesture，进不去
            if (!Application.isEditor && !Application.isMobilePlatform
                && Application.platform != RuntimePlatform.WebGLPlayer
                && width > 0 && height > 0)
            {
                Screen.SetResolution(width, height, mode);
            }
            // Stored indices outside the quality list are ignored, and the level is only set when
            // it actually differs.
            if (quality >= 0 && quality < QualitySettings.names.Length && quality != QualitySettings.GetQualityLevel())
            {
                QualitySettings.SetQualityLevel(quality, true);
            }
            // vSync is switched off so that targetFrameRate governs the frame rate.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = ForegroundRate(fps);
            Save();
        }

        public void ApplyLive()
        {
            bool low = Modes.Low;
            // 低画质模式下后期效果一律关闭
            dofFx.active = dof && !low;
            mbFx.active = motionBlur && !low;
            caFx.active = lensGlow && !low;
            grainFx.active = filmGrain && !low;
            LensGlowChanged?.Invoke(lensGlow);
            UiScaleChanged?.Invoke(uiScale);
            ThemeChanged?.Invoke(theme);
            AudioListener.volume = master;
        }

        public void ResetDefaults()
        {
            displayMode = 1;
            width = Screen.currentResolution.width;
            height = Screen.currentResolution.height;
            // Unlike the Awake default, a reset picks the highest quality level, except on phone
            // browsers. Theme, master volume and playInBackground keep their values, and because
            // only ApplyLive runs, resolution, quality and frame rate apply and persist only when
            // ApplyDisplay or Save runs later.
            quality = WebOnPhone ? 0 : QualitySettings.names.Length - 1;
            fps = 1;
            bgFps = 1;
            uiScale = 1f;
            dof = true;
            motionBlur = false;
            powerSave = true;
            lensGlow = true;
            filmGrain = true;
            ApplyLive();
        }

        public Action<bool> LensGlowChanged;

        public void Save()
        {
            // Booleans are stored as 1 or 0 to match the reads in Awake.
            Persistence.SetInt("set.display", displayMode);
            Persistence.SetInt("set.w", width);
            Persistence.SetInt("set.h", height);
            Persistence.SetInt("set.quality", quality);
            Persistence.SetInt("set.fps", fps);
            Persistence.SetInt("set.theme", theme);
            Persistence.SetInt("set.bgfps", bgFps);
            Persistence.SetFloat("set.uiscale", uiScale);
            Persistence.SetFloat("audio.master", master);
            Persistence.SetInt("set.dof", dof ? 1 : 0);
            Persistence.SetInt("set.lensglow", lensGlow ? 1 : 0);
            Persistence.SetInt("set.grain", filmGrain ? 1 : 0);
            Persistence.SetInt("set.mblur", motionBlur ? 1 : 0);
            Persistence.SetInt("set.powersave", powerSave ? 1 : 0);
            Persistence.SetInt("set.bgaudio", playInBackground ? 1 : 0);
            // PlayerPrefs 退网页没地方自动落盘，这里主动写出
            Persistence.Flush();
        }

        void Update()
        {
            bool focused = Application.isFocused;
            if (focused != wasFocused)
            {
                wasFocused = focused;
                // Example: losing focus with powerSave on and bgFps 1 caps at 15 fps; regaining
                // focus restores ForegroundRate(fps).
                if (!focused && powerSave)
                    Application.targetFrameRate = BackgroundFps[Mathf.Clamp(bgFps, 0, BackgroundFps.Length - 1)];
                else
                    Application.targetFrameRate = ForegroundRate(fps);
                // 允许在后台仍播放时不要暂停底层音频
                AudioListener.pause = !focused && !playInBackground;
            }
            // 低画质模式下 DOF 始终关闭
            if (dof && Modes.Low && dofFx != null)
            {
                // Returning here also skips the focus tracking below for this frame.
                dofFx.active = false;
                return;
            }
            // 焦距跟随角色头部；ExternalFocus 时交给外部控制
            if (dof && dofFx != null && !ExternalFocus)
            {
                var cam = Camera.main;
                var ch = Registry<ICharacter>.First;
                bool onScreen = false;
                float dist = 3f;
                if (cam && ch != null && ch.Head && ch.Head.gameObject.activeInHierarchy)
                {
                    var p = cam.WorldToViewportPoint(ch.Head.position);
                    // The head counts as on screen when it is more than 0.2 units in front of the
                    // camera and inside the viewport with a small margin (up to 1.1 at the top);
                    // viewport z is the depth along the camera's forward axis.
                    onScreen = p.z > 0.2f && p.x > -0.05f && p.x < 1.05f && p.y > -0.05f && p.y < 1.1f;
                    dist = p.z;
                }
                dofFx.active = onScreen;
                // Focus eases 15% of the remaining gap per frame toward the head depth, floored at
                // 0.3. Example: from 3 toward a head at 2 it moves to 2.85, then 2.7225. Because
                // the step is per frame, higher frame rates converge faster.
                if (onScreen) dofFx.focusDistance.Override(Mathf.Lerp(dofFx.focusDistance.value, Mathf.Max(0.3f, dist), 0.15f));
            }
        }
    }
}
