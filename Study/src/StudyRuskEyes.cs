/*
 * Drives a face's eyelid, brow and mouth blend shapes from a clip number, time and a preview mode,
 * and renders a depth map of the hair each frame for shaders to read as hair occlusion.
 * StudyRuskEyes.Sample builds target weights from a repeating blink schedule and per-clip values.
 * It smooths them against time between calls and splits each eye's weight so the extra lid shapes
 * fit in what blink and wink leave free. The X key or an on-screen button cycles a fixed preview
 * pose. StudyRuskHairLighting runs before the view camera renders, draws the hair into its own
 * texture and publishes the texture and matrices as shader globals.
 */
using System;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

public sealed class StudyRuskEyes : MonoBehaviour
{
    public StudyAyakaFace face;
    public StudySpaceMotion motion;
    public int preview;
    /// <summary>
    /// Each array holds blend shape indices as left then right, so index 0 is the left eye
    /// throughout Sample.
    /// </summary>
    int[] blinks, winks, rests, lowers, smiles, brows;
    int browSmile, mouthSmile;
    bool initialized;
    /// <summary>
    /// Smoothed values kept between Sample calls; Sample moves them toward their targets.
    /// </summary>
    float restState, lowerState, smileState, browState;
    /// <summary>
    /// Starting at -1 makes the first call's dt equal seconds + 1, which is over .2 for any
    /// non-negative time, so the states snap to their targets.
    /// </summary>
    float lastTime = -1f;
    public float LeftBudget { get; private set; }
    public float RightBudget { get; private set; }
    /// <summary>
    /// Counts weights that were non-finite or outside 0..1 before clamping, so callers can detect
    /// bad input without it reaching the mesh.
    /// </summary>
    public int InvalidWeights { get; private set; }
    /// <summary>
    /// Indexed by preview; entry 0 (AUTO) means no preview override.
    /// </summary>
    static readonly string[] Names = { "AUTO", "RELAXED", "SMILE", "WINK LEFT", "WINK RIGHT", "CLOSED", "NEUTRAL" };

    /// <summary>
    /// Resolves indices once. A missing shape throws before initialized is set, so the next call
    /// retries.
    /// </summary>
    void Init()
    {
        int Find(string n)
        {
            int i = face.actor.sharedMesh.GetBlendShapeIndex(n);
            if (i < 0) throw new Exception("Rusk eye shape missing: " + n);
            return i;
        }
        int[] Pair(string n) => new[] { Find(n + "_L"), Find(n + "_R") };
        if (initialized) return;
        face.Initialize();
        blinks = Pair("blink"); winks = Pair("wink"); rests = Pair("jitome");
        lowers = Pair("LowerEyelid_up_1"); smiles = Pair("grinning");
        brows = Pair("mayu_up"); browSmile = Find("mayu_smile");
        mouthSmile = Find("kuchi_smile_1"); initialized = true;
    }

    static float Ease(float value)
    {
        return Mathf.SmoothStep(0f, 1, Mathf.Clamp01(value));
    }

    /// <summary>
    /// Goes 0 → 1 over close seconds, holds 1 for hold, then back to 0 over open, eased at both
    /// ends. For example, start 2.1 and close .075 give Ease(.5) = .5 at t = 2.1375.
    /// </summary>
    static float Pulse(float t, float start, float close, float hold, float open)
    {
        t -= start;
        if (t < 0f) return 0f;
        if (t < close) return Ease(t / close);
        if (t < close + hold) return 1f;
        if (t < close + hold + open) return 1f - Ease((t - close - hold) / open);
        return 0f;
    }

    /// <summary>
    /// Five blinks repeat every 17 seconds. The one at 6.24 starts just after the 5.9 blink ends
    /// (5.9 + .23 = 6.13), which gives a quick double blink.
    /// </summary>
    static float BlinkAt(float t)
    {
        t = Mathf.Repeat(t, 17f);
        return Mathf.Max(Pulse(t, 2.1f, .075f, .025f, .150f),
            Mathf.Max(Pulse(t, 5.9f, .070f, .020f, .140f),
            Mathf.Max(Pulse(t, 6.24f, .065f, .015f, .130f),
            Mathf.Max(Pulse(t, 11.7f, .080f, .025f, .160f),
                Pulse(t, 15.5f, .075f, .020f, .150f)))));
    }

    /// <summary>
    /// Takes a 0..1 weight and writes it on the 0..100 scale the renderer uses.
    /// </summary>
    void Weight(int index, float v)
    {
        if (!float.IsFinite(v) || v < 0 || v > 1) InvalidWeights++;
        face.actor.SetBlendShapeWeight(index, Mathf.Clamp01(v) * 100);
    }

