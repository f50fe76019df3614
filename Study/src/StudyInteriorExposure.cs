using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.InputSystem;

/// <summary>
/// Runtime lighting study for the stage room: I toggles between the baseline grade and a
/// brighter sky light source with glare. The skybox is replaced by a runtime copy whose
/// exposure is scaled per preset; the original is restored on destroy.
/// Runtime-only: nothing is persisted.
/// </summary>
[DefaultExecutionOrder(800)]
public sealed class StudyInteriorExposure : MonoBehaviour
{
    /// <summary>
    /// Each field maps directly to one override in Apply; skyScale multiplies the skybox exposure
    /// read from the original material.
    /// </summary>
    [Serializable]
    public class Preset
    {
        public string name = "baseline";
        public float exposure = -1f;
        public float contrast;
        public float bloomIntensity = 0.08f;
        public float bloomThreshold = 1f;
        public float bloomScatter = 0.7f;
        public float temperature;
        public float tint;
        public float skyScale = 1f;
    }

    public bool active;
    public Preset baseline = new Preset { name = "baseline" };
    public Preset interior = new Preset { name = "sky4_bloom35", skyScale = 4f, bloomIntensity = 0.35f, bloomThreshold = 1f, bloomScatter = 0.85f };

    private Volume volume;
    private ColorAdjustments color;
    private Bloom bloom;
    private WhiteBalance balance;
    StudySpaceMotion motion;
    private Material skyOriginal;
    private Material skyInstance;
    /// <summary>
    /// Because the scale is applied to this base each time, values don't compound. With a base of
    /// 1.3, the interior preset gives 5.2 and baseline brings it back to 1.3.
    /// </summary>
    private float skyBase = 1f;

    void Init()
    {
        // color doubles as the "already initialized" check, so if the profile has no
        // ColorAdjustments the lookup runs again on every call.
        if (color) return;
        motion = GetComponent<StudySpaceMotion>();
        volume = FindFirstObjectByType<Volume>();
        var profile = volume.profile;
        profile.TryGet(out color);
        profile.TryGet(out bloom);
        // The added WhiteBalance starts with no overridden parameters; only temperature and tint
        // become active when Apply overrides them.
        if (!profile.TryGet(out balance)) balance = profile.Add<WhiteBalance>(overrides: false);
    }

    void EnsureSky()
    {
        // The copy is reused only while it is still the active skybox. If something else has been
        // assigned, a new copy is made from that material and its exposure becomes the new base.
        if (skyInstance && RenderSettings.skybox == skyInstance) return;
        skyOriginal = RenderSettings.skybox;
        if (!skyOriginal) return;
        skyBase = skyOriginal.HasProperty("_Exposure") ? skyOriginal.GetFloat("_Exposure") : 1f;
        skyInstance = new Material(skyOriginal) { name = skyOriginal.name + " (runtime exposure study)" };
        RenderSettings.skybox = skyInstance;
    }

    void OnDestroy()
    {
        // The original is put back only if the copy is still active, so a skybox assigned
        // elsewhere is left alone.
        if (skyOriginal && RenderSettings.skybox == skyInstance) RenderSettings.skybox = skyOriginal;
        if (skyInstance) Destroy(skyInstance);
    }

    void Start()
    {
        Init();
        Apply(active ? interior : baseline);
    }

    public void Apply(Preset p)
    {
        Init();
        EnsureSky();
        // color and bloom are checked because the profile may lack them, but balance is not, since
        // Init always assigns or adds it.
        if (color) color.postExposure.Override(p.exposure);
        if (color) color.contrast.Override(p.contrast);
        if (bloom) bloom.intensity.Override(p.bloomIntensity);
        if (bloom) bloom.threshold.Override(p.bloomThreshold);
        if (bloom) bloom.scatter.Override(p.bloomScatter);
        balance.temperature.Override(p.temperature);
        balance.tint.Override(p.tint);
        // Skyboxes without an _Exposure property keep their look; only the volume overrides
        // change.
        if (skyInstance && skyInstance.HasProperty("_Exposure")) skyInstance.SetFloat("_Exposure", skyBase * p.skyScale);
    }

    public void Toggle()
    {
        active = !active;
        Apply(active ? interior : baseline);
    }

    void Update()
    {
        var keyboard = Keyboard.current;
        if (keyboard != null && keyboard.iKey.wasPressedThisFrame) Toggle();
    }

