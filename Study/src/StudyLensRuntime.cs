/*
 * Adds itself at scene load to the object carrying StudySpaceMotion in two lens scenes, then
 * adjusts rendering there and captures named screenshots into a folder on request. On Awake it
 * records the bed's shadow modes, raises the URP shadow distance (OnDestroy puts it back) and
 * finds an active depth-of-field override, which LateUpdate then focuses on the head each frame.
 * Each public capture method starts a coroutine with the same pattern: switch to the Rusk
 * character, save the review state, pose the camera, and change one lighting or post setting per
 * step. Each step waits a few frames, saves a PNG, restores everything in a finally block, and
 * writes a marker file last. The coroutines read StudyRoomEnvironment, StudyRuskAlignment and
 * StudyFaceRoomLight from this same GameObject.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using System;
using System.Text;

// Attaches automatically to the lens scenes. Two responsibilities:
//   1. Render quality: extended URP shadow distance, restored when the component is destroyed.
//   2. Named-screenshot capture and lighting sweeps into a folder.
[DefaultExecutionOrder(920)]
public sealed class StudyLensRuntime : MonoBehaviour
{
    /// <summary>
    /// Runs once, after the first scene has loaded, and attaches only when the active scene path
    /// ends with one of the two lens scene names.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Attach()
    {
        var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().path;
        if (!scene.EndsWith("Room_Day_Lens.unity") && !scene.EndsWith("Room_Day_Cycle.unity")) return;
        var motion = UnityEngine.Object.FindFirstObjectByType<StudySpaceMotion>();
        // The extra GetComponent check keeps a second copy from being added when one is already
        // present.
        if (motion && !motion.GetComponent<StudyLensRuntime>()) motion.gameObject.AddComponent<StudyLensRuntime>();
    }

    /// <summary>
    /// Awake runs inside AddComponent, so when the component is auto-attached this initializer
    /// value is the one applied; setting the field later has no effect on the pipeline. A value of
    /// zero or less leaves the pipeline's distance untouched.
    /// </summary>
    public float shadowDistance = 8f;
    /// <summary>
    /// A value of -1 means nothing was saved; OnDestroy restores only when the value is zero or
    /// more.
    /// </summary>
    float savedShadowDistance = -1f;
    StudySpaceMotion motion;
    UniversalRenderPipelineAsset urp;
    /// <summary>
    /// Stays null unless the scene's volume has an active depth-of-field override, and LateUpdate
    /// then does nothing.
    /// </summary>
    DepthOfField dof;
    /// <summary>
    /// Only ShellFrames reads this; it picks which renderers count as the shell.
    /// </summary>
    public Func<UnityEngine.Renderer, bool> shellFilter;

    // -----------------------------------------------------------------------
    // Sun through the window onto the floor: the bed's renderers can be toggled (Y key)
    // between not casting and their original shadow casting mode.
    // -----------------------------------------------------------------------
    public bool bedPassesSun = true;
    /// <summary>
    /// Each renderer is paired with the mode it had in Awake, so switching the sun block back on
    /// restores that exact mode rather than a default.
    /// </summary>
    List<(UnityEngine.Renderer, ShadowCastingMode)> bedCasters = new List<(UnityEngine.Renderer, ShadowCastingMode)>();

    // Y: the bed casts/does not cast.
    public void ApplyBed()
    {
        // Destroyed renderers compare false and are skipped. When bedPassesSun is true every bed
        // renderer is set to Off; otherwise it gets its recorded mode back.
        foreach (var (r, mode) in bedCasters)
            if (r) r.shadowCastingMode = bedPassesSun ? ShadowCastingMode.Off : mode;
    }

    void Update()
    {
        var kb = Keyboard.current;
        // Keyboard.current is null when no keyboard is present. The flag flips first and ApplyBed
        // then pushes the new state to every recorded renderer.
        if (kb != null && kb.yKey.wasPressedThisFrame) { bedPassesSun = !bedPassesSun; ApplyBed(); }
    }

    void OnGUI()
    {
        // The button is drawn only when StudySpaceMotion exists and reports ShowUI.
        if (!motion || !motion.ShowUI) return;
        if (GUI.Button(new Rect(30, 400, 500, 28),
            "Y Sun through window onto floor: " + (bedPassesSun ? "ON (bed does not block)" : "OFF (physical)")))
        { bedPassesSun = !bedPassesSun; ApplyBed(); }
    }

    void Awake()
    {
        motion = GetComponent<StudySpaceMotion>();
        // The bed is found by name: an exact match for one object, or a prefix match that catches
        // every LOD level of the other. The search returns active objects only.
        foreach (var h in UnityEngine.Object.FindObjectsByType<UnityEngine.Renderer>(FindObjectsSortMode.None))
            if (h.name == "Furniture_Relax_Bed" || h.name.StartsWith("Bed_Livingroom_LOD"))
                bedCasters.Add((h, h.shadowCastingMode));
        // Applies the default bedPassesSun = true right away, so the bed stops casting from the
        // first frame.
        ApplyBed();
        // Extended shadow distance; the original value is restored in OnDestroy.
        urp = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
        // urp is null when the current pipeline is not URP, and the shadow distance is then left
        // alone.
        if (urp && shadowDistance > 0)
        {
            // The original is saved before the overwrite so OnDestroy can put it back.
            savedShadowDistance = urp.shadowDistance;
            urp.shadowDistance = shadowDistance;
        }
        var vol = UnityEngine.Object.FindFirstObjectByType<Volume>();
        // The shared profile is only read for the check; vol.profile then hands back the volume's
        // own instance, so focus changes are not written into the profile asset.
        if (vol && vol.sharedProfile && vol.sharedProfile.TryGet(out DepthOfField d) && d.active)
            vol.profile.TryGet(out dof);
    }

    /// <summary>
    /// The pipeline asset is shared, so without this restore the raised distance would stay after
    /// the component is gone.
    /// </summary>
    void OnDestroy()
    {
        // Leave the authored pipeline asset exactly as we found it.
        if (urp && savedShadowDistance >= 0f) urp.shadowDistance = savedShadowDistance;
    }

    // Depth of field tracks the distance from the view camera to the head.
    void LateUpdate()
    {
        // This runs in LateUpdate so it uses the camera and head positions after they have moved
        // this frame. Override also turns the parameter's override flag on.
        if (dof && motion && motion.head && motion.viewCamera)
            dof.focusDistance.Override(Vector3.Distance(motion.viewCamera.transform.position, motion.head.position));
    }

    /// <summary>
    /// Returns at once; the screenshots appear over the next frames, and capture.done is written
    /// only after the views have been restored.
    /// </summary>
    public void Capture(string folder) => StartCoroutine(Frames(folder));

    // -----------------------------------------------------------------------
    // Sun contribution at a fixed direction: no sun, sun with shadows, sun without shadows.
    // -----------------------------------------------------------------------
    public void SunContribution(string folder, Vector3 c) => StartCoroutine(SunContributionFrames(folder, c));

    /// <summary>
    /// c.x is the sun's pitch, c.y its yaw and c.z its intensity. For example, c = (30, 120, 2)
    /// gives sun0.png at intensity 0, sun_shadows.png at intensity 2 with the sun's own shadow
    /// mode, and sun_noshadows.png at intensity 2 with no shadows.
    /// </summary>
    IEnumerator SunContributionFrames(string folder, Vector3 c)
    {
        Directory.CreateDirectory(folder);
        var env = GetComponent<StudyRoomEnvironment>();
        var sun = env.roomSun;
        var align = GetComponent<StudyRuskAlignment>();
        var rot = sun.transform.rotation;
        var intensity = sun.intensity;
        var shadows = sun.shadows;
        while (!motion.animator.name.Contains("Rusk")) motion.SwitchCharacter();
        // The alignment is restored before the review state is saved, so the saved state is taken
        // with Rusk aligned.
        align.Restore();
        var saved = motion.SaveReviewState();
        try
        {
            motion.SetReview(true);
            motion.ReviewPose(2, 1.8f);
            motion.ReviewView(0);
            motion.ReviewOrbit(0f);
            // The roll is always zero; only pitch and yaw come from the config.
            sun.transform.rotation = Quaternion.Euler(c.x, c.y, 0f);
            foreach (var (name, i, s) in new[] { ("sun0", 0f, shadows), ("sun_shadows", c.z, shadows), ("sun_noshadows", c.z, LightShadows.None) })
            {
                sun.intensity = i; sun.shadows = s;
                // Waits 15 frames for the lighting change to settle, then waits for the end of the
                // frame so the screenshot holds the fully rendered image.
                for (var w = 0; w < 15; w++) yield return null;
                yield return new WaitForEndOfFrame();
                Save(folder + "/" + name + ".png");
            }
        }
        finally
        {
            // Runs after the last capture or on an exception, and puts back the sun's rotation,
            // intensity and shadow mode as read before the loop.
            sun.transform.rotation = rot; sun.intensity = intensity; sun.shadows = shadows;
            motion.RestoreReviewState(saved);
        }
        // The marker also records whether RenderSettings.sun is the room sun, because the saved
        // frames depend on which light is the main light.
        File.WriteAllText(folder + "/done.txt", DateTime.Now.ToString("o") + $" sun={c} mainLight={(RenderSettings.sun ? RenderSettings.sun.name : "null")} sunIsRoomSun={RenderSettings.sun == sun}");
    }

    public void SunSweep(string folder, Vector3[] configs) => StartCoroutine(SunFrames(folder, configs));

    /// <summary>
    /// Loops over views 0 and 1 and, within each view, over every config (pitch, yaw, intensity).
    /// For c = (35, 210, 1.5) on view 0 the file is view0_e35_h210_i1.5.png; pitch and yaw are
    /// rounded to whole numbers in the name.
    /// </summary>
    IEnumerator SunFrames(string folder, Vector3[] configs)
    {
        Directory.CreateDirectory(folder);
        var align = GetComponent<StudyRuskAlignment>();
        var env = GetComponent<StudyRoomEnvironment>();
        var sun = env.roomSun;
        while (!motion.animator.name.Contains("Rusk")) motion.SwitchCharacter();
        align.Restore();
        var saved = motion.SaveReviewState();
        var eyes = motion.face.GetComponent<StudyRuskEyes>();
        // The eye preview is forced to 6 for the sweep, and this saved value is put back in
        // finally.
        var eye = eyes.preview;
        var rot = sun.transform.rotation;
        var intensity = sun.intensity;
        try
        {
            motion.SetReview(true);
            eyes.preview = 6;
            foreach (var view in new[] { 0, 1 })
            {
                motion.ReviewPose(2, 1.8f);
                motion.ReviewView(view);
                motion.ReviewOrbit(0f);
                // Waits 20 frames after each view change and 10 after each config change, before
                // the end-of-frame capture.
                for (var w = 0; w < 20; w++) yield return null;
                foreach (var c in configs)
                {
                    sun.transform.rotation = Quaternion.Euler(c.x, c.y, 0f);
                    sun.intensity = c.z;
                    for (var w = 0; w < 10; w++) yield return null;
                    yield return new WaitForEndOfFrame();
                    Save(folder + $"/view{view}_e{c.x:0}_h{c.y:0}_i{c.z:0.0}.png");
                }
            }
        }
        finally
        {
            sun.transform.rotation = rot;
            sun.intensity = intensity;
            eyes.preview = eye;
            motion.RestoreReviewState(saved);
        }
        // The marker lists every config and the motion audit so each image set can be matched to
        // its settings.
        File.WriteAllText(folder + "/sweep.done", DateTime.Now.ToString("o") + " Actual Game frames, ungraded. Realtime direct sun only; baked bounce unchanged.\n" + string.Join(" ", Array.ConvertAll(configs, c => c.ToString())) + "\n" + motion.AuditSnapshot());
    }

    /// <summary>
    /// Captures views 0, 1 and 2 with Rusk, then one frame of view 0 with Rusk hidden.
    /// </summary>
    IEnumerator Frames(string folder)
    {
        Directory.CreateDirectory(folder);
        var align = GetComponent<StudyRuskAlignment>();
        while (!motion.animator.name.Contains("Rusk")) motion.SwitchCharacter();
        align.Restore();
        var saved = motion.SaveReviewState();
        var eyes = motion.face.GetComponent<StudyRuskEyes>();
        var eye = eyes.preview;
        try
        {
            motion.SetReview(true);
            eyes.preview = 6;
            for (var view = 0; view < 3; view++)
            {
                motion.ReviewPose(2, 1.8f);
                motion.ReviewView(view);
                motion.ReviewOrbit(0f);
                for (var i = 0; i < 24; i++) yield return null;
                yield return new WaitForEndOfFrame();
                Save(folder + $"/view{view}.png");
            }
            // Avatar-off pass: hide Rusk, capture the room on the first view.
            motion.ReviewView(0);
            // The enabled flags are recorded first, so each renderer gets back its own state
            // rather than all being switched on.
            var parts = motion.animator.GetComponentsInChildren<UnityEngine.Renderer>();
            var states = Array.ConvertAll(parts, r => r.enabled);
            // The inner finally brings Rusk's renderers back before the outer finally restores the
            // eyes and the review state.
            try
            {
                foreach (var r in parts) r.enabled = false;
                for (var i = 0; i < 24; i++) yield return null;
                yield return new WaitForEndOfFrame();
                Save(folder + "/room.png");
            }
            finally
            {
                for (var i = 0; i < parts.Length; i++) parts[i].enabled = states[i];
            }
        }
        finally
        {
            eyes.preview = eye;
            motion.RestoreReviewState(saved);
        }
        // Writes the screen size and the shadow distance actually in effect, with -1 when the
        // pipeline is not URP.
        File.WriteAllText(folder + "/capture.done",
            $"{DateTime.Now:o} Actual Game frames, ungraded; {UnityEngine.Screen.width}x{UnityEngine.Screen.height} shadowDistance={(urp ? urp.shadowDistance : -1f)}\n{motion.AuditSnapshot()}");
    }

    // Face/rest scale sweep of the face room light.
    public void BacklitSweep(string folder, Vector2[] configs) => StartCoroutine(BacklitFrames(folder, configs));

    /// <summary>
    /// Each config's x is the face scale and y the rest scale. Views run in the order 1, 2, 0, and
    /// the light is forced active during the sweep. For example, (0.5, 1.25) on view 1 gives
    /// view1_face0.50_rest1.25.png.
    /// </summary>
    IEnumerator BacklitFrames(string folder, Vector2[] configs)
    {
        Directory.CreateDirectory(folder);
        var face = GetComponent<StudyFaceRoomLight>();
        // The scales and the active flag are saved before anything changes, so finally can restore
        // them.
        var f0 = face.faceScale; var r0 = face.restScale; var a0 = face.active;
        var align = GetComponent<StudyRuskAlignment>();
        while (!motion.animator.name.Contains("Rusk")) motion.SwitchCharacter();
        align.Restore();
        var saved = motion.SaveReviewState();
        var eyes = motion.face.GetComponent<StudyRuskEyes>();
        var eye = eyes.preview;
        try
        {
            motion.SetReview(true);
            eyes.preview = 6;
            face.active = true;
            foreach (var view in new[] { 1, 2, 0 })
            {
                motion.ReviewPose(2, 1.8f);
                motion.ReviewView(view);
                motion.ReviewOrbit(0f);
                for (var w = 0; w < 20; w++) yield return null;
                foreach (var c in configs)
                {
                    face.faceScale = c.x; face.restScale = c.y;
                    for (var w = 0; w < 10; w++) yield return null;
                    yield return new WaitForEndOfFrame();
                    Save(folder + $"/view{view}_face{c.x:0.00}_rest{c.y:0.00}.png");
                }
            }
        }
        finally
        {
            face.faceScale = f0; face.restScale = r0; face.active = a0;
            eyes.preview = eye;
            motion.RestoreReviewState(saved);
        }
        File.WriteAllText(folder + "/sweep.done", DateTime.Now.ToString("o") + " Actual Game frames, ungraded. bedPassesSun=" + bedPassesSun + "\n" + string.Join(" ", Array.ConvertAll(configs, c => c.ToString())) + "\n" + motion.AuditSnapshot());
    }

    // -----------------------------------------------------------------------
    // Bloom intensity | threshold | scatter, and sun intensity
    // -----------------------------------------------------------------------
    public void LensSweep(string folder, Vector4[] configs) => StartCoroutine(LensFrames(folder, configs));

    /// <summary>
    /// Each config is x = bloom intensity, y = threshold, z = scatter and w = sun intensity,
    /// applied together before one capture per view. For example, (0.3, 0.9, 0.7, 2) on view 2
    /// gives view2_b0.30_t0.90_s0.70_sun2.0.png.
    /// </summary>
    IEnumerator LensFrames(string folder, Vector4[] configs)
    {
        Directory.CreateDirectory(folder);
        var env = GetComponent<StudyRoomEnvironment>();
        var sun = env.roomSun;
        var align = GetComponent<StudyRuskAlignment>();
        // Reads bloom from the first volume's own profile instance, the same kind of lookup Awake
        // uses for depth of field.
        UnityEngine.Object.FindFirstObjectByType<Volume>().profile.TryGet(out Bloom bloom);
        // The three bloom values and the sun's intensity are saved here; finally writes them back
        // with Override.
        var bi = bloom.intensity.value; var bt = bloom.threshold.value; var bs = bloom.scatter.value;
        var si = sun.intensity;
        while (!motion.animator.name.Contains("Rusk")) motion.SwitchCharacter();
        align.Restore();
        var saved = motion.SaveReviewState();
        var eyes = motion.face.GetComponent<StudyRuskEyes>();
        var eye = eyes.preview;
        try
        {
            motion.SetReview(true);
            eyes.preview = 6;
            foreach (var view in new[] { 1, 2, 0 })
            {
                motion.ReviewPose(2, 1.8f);
                motion.ReviewView(view);
                motion.ReviewOrbit(0f);
                for (var w = 0; w < 20; w++) yield return null;
                foreach (var c in configs)
                {
                    bloom.intensity.Override(c.x); bloom.threshold.Override(c.y); bloom.scatter.Override(c.z);
                    sun.intensity = c.w;
                    for (var w = 0; w < 10; w++) yield return null;
                    yield return new WaitForEndOfFrame();
                    Save(folder + $"/view{view}_b{c.x:0.00}_t{c.y:0.00}_s{c.z:0.00}_sun{c.w:0.0}.png");
                }
            }
        }
        finally
        {
            bloom.intensity.Override(bi); bloom.threshold.Override(bt); bloom.scatter.Override(bs);
            sun.intensity = si;
            eyes.preview = eye;
            motion.RestoreReviewState(saved);
        }
        File.WriteAllText(folder + "/sweep.done", DateTime.Now.ToString("o") + " Actual Game frames, ungraded. bedPassesSun=" + bedPassesSun + "\n" + string.Join(" ", Array.ConvertAll(configs, c => c.ToString())) + "\n" + motion.AuditSnapshot());
    }

    // -----------------------------------------------------------------------
    // Shell shadow toggle: the same frame with the shell's shadow casting on and off.
    // shellFilter picks the shell renderers; when null, the "Shadow" object's renderers are used.
    // -----------------------------------------------------------------------
    public void ShellTest(string folder, Vector3 sunCfg) => StartCoroutine(ShellFrames(folder, sunCfg));

    /// <summary>
    /// Shoots the same pose twice, first with the shell casting in its original modes and then with
    /// it not casting. With a filter set, candidates must be enabled, active and already casting
    /// before the filter is asked. Without one, every active renderer under the object named
    /// "Shadow" is taken, whatever its mode.
    /// </summary>
    IEnumerator ShellFrames(string folder, Vector3 c)
    {
        Directory.CreateDirectory(folder);
        var env = GetComponent<StudyRoomEnvironment>();
        var sun = env.roomSun;
        var align = GetComponent<StudyRuskAlignment>();
        var shell = new List<UnityEngine.Renderer>();
        if (shellFilter == null)
        {
            // default: every renderer under the "Shadow" object
            var shellObject = GameObject.Find("Shadow");
            if (shellObject) shell.AddRange(shellObject.GetComponentsInChildren<UnityEngine.Renderer>());
        }
        else foreach (var r in UnityEngine.Object.FindObjectsByType<UnityEngine.Renderer>(FindObjectsSortMode.None))
                 if (r.enabled && r.gameObject.activeInHierarchy && r.shadowCastingMode != ShadowCastingMode.Off && shellFilter(r))
                     shell.Add(r);
        // The shell renderer names are collected for the marker file, so the log shows exactly
        // what was toggled.
        var names = new StringBuilder();
        foreach (var r in shell) names.Append(r.name).Append(" | ");
        // modes is indexed in parallel with shell; both passes and finally rely on that shared
        // order.
        var modes = shell.ConvertAll(r => r.shadowCastingMode);
        var rot = sun.transform.rotation;
        var intensity = sun.intensity;
        while (!motion.animator.name.Contains("Rusk")) motion.SwitchCharacter();
        align.Restore();
        var saved = motion.SaveReviewState();
        try
        {
            motion.SetReview(true);
            motion.ReviewPose(2, 1.8f);
            motion.ReviewView(0);
            motion.ReviewOrbit(0f);
            sun.transform.rotation = Quaternion.Euler(c.x, c.y, 0f);
            sun.intensity = c.z;
            // 0 = baseline, cast; 1 = shell off
            for (var pass = 0; pass < 2; pass++)
            {
                // Pass 0 writes back the original modes, which makes it the baseline; pass 1 sets
                // every shell renderer to Off.
                for (var i = 0; i < shell.Count; i++)
                    shell[i].shadowCastingMode = pass == 0 ? modes[i] : ShadowCastingMode.Off;
                for (var w = 0; w < 15; w++) yield return null;
                yield return new WaitForEndOfFrame();
                Save(folder + (pass == 0 ? "/shell_on.png" : "/shell_off.png"));
            }
        }
        finally
        {
            // Restores the original modes even if a pass threw.
            for (var i = 0; i < shell.Count; i++) shell[i].shadowCastingMode = modes[i];
            sun.transform.rotation = rot;
            sun.intensity = intensity;
            motion.RestoreReviewState(saved);
        }
        // Lists the renderer count, the sun config and the names collected above.
        File.WriteAllText(folder + "/shell.done", DateTime.Now.ToString("o")
            + $" shell renderers={shell.Count} sun={c}\n{names}");
    }
    // -----------------------------------------------------------------------
    // Bisects the scene's shadow casters by group: after a baseline frame, each group's
    // picked renderers stop casting while all others keep their original mode.
    public void CasterBisect(string folder, Vector3 c, (string tag, Func<UnityEngine.Renderer, bool> pick)[] groups)
        => StartCoroutine(BisectFrames(folder, c, groups));

    /// <summary>
    /// Records a baseline frame, then one frame per group. The candidates are every enabled, active
    /// renderer that casts shadows and is not part of the character. Each group switches only its
    /// picked renderers off, while all others are reset to their original modes.
    /// </summary>
    IEnumerator BisectFrames(string folder, Vector3 c,
                             (string tag, Func<UnityEngine.Renderer, bool> pick)[] groups)
    {
        Directory.CreateDirectory(folder);
        var env = GetComponent<StudyRoomEnvironment>();
        var sun = env.roomSun;
        var align = GetComponent<StudyRuskAlignment>();

        // The character's own renderers are excluded from the caster list.
        var actor = new HashSet<UnityEngine.Renderer>(motion.animator.GetComponentsInChildren<UnityEngine.Renderer>(true));
        // The list holds the candidate casters; modes below shares its order.
        var all = new List<UnityEngine.Renderer>();
        foreach (var r in UnityEngine.Object.FindObjectsByType<UnityEngine.Renderer>(FindObjectsSortMode.None))
            if (r.enabled && r.gameObject.activeInHierarchy && r.shadowCastingMode != ShadowCastingMode.Off && !actor.Contains(r))
                all.Add(r);
        var modes = all.ConvertAll(r => r.shadowCastingMode);
        var rot = sun.transform.rotation;
        var intensity = sun.intensity;
        while (!motion.animator.name.Contains("Rusk")) motion.SwitchCharacter();
        align.Restore();
        var saved = motion.SaveReviewState();
        var log = new StringBuilder();

        try
        {
            motion.SetReview(true);
            motion.ReviewPose(2, 1.8f);
            motion.ReviewView(0);
            motion.ReviewOrbit(0f);
            sun.transform.rotation = Quaternion.Euler(c.x, c.y, 0f);
            sun.intensity = c.z;
            // The baseline waits 15 frames; each group step afterwards waits 12.
            for (var w = 0; w < 15; w++) yield return null;
            yield return new WaitForEndOfFrame();
            Save(folder + "/base.png");

            // Each tag becomes both the image name (tag.png) and a log line, so tags must be valid
            // file names.
            foreach (var (tag, pick) in groups)
            {
                var n = 0;
                for (var i = 0; i < all.Count; i++)
                {
                    var off = pick(all[i]);
                    // Every renderer is reset on every group, so a group's result never includes
                    // renderers switched off by an earlier group. For example, if a group picks 5
                    // of 40 casters, only those 5 are Off and the log reads "tag: 5 casters off".
                    all[i].shadowCastingMode = off ? ShadowCastingMode.Off : modes[i];
                    if (off) n++;
                }
                for (var w = 0; w < 12; w++) yield return null;
                yield return new WaitForEndOfFrame();
                Save(folder + "/" + tag + ".png");
                log.AppendLine($"{tag}: {n} casters off");
            }
        }
        finally
        {
            // Puts every candidate back to its recorded mode, whether the loop finished or threw.
            for (var i = 0; i < all.Count; i++) all[i].shadowCastingMode = modes[i];
            sun.transform.rotation = rot;
            sun.intensity = intensity;
            motion.RestoreReviewState(saved);
        }
        // Records the total candidate count, the sun config and each group's off count.
        File.WriteAllText(folder + "/bisect.done", DateTime.Now.ToString("o") + $" casters={all.Count} sun={c}\n" + log);
    }

    /// <summary>
    /// Grabs the current screen into a texture, writes it as PNG in one synchronous call and then
    /// destroys the texture so repeated captures do not pile up. Every caller waits for the end of
    /// the frame first, because the capture has to happen after rendering.
    /// </summary>
    static void Save(string path)
    {
        var shot = ScreenCapture.CaptureScreenshotAsTexture();
        File.WriteAllBytes(path, shot.EncodeToPNG());
        UnityEngine.Object.Destroy(shot);
    }
}