    public void Sample(float seconds, float clipTime, int clip, float transition)
    {
        Init();
        float blink = BlinkAt(seconds), wink = 0, smile = 0;
        // Clip 3 gets the heaviest resting lid (.30), clip 1 a lighter one (.15), all others .09.
        float restTarget = clip == 3 ? .30f : clip == 1 ? .15f : .09f;
        float lowerTarget = clip == 2 ? .130f : .035f;
        float smileTarget = clip == 2 ? .190f : 0f;
        float browTarget = clip == 3 ? .08f : clip == 2 ? .2f : 0f;
        // Clip 1 sways the gaze from clip time with a larger swing; other clips follow global
        // time.
        float gaze = clip == 1 ? Mathf.Sin(clipTime * .85f + .35f) * 4f : Mathf.Sin(seconds * .55f) * 2.4f;
        float pitch = Mathf.Sin(seconds * .47f) * 1.3f;
        if (clip == 2)
        {
            // The smile is scaled by how far the transition has run, at full strength after .65.
            smile = Pulse(clipTime, 1.1f, .11f, .22f, .23f) * Ease(transition / .65f);
            restTarget = .045f;
        }
        // Looking up (positive pitch) adds upper-lid rest, looking down adds lower lid. Each adds
        // at most 1.3 × .018 ≈ .023.
        restTarget += Mathf.Max(0, pitch) * .018f;
        lowerTarget += Mathf.Max(0, -pitch) * .018f;
        // Preview zeroes every animated input and then applies a fixed pose. Preview 6 (NEUTRAL)
        // matches no case and stays all zero.
        if (preview != 0)
        {
            pitch = gaze = blink = browTarget = smileTarget = lowerTarget = restTarget = 0;
            switch (preview)
            {
                case 1: restTarget = .46f; lowerTarget = .12f; browTarget = .04f; break;
                case 2: smileTarget = .28f; lowerTarget = .16f; browTarget = .24f; break;
                case 3: smile = 1; lowerTarget = .10f; browTarget = .18f; break;
                case 4: wink = 1; lowerTarget = .10f; browTarget = .18f; break;
                case 5: blink = 1; break;
            }
            // Clip 2 may have set smile, so it is cleared unless the preview itself asks for it.
            if (preview != 3) smile = 0;
            if (preview != 4) wink = 0;
        }
        float dt = seconds - lastTime;
        // Snaps (rate 1) when time went backwards, jumped over .2 s, or a preview is on. Otherwise
        // it eases with a .14 s time constant: dt = 1/60 gives rate ≈ .112.
        float rate = dt <= 0 || dt > .2f || preview != 0 ? 1f : 1 - Mathf.Exp(-dt / .14f);
        lastTime = seconds;
        restState = Mathf.Lerp(restState, restTarget, rate);
        lowerState = Mathf.Lerp(lowerState, lowerTarget, rate);
        smileState = Mathf.Lerp(smileState, smileTarget, rate);
        browState = Mathf.Lerp(browState, browTarget, rate);
        // The resting lid closes part of what blink leaves open: restState .30 turns blink 0 into
        // .165.
        blink += (1 - blink) * restState * .55f;
        // Reduces gaze by up to 80% as the most-closed eye shape nears 1.
        face.SetPose(0, 0, gaze * (1 - .8f * Mathf.Max(blink, Mathf.Max(smile, wink))), pitch, 0);
        float maxBudget = 0;
        for (int i = 0; i < 2; i++)
        {
            // The left eye's own closure comes from smile, the right eye's from wink, and neither
            // exceeds what blink leaves.
            float own = (i == 0 ? smile : wink) * (1 - blink);
            float free = 1 - blink - own;
            float rest = restState * free, lower = lowerState * free;
            float merry = smileState * free;
            float preScale = rest + lower + merry;
            // When rest, lower and merry together exceed the free part, they are scaled down to
            // fit. For example, free .5 and a sum of .6 give scale ≈ .833.
            float scale = preScale > free ? free / Mathf.Max(preScale, .0001f) : 1f;
            rest *= scale; lower *= scale; merry *= scale;
            Weight(blinks[i], blink); Weight(winks[i], own);
            Weight(rests[i], rest); Weight(lowers[i], lower);
            Weight(smiles[i], merry);
            Weight(brows[i], .04f * browState + (i == 0 ? smile : wink) * .1f);
            float budget = blink + own + rest + lower + merry;
            if (i == 0) LeftBudget = budget; else RightBudget = budget;
            maxBudget = Mathf.Max(maxBudget, budget);
        }
        Weight(browSmile, browState);
        Weight(mouthSmile, Mathf.Clamp01(smileState * .65f + Mathf.Max(smile, wink) * .16f));
        // Reports the strongest closure and the larger per-eye total.
        face.RecordEyeState(Mathf.Max(blink, Mathf.Max(smile, wink)), maxBudget);
    }

