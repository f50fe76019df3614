using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.Experimental.Rendering;              // GraphicsFormatUtility, TextureCreationFlags
using UnityEngine.SceneManagement;

/// <summary>
/// Drives the rendered light side of Room_Day_Cycle.unity: baked keys across the
/// day, interpolated by a playable hour-of-day, into the SAME objects the baked
/// scene uses — the lightmap textures, the baked probe SH
/// (LightmapSettings.lightProbes is written in place, never used as a source),
/// the baked reflection probes, the sun, the window light, the wall and contact
/// fill, and the sky material.
///
/// What is rendered between two keys is a smoothstepped blend of two bakes:
/// two lightmap texels, two probe coefficients and two cubemap texels, each of
/// which came from one of the keys. It never invents a shadow or a hot pixel.
///
/// STATIC WORLD, AND WHAT THAT EXCLUDES. Nothing in a bake may change: opening a
/// window or drawing a blind makes every surface a window influenced a different
/// surface. There is none in this interior; do not build one on the same lightmap.
/// </summary>
[DefaultExecutionOrder(950)]          // after everything that exposes the lighting
public sealed class StudyDayCycle : MonoBehaviour
{
    /// <summary>
    /// Render targets and textures are sized from key 0; the other keys are only sampled by the
    /// blend shader.
    /// </summary>
    public StudyDayCycleData data;
    public Shader blendShader;
    public ReflectionProbe[] probes;
    public Light sun, window, wall, fill;   // wall/fill may be null; their
    public Material skySource;              // baked intensity must tolerate that

    [Range(0f, 24f)] public float hour = 12.5f;
    public bool auto = true;
    public float dayLengthSeconds = 240f;

    static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

    StudySpaceMotion motion;
    StudyWindowLighting windowLighting;
    StudyWindowHaze haze;
    ColorAdjustments colorAdjust;
    Material blend, sky;
    RenderTexture colorRT, dirRT;
    Texture2D colorTex, dirTex;
    RenderTexture[] refl;
    CommandBuffer cmd;
    MaterialPropertyBlock mpb;
    SphericalHarmonicsL2[] shOut;

    float wallBase, fillBase, airBase, hazeBase, hazeAlpha;
    LightShadows sunShadows;          // remembered, because the cycle turns shadows off at night
    // Runtime instances of the materials whose _EmissionColor the cycle drives.
    Material[] emissiveInstances;
    float blendT;
    int keyA = -1, keyB = -1;

    /// <summary>
    /// 12.5 reads as 12:30; minutes are truncated, so 12.999 shows 12:59.
    /// </summary>
    public string Clock => string.Format("{0:00}:{1:00}", (int)hour, (int)((hour % 1f) * 60f));
    public string Segment => keyA < 0 ? "-" : string.Format("{0}->{1} {2:0.00}", data.keys[keyA].name, data.keys[keyB].name, blendT);