    void OnGUI()
    {
        if (!motion || !motion.ShowUI) return;
        if (GUI.Button(new Rect(30, 304, 500, 28), "I Window: " + (active ? "LIGHT SOURCE (sky x" + interior.skyScale + ", glare)" : "BASELINE"))) Toggle();
    }

    public Preset[] sweepPresets;

    Preset[] Presets()
    {
        // Presets set in the inspector replace the built-in list of six.
        if (sweepPresets != null && sweepPresets.Length > 0) return sweepPresets;
        return new[]
        {
            baseline,
            new Preset { name = "sky2", skyScale = 2f },
            new Preset { name = "sky4", skyScale = 4f },
            interior,
            new Preset { name = "sky4_bloom60", skyScale = 4f, bloomIntensity = 0.6f, bloomThreshold = 1f, bloomScatter = 0.9f },
            new Preset { name = "sky8_bloom35", skyScale = 8f, bloomIntensity = 0.35f, bloomThreshold = 1f, bloomScatter = 0.85f },
        };
    }

    public void Sweep(string folder)
    {
        StartCoroutine(SweepFrames(folder));
    }

    System.Collections.IEnumerator SweepFrames(string folder)
    {
        Init();
        System.IO.Directory.CreateDirectory(folder);
        var framing = GetComponent<StudyRoomFraming>();
        var alignment = GetComponent<StudyRuskAlignment>();
        while (!motion.animator.name.Contains("Rusk")) motion.SwitchCharacter();
        // Alignment is reset after the loop above has switched to the Rusk character.
        alignment.Restore();
        var saved = motion.SaveReviewState();
        bool was = active;
        var presets = Presets();
        var eyes = motion.face.GetComponent<StudyRuskEyes>();
        int eye = eyes.preview;
        motion.SetReview(true);
        // Eye preview mode 6 is held for the whole sweep, and the previous mode is restored in the
        // outer finally block.
        eyes.preview = 6;
        try
        {
            // Each view is framed and given 30 frames to settle, then each preset gets 20 frames,
            // giving view{v}_{name}.png files; the default list makes 18 of them.
            for (int view = 0; view < 3; view++)
            {
                motion.ReviewPose(2, 1.8f);
                motion.ReviewView(view);
                motion.ReviewOrbit(0f);
                if (framing) framing.Frame();
                for (int i = 0; i < 30; i++) yield return null;
                foreach (var p in presets)
                {
                    Apply(p);
                    for (int i = 0; i < 20; i++) yield return null;
                    yield return new WaitForEndOfFrame();
                    var t = ScreenCapture.CaptureScreenshotAsTexture();
                    System.IO.File.WriteAllBytes(folder + string.Format("/view{0}_{1}.png", view, p.name), t.EncodeToPNG());
                    Destroy(t);
                }
            }
            // The room with the character hidden, under the baseline and interior presets.
            motion.ReviewView(0);
            if (framing) framing.Frame();
            var characterParts = motion.animator.GetComponentsInChildren<Renderer>();
            // Enabled flags are saved per renderer, so parts that were already hidden stay hidden
            // after the inner finally block.
            var savedEnabled = System.Array.ConvertAll(characterParts, r => r.enabled);
            try
            {
                foreach (var part in characterParts) part.enabled = false;
                var pair = new[] { baseline, interior };
                for (int index = 0; index < pair.Length; index++)
                {
                    var p = pair[index];
                    Apply(p);
                    for (int i = 0; i < 24; i++) yield return null;
                    yield return new WaitForEndOfFrame();
                    var t = ScreenCapture.CaptureScreenshotAsTexture();
                    System.IO.File.WriteAllBytes(folder + "/room_" + p.name + ".png", t.EncodeToPNG());
                    Destroy(t);
                }
            }
            finally
            {
                for (int part = 0; part < characterParts.Length; part++) characterParts[part].enabled = savedEnabled[part];
            }
        }
        finally
        {
            // The preset that was active before the sweep is applied again, and active itself is
            // never changed by the sweep.
            Apply(was ? interior : baseline);
            eyes.preview = eye;
            motion.RestoreReviewState(saved);
            if (framing) framing.Frame();
        }
        // The marker records a timestamp, screen size, the sky base exposure, each preset as JSON
        // and the motion audit snapshot.
        System.IO.File.WriteAllText(folder + "/sweep.done", DateTime.Now.ToString("o") + " Actual Game frames, ungraded; " + Screen.width + "x" + Screen.height + " skyBase=" + skyBase + "\n" +
            string.Join("\n", presets.Select(p => JsonUtility.ToJson(p))) + "\n" + motion.AuditSnapshot());
    }
}