    /// <summary>
    /// Wraps through all seven names, marks the face active and resamples motion at time 0 so the
    /// pose shows at once.
    /// </summary>
    void Cycle()
    {
        preview = (preview + 1) % Names.Length;
        face.active = true;
        motion.Sample(0);
    }

    void Update()
    {
        if (Keyboard.current != null && Keyboard.current.xKey.wasPressedThisFrame) Cycle();
    }

    void OnGUI()
    {
        if (!motion || !motion.ShowUI || !gameObject.activeInHierarchy) return;
        // The clamp keeps the label valid if preview is set outside its range.
        string label = "X Rusk eyes: " + Names[Mathf.Clamp(preview, 0, Names.Length - 1)];
        if (GUI.Button(new Rect(30, 176, 500, 28), label)) Cycle();
    }
}

/// <summary>
/// Runs at a fixed order of 550 so it runs after scripts with lower DefaultExecutionOrder values.
/// </summary>
[DefaultExecutionOrder(550)]
public sealed class StudyRuskHairLighting : MonoBehaviour
{
    public Transform ruskHead;
    public SkinnedMeshRenderer hair;
    public Light frontFill;
    public Shader depthShader;
    /// <summary>
    /// Half-width of the map square in world units around the head.
    /// </summary>
    public float radius = .25f;
    public RenderTexture Depth { get { return depth; } }
    RenderTexture depth;
    Material material;
    CommandBuffer commands;
    StudySpaceMotion motion;
    StudyRoomEnvironment environment;
    public int renderedFrames;

    void OnEnable()
    {
        RenderPipelineManager.beginCameraRendering += Render;
    }

    /// <summary>
    /// Clears the ready flag so shaders stop sampling a texture that is about to be released.
    /// </summary>
    void OnDisable()
    {
        RenderPipelineManager.beginCameraRendering -= Render;
        Shader.SetGlobalFloat("_StudyHairShadowReady", 0);
        if (commands != null) { commands.Release(); commands = null; }
        if (depth) { depth.Release(); Destroy(depth); depth = null; }
        if (material) { Destroy(material); material = null; }
    }

    void Render(ScriptableRenderContext context, Camera camera)
    {
        if (!Application.isPlaying) return;
        if (!motion) motion = GetComponent<StudySpaceMotion>();
        if (!environment) environment = GetComponent<StudyRoomEnvironment>();
        if (camera != motion.viewCamera) return;
        // Cleared before the guards below, so a frame that returns early never leaves an older map
        // marked ready.
        Shader.SetGlobalFloat("_StudyHairShadowReady", 0);
        if (!hair || !hair.gameObject.activeInHierarchy || !ruskHead || !frontFill || !environment.integrated) return;
        if (!depth)
        {
            depth = new RenderTexture(1024, 1024, 0, RenderTextureFormat.RFloat,
                RenderTextureReadWrite.Linear) { name = "Rusk local hair depth", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            depth.Create();
        }
        if (!material) material = new Material(depthShader) { hideFlags = HideFlags.HideAndDontSave };
        if (commands == null) commands = new CommandBuffer() { name = "Rusk local hair occlusion" };
        commands.Clear();
        // The map is centred slightly above the head position and faces along the line to the fill
        // light.
        Vector3 origin = ruskHead.position + Vector3.up * .055f;
        Vector3 forward = (frontFill.transform.position - origin).normalized;
        Matrix4x4 view = Matrix4x4.TRS(origin, Quaternion.LookRotation(-forward, Vector3.up),
            Vector3.one).inverse;
        // Scales x and y by 1/(2·radius) and shifts by .5, so [-radius, radius] maps to [0, 1].
        // With radius .25, a point .25 to the side lands at 1.
        Matrix4x4 worldToMap = Matrix4x4.Translate(Vector3.one * .5f) *
            Matrix4x4.Scale(new Vector3(1 / (radius * 2), 1 / (radius * 2), 1)) * view;
        commands.SetGlobalMatrix("_StudyHairWorldToMap", worldToMap);
        commands.SetGlobalVector("_StudyHeadUpWS", ruskHead.up);
        commands.SetRenderTarget(depth);
        // Clears colour only, to white.
        commands.ClearRenderTarget(false, true, Color.white);
        // Draws each submesh with shader pass 0.
        for (int i = 0; i < hair.sharedMesh.subMeshCount; i++)
            commands.DrawRenderer(hair, material, i, 0);
        commands.SetGlobalTexture("_StudyHairDepth", depth);
        commands.SetGlobalVector("_StudyHairDepth_TexelSize", new Vector4(1f / 1024, 1f / 1024, 1024, 1024));
        commands.SetGlobalFloat("_StudyHairShadowReady", 1);
        // Runs the buffer immediately, before this camera draws, so the globals are in place for
        // its frame.
        context.ExecuteCommandBuffer(commands);
        commands.Clear();
        renderedFrames++;
    }
}