    void Start()
    {
        motion = GetComponent<StudySpaceMotion>();
        windowLighting = GetComponent<StudyWindowLighting>();
        blend = new Material(blendShader) { hideFlags = HideFlags.DontSave };
        // A runtime copy, so setting tint and exposure never writes into the sky material asset.
        sky = new Material(skySource) { name = "Cycle sky (runtime)", hideFlags = HideFlags.DontSave };
        mpb = new MaterialPropertyBlock();
        cmd = new CommandBuffer { name = "Day cycle blend" };

        var k0 = data.keys[0];
        colorRT = MakeRT(k0.lightColor, RenderTextureFormat.ARGBHalf);
        dirRT   = MakeRT(k0.lightDir,   RenderTextureFormat.ARGB32);
        // The texture copies the render target's size and graphics format, which CopyTexture needs
        // for a whole-texture copy.
        colorTex = MakeTex(colorRT);
        dirTex   = MakeTex(dirRT);

        refl = new RenderTexture[probes.Length];
        for (int i = 0; i < probes.Length; i++)
        {
            var src = k0.reflections[i];
            // Each mip is drawn from the matching source mip, so automatic mip generation stays
            // off.
            refl[i] = new RenderTexture(src.width, src.height, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
            {
                dimension = TextureDimension.Cube, useMipMap = true, autoGenerateMips = false,
                name = "Cycle reflection " + i, hideFlags = HideFlags.DontSave
            };
            refl[i].Create();
        }
        // 27 floats per probe, 3 colour channels times 9 coefficients: 270 floats give 10 probes.
        shOut = new SphericalHarmonicsL2[k0.sh.Length / 27];

        // Captured once, because Apply multiplies these intensities every frame and reading them
        // later would compound the key multiplier. A missing light gives a base of 0.
        wallBase = wall ? wall.intensity : 0f;
        fillBase = fill ? fill.intensity : 0f;
        sunShadows = sun.shadows;
        if (windowLighting) airBase = windowLighting.airDensity;

        var volume = FindFirstObjectByType<Volume>();
        // Without a Volume or a Color Adjustments override in its profile, post exposure is left
        // alone.
        if (volume) volume.profile.TryGet(out colorAdjust);

        var rows = data.emissive ?? new StudyDayCycleData.Emissive[0];
        // A material can be used by more than one renderer, so they all have to be
        // pointed at the same instance — otherwise one whole object never changes.
        emissiveInstances = new Material[rows.Length];
        // Match by the material, not its name.
        var byDay = new Dictionary<Material, Material>();
        for (int i = 0; i < rows.Length; i++)
            if (rows[i].day)
            {
                var m = new Material(rows[i].day) { name = rows[i].day.name + " (cycle)", hideFlags = HideFlags.DontSave };
                // The night emission map replaces the day one on the instance.
                if (rows[i].nightMap) m.SetTexture("_EmissionMap", rows[i].nightMap);
                emissiveInstances[i] = m;
                // Keyed by material reference, so every renderer sharing that asset is redirected
                // to the one instance.
                byDay[rows[i].day] = m;
            }
        if (byDay.Count > 0)
        {
            foreach (var mr in FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            {
                var mats = mr.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i] && byDay.TryGetValue(mats[i], out var dup)) { mats[i] = dup; changed = true; }
                // sharedMaterials returns a copy of the array, so the edited array has to be
                // assigned back.
                if (changed) mr.sharedMaterials = mats;
            }
        }
    }

    // Keeps the colour space of the source texture.
    static RenderTexture MakeRT(Texture2D src, RenderTextureFormat f)
    {
        // An sRGB source gets an sRGB target and a linear source a linear one.
        var srgb = GraphicsFormatUtility.IsSRGBFormat(src.graphicsFormat);
        var rt = new RenderTexture(src.width, src.height, 0, f,
            srgb ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear);
        rt.name = "Cycle " + src.name; rt.hideFlags = HideFlags.DontSave; rt.Create();
        return rt;
    }

    static Texture2D MakeTex(RenderTexture rt)
    {
        var t = new Texture2D(rt.width, rt.height, rt.graphicsFormat, TextureCreationFlags.None);
        t.name = rt.name + " (lightmap)";
        t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
        // Dropping the CPU copy costs nothing here: the texture is only ever filled on the GPU by
        // CopyTexture.
        t.hideFlags = HideFlags.DontSave; t.Apply(false, true);   // no longer readable from script
        return t;
    }

    void OnDestroy()
    {
        foreach (var o in new UnityEngine.Object[] { blend, sky, colorRT, dirRT, colorTex, dirTex })
            if (o) Destroy(o);
        if (emissiveInstances != null)
            foreach (var m in emissiveInstances)
                if (m) Destroy(m);
        if (refl != null) foreach (var r in refl) if (r) r.Release();
        cmd?.Release();
    }

    void Update()
    {
        var kb = UnityEngine.InputSystem.Keyboard.current;
        if (kb != null)
        {
            if (kb.tKey.wasPressedThisFrame) auto = !auto;
            if (kb.leftBracketKey .wasPressedThisFrame) hour = Mathf.Repeat(hour - 0.5f, 24f);
            if (kb.rightBracketKey.wasPressedThisFrame) hour = Mathf.Repeat(hour + 0.5f, 24f);
        }
        // With the default 240 s per day the hour advances 0.1 per real second.
        if (auto) hour = Mathf.Repeat(hour + Time.deltaTime * 24f / dayLengthSeconds, 24f);
        Apply();
    }

    /// <summary>
    /// Smoothstep: 0.5 stays 0.5 and 0.25 becomes 0.156, so each segment starts and ends with zero
    /// slope.
    /// </summary>
    static float Ease(float t) => t * t * (3f - 2f * t);

    /// <summary>
    /// Segments run from each key to the next in array order, and the last wraps to the first
    /// across midnight. With keys at 6 and 18 and h = 20, the second segment matches: u = 2, len =
    /// 12, t = Ease(0.167) ≈ 0.074.
    /// </summary>
    void FindSegment(float h, out int a, out int b, out float t)
    {
        var keys = data.keys; int n = keys.Length;
        a = n - 1; b = 0;                       // after the last, it is midnight
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            float h0 = keys[i].hour;
            float len = Mathf.Repeat(keys[j].hour - h0, 24f);
            float u = Mathf.Repeat(h - h0, 24f);
            // len == 0 catches a single key or two keys at the same hour; the blend then stays on
            // key i.
            if (u < len || len == 0f) { a = i; b = j; t = len > 0f ? u / len : 0f; t = Ease(t); return; }
        }
        t = 0f;
    }

    // A key may reuse another's texels — but it must still EXIST, or the baked
    // light a night actually has is silently replaced by one from another time
    // of day.
    StudyDayCycleData.Key Baked(int i)
    {
        var k = data.keys[i];
        if (string.IsNullOrEmpty(k.copyOf)) return k;
        // The first key whose name matches wins; without a match the key's own data is used.
        foreach (var o in data.keys) if (o.name == k.copyOf) return o;
        return k;
    }

    // Everything is interpolated between the two keys around the current hour.
    public void Apply()
    {
        if (!colorTex) return;
        FindSegment(hour, out keyA, out keyB, out blendT);
        var A = data.keys[keyA]; var B = data.keys[keyB];
        float t = blendT;
        var BA = Baked(keyA);      // the bake actually in effect — aliases resolved
        var BB = Baked(keyB);

        // Anything other than exactly the cycle's one lightmap, including the scene's own baked
        // set, is replaced and forces a blit.
        bool first = LightmapSettings.lightmaps.Length != 1
                  || LightmapSettings.lightmaps[0].lightmapColor != colorTex;
        if (first) LightmapSettings.lightmaps = new[] { new LightmapData { lightmapColor = colorTex, lightmapDir = dirTex } };

        // The blend is a full-screen pass; do it when the hour actually moved,
        // and unconditionally when the lightmap was unset.
        if (first || Mathf.Abs(hour - blitHour) > 0.0001f)
        {
            blitHour = hour;
            cmd.Clear();
            Draw2D(BA.lightColor, BB.lightColor, t, colorRT);
            cmd.CopyTexture(colorRT, colorTex);
            Draw2D(BA.lightDir, BB.lightDir, t, dirRT);
            cmd.CopyTexture(dirRT, dirTex);
            // Only mips that the target and both source cubemaps all have are drawn.
            for (int p = 0; p < probes.Length; p++)
                for (int mip = 0, mips = Mathf.Min(new[] { refl[p].mipmapCount, BA.reflections[p].mipmapCount, BB.reflections[p].mipmapCount }); mip < mips; mip++)
                    for (int face = 0; face < 6; face++)
                    {
                        mpb.Clear();
                        mpb.SetTexture("_CA", BA.reflections[p]);
                        mpb.SetTexture("_CB", BB.reflections[p]);
                        mpb.SetFloat("_T", t); mpb.SetFloat("_Mip", mip); mpb.SetFloat("_Face", face);
                        // Cubemaps are square; width and height truncate independently.
                        int size = Mathf.Max(1, refl[p].width >> mip);
                        mpb.SetVector("_Size", new Vector4(size, size, 0, 0));
                        cmd.SetRenderTarget(refl[p], mip, (CubemapFace)face);
                        cmd.DrawProcedural(Matrix4x4.identity, blend, 1, MeshTopology.Triangles, 3, 1, mpb);
                    }
            // Executed immediately, so the lightmap copies are done before this frame renders.
            Graphics.ExecuteCommandBuffer(cmd);
        }
        // Rebind only when the probe holds a different texture.
        for (int p = 0; p < probes.Length; p++)
            if (probes[p] && probes[p].bakedTexture != refl[p]) probes[p].bakedTexture = refl[p];

        // Probe SH into the live array (the scene's own, never an asset)
        var world = LightmapSettings.lightProbes;
        // The SH is only written when the probe count matches the baked data; otherwise the scene
        // keeps its own probes.
        if (world && world.count == shOut.Length)
        {
            for (int i = 0; i < shOut.Length; i++)
                for (int ch = 0; ch < 3; ch++)
                    for (int k = 0; k < 9; k++)
                    {
                        int src = i * 27 + ch * 9 + k;
                        shOut[i][ch, k] = Mathf.Lerp(BA.sh[src], BB.sh[src], t);
                    }
            // bakedProbes is assigned whole, since writing into the array it returns would not
            // reach the probes.
            world.bakedProbes = shOut;
        }

        float sunI = Mathf.Lerp(A.sunIntensity, B.sunIntensity, t);
        // LerpAngle takes the short way round for the yaw, so 350 to 10 passes through 0, not 180.
        sun.transform.rotation = Quaternion.Euler(Mathf.Lerp(A.sun.x, B.sun.x, t), Mathf.LerpAngle(A.sun.y, B.sun.y, t), 0f);
        sun.color = Color.Lerp(A.sunColor, B.sunColor, t);
        sun.intensity = sunI;
        // Below 0.05 the sun casts no shadows; above it the shadow mode remembered in Start is
        // restored.
        sun.shadows = sunI > 0.05f ? sunShadows : LightShadows.None;

        window.color = Color.Lerp(A.windowColor, B.windowColor, t);
        window.intensity = Mathf.Lerp(A.windowIntensity, B.windowIntensity, t);

        // One multiplier scales both the wall and the contact fill from their scene values.
        float fillI = Mathf.Lerp(A.fill, B.fill, t);
        if (wall) wall.intensity = wallBase * fillI;
        if (fill) fill.intensity = fillBase * fillI;
        sky.SetColor("_Tint", Color.Lerp(A.skyTint, B.skyTint, t));
        sky.SetFloat("_Exposure", Mathf.Lerp(A.skyExposure, B.skyExposure, t));
        if (RenderSettings.skybox != sky) RenderSettings.skybox = sky;

        // Post exposure follows the same segment blend.
        if (colorAdjust)
            colorAdjust.postExposure.Override(Mathf.Lerp(A.postExposure, B.postExposure, t));

        // Dust density follows the keys. Below 15% the particles stop emitting;
        // above it they play again if the window lighting has air enabled.
        float air = Mathf.Lerp(A.air, B.air, t);
        if (windowLighting)
        {
            windowLighting.airDensity = airBase * air;
            if (windowLighting.dust)
            {
                // StopEmitting lets particles already in the air finish instead of clearing them.
                if (air < 0.15f) { if (windowLighting.dust.isPlaying) windowLighting.dust.Stop(true, ParticleSystemStopBehavior.StopEmitting); }
                else if (!windowLighting.dust.isPlaying && windowLighting.air) windowLighting.dust.Play();
            }
        }
        // ... and the window haze, whose alpha fades out with its density.
        if (!haze) haze = GetComponent<StudyWindowHaze>();
        if (haze)
        {
            // Bases are read the first time a haze component is found; a haze intensity of 0 is
            // re-read every frame.
            if (hazeBase == 0f) { hazeBase = haze.intensity; hazeAlpha = haze.alpha; }
            float hz = Mathf.Lerp(A.haze, B.haze, t);
            // Alpha reaches its full value at density 0.67 and above; at 0.4 it is 60%.
            float intensity = hazeBase * hz, ha = hazeAlpha * Mathf.Clamp01(hz * 1.5f);
            // The haze is only re-applied when a value moved by more than 0.001.
            if (Mathf.Abs(haze.intensity - intensity) > 0.001f || Mathf.Abs(haze.alpha - ha) > 0.001f)
            { haze.intensity = intensity; haze.alpha = ha; haze.Apply(); }
        }

        float neon = Mathf.Lerp(A.neon, B.neon, t);
        // Cubed so the lamps stay dim through most of a segment: 0.5 gives 0.125.
        neon = neon * neon * neon;
        // Emissives are plain authored colour — no gamma on the way in or out.
        if (emissiveInstances != null)
            for (int i = 0; i < emissiveInstances.Length; i++)
                if (emissiveInstances[i])
                {
                    // Rows and instances share an index, so data.emissive must keep its length
                    // while the cycle runs.
                    var row = data.emissive[i];
                    emissiveInstances[i].SetColor(EmissionColor,
                        Color.Lerp(row.dayColor, row.night, neon));
                }
    }

    /// <summary>
    /// -1 lies outside 0..24, so the next Apply always blits; the reflection test resets it to
    /// force a redraw.
    /// </summary>
    float blitHour = -1f;

    void Draw2D(Texture a, Texture b, float t, RenderTexture target)
    {
        mpb.Clear();
        mpb.SetTexture("_A", a); mpb.SetTexture("_B", b); mpb.SetFloat("_T", t);
        mpb.SetVector("_Size", new Vector4(target.width, target.height, 0, 0));
        cmd.SetRenderTarget(target);
        cmd.DrawProcedural(Matrix4x4.identity, blend, 0, MeshTopology.Triangles, 3, 1, mpb);
    }

    void OnGUI()
    {
        if (!motion || !motion.ShowUI) return;
        if (GUI.Button(new Rect(30, 432, 500, 28), "T Time of day " + Clock + ": " + (auto ? "AUTO" : "PAUSED") + "   ([ ] -/+ 30 min)"))
            auto = !auto;
        float v = GUI.HorizontalSlider(new Rect(30, 466, 500, 20), hour, 0f, 24f);
        // Dragging the slider pauses auto play so the cycle does not move the hour away again.
        if (Mathf.Abs(v - hour) > 0.0001f) { hour = v; auto = false; }
    }

    // ------------------------------------------------------------------ tests

    /// <summary>One frame per hour and view, with the Rusk character in a fixed
    /// review pose, so the cycle is judged with the same subject throughout.</summary>
    public void CaptureDay(string folder, float[] hours, int[] views) => StartCoroutine(DayFrames(folder, hours, views));

    IEnumerator DayFrames(string folder, float[] hours, int[] views)
    {
        Directory.CreateDirectory(folder);
        var align = GetComponent<StudyRuskAlignment>();
        while (!motion.animator.name.Contains("Rusk")) motion.SwitchCharacter();
        align.Restore();
        var saved = motion.SaveReviewState();
        var eyes = motion.face.GetComponent<StudyRuskEyes>();
        int eye = eyes.preview; bool wasAuto = auto; float wasHour = hour;
        auto = false;
        var log = new StringBuilder();
        try
        {
            motion.SetReview(true);
            eyes.preview = 6;
            foreach (int view in views)
            {
                motion.ReviewPose(2, 1.8f); motion.ReviewView(view); motion.ReviewOrbit(0f);
                // 20 frames for pose and view to settle, then 12 per hour so the blend and
                // particles catch up.
                for (int i = 0; i < 20; i++) yield return null;
                foreach (float h in hours)
                {
                    hour = h;
                    for (int i = 0; i < 12; i++) yield return null;
                    // The screen is captured only after the frame has finished rendering.
                    yield return new WaitForEndOfFrame();
                    var tex = ScreenCapture.CaptureScreenshotAsTexture();
                    // h = 6.5 is written as h06.50.
                    File.WriteAllBytes(folder + $"/view{view}_h{h:00.00}.png", tex.EncodeToPNG());
                    Destroy(tex);
                    log.AppendLine($"view{view} {Clock} {Segment} sun={sun.intensity:F2} rot={sun.transform.eulerAngles:F0} window={window.intensity:F2} exp={(colorAdjust ? colorAdjust.postExposure.value : 0f):F2}");
                }
            }
        }
        finally
        {
            hour = wasHour; auto = wasAuto; eyes.preview = eye;
            motion.RestoreReviewState(saved);
        }
        // The marker file is written last, after state is restored, so its presence means the run
        // finished.
        File.WriteAllText(folder + "/capture.done", DateTime.Now.ToString("o")
            + " Actual Game frames, ungraded. " + Screen.width + "x" + Screen.height + "\n" + log + motion.AuditSnapshot());
    }

    /// <summary>The same frame captured twice: once with a key's own baked
    /// reflection cubemaps, once with the blended ones.</summary>
    public void ReflectionTest(string folder) => StartCoroutine(ReflFrames(folder));

    IEnumerator ReflFrames(string folder)
    {
        Directory.CreateDirectory(folder);
        bool wasAuto = auto; auto = false; float wasHour = hour;
        hour = 12.5f;
        motion.SetReview(true);
        motion.ReviewPose(2, 1.8f); motion.ReviewView(0); motion.ReviewOrbit(0f);
        for (int i = 0; i < 20; i++) yield return null;
        // After 20 frames at hour 12.5, keyA is the start of that hour's segment, and its resolved
        // bake is shown unblended.
        var key = Baked(keyA);
        // Disabling stops Update, so Apply does not rebind the blended probes before the first
        // capture.
        enabled = false;         // stop the cycle from rebinding the probes
        for (int i = 0; i < probes.Length; i++) probes[i].bakedTexture = key.reflections[i];
        for (int i = 0; i < 6; i++) yield return null;
        yield return new WaitForEndOfFrame();
        var a = ScreenCapture.CaptureScreenshotAsTexture();
        File.WriteAllBytes(folder + "/A_original.png", a.EncodeToPNG()); Destroy(a);
        enabled = true;          // and the blended textures are bound again
        // Forces a full blit on the next Apply even though the hour has not moved.
        blitHour = -1f;
        for (int i = 0; i < 6; i++) yield return null;
        yield return new WaitForEndOfFrame();
        var b = ScreenCapture.CaptureScreenshotAsTexture();
        File.WriteAllBytes(folder + "/B_blended.png", b.EncodeToPNG()); Destroy(b);
        hour = wasHour; auto = wasAuto;
        File.WriteAllText(folder + "/refl.done", DateTime.Now.ToString("o") + " key=" + key.name + " segment=" + Segment);
    }

    /// <summary>Frame times of the running scene, alternating between the cycle
    /// paused and running.</summary>
    public void PerfTest(string file) => StartCoroutine(Perf(file));

    IEnumerator Perf(string file)
    {
        bool wasAuto = auto; float wasHour = hour;
        var sb = new StringBuilder();
        // Paused and running alternate twice so drift over time shows up in both.
        foreach (bool run in new[] { false, true, false, true })
        {
            auto = run;
            // 30 warm-up frames, then 180 samples; after sorting the median is sample 90 and p90
            // is sample 162.
            for (int i = 0; i < 30; i++) yield return null;
            var times = new List<float>();
            for (int i = 0; i < 180; i++) { yield return null; times.Add(Time.unscaledDeltaTime * 1000f); }
            times.Sort();
            sb.AppendLine($"auto={run} median={times[times.Count / 2]:F2} ms p90={times[(int)(times.Count * 0.9f)]:F2} ms");
        }
        auto = wasAuto; hour = wasHour;
        File.WriteAllText(file, DateTime.Now.ToString("o") + " Editor Game view, " + Screen.width + "x" + Screen.height + "\n" + sb);
    }
}
