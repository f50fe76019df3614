/*
 * Shows a skinned character with swappable sets of materials so that shading variants can be
 * compared, either interactively from the keyboard or, when command-line flags are given, as an
 * unattended capture that renders fixed shots to PNG files, writes a report and quits. Start reads
 * the flags, checks each material array against the mesh's submesh count, builds copies of the
 * outline materials with outlines off, and in capture mode points the camera at an offscreen
 * texture and starts the capture coroutine. Each shot sets mode and framing, calls PrepareShot to
 * apply and verify the materials, waits warm frames while EnsureRendered confirms the camera drew,
 * then calls SaveShot to read back and write the image. An error list filled by the log hook,
 * frame counters driven by endCameraRendering, and the shots text are shared state, and every
 * failure ends in Fail.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

public sealed class StudyRealToonViewer : MonoBehaviour
{
    /// <summary>
    /// Every material array here must hold exactly one non-null, supported material per submesh of
    /// the actor's mesh, in submesh order, because it is assigned whole to sharedMaterials.
    /// </summary>
    public Material[] baseline;
    public Material[] realtoon;
    public Material[] faceVariant;
    public Material[] outlinePrevious;
    public Material[] lightingPrevious;
    public Material[] lightingHair;
    public Material[] refinementPrevious;
    /// <summary>
    /// Runtime copies of outlinePrevious with the outline switched off; this component creates
    /// them, so it destroys them in SelectActor and OnDestroy.
    /// </summary>
    Material[] outlineOff;
    /// <summary>
    /// Update and SelectActor keep at most one of these three flags true; CurrentMaterials and
    /// ModeName test them in the order refinement, lighting, outline.
    /// </summary>
    bool outlineComparison;
    bool lightingComparison;
    bool refinementComparison;
    public SkinnedMeshRenderer actor;
    public Transform head;
    public StudyAyakaFace face;
    public Camera viewCamera;
    /// <summary>
    /// World point the camera orbits and looks at; PositionCamera lowers it by 0.35 for medium
    /// framing.
    /// </summary>
    public Vector3 target;
    public bool medium;
    public float angle;
    public string characterName = "AYAKA";
    public string sourceCredits = "miHoYo / Model Author";
    /// <summary>
    /// Selects one of three material sets (0, 1 or 2); Apply clamps it into that range before it is
    /// used as an index.
    /// </summary>
    public int mode = 2;

    /// <summary>
    /// The capture texture and the ReadPixels rectangle both use these dimensions, so both change
    /// together.
    /// </summary>
    const int Width = 2560;
    const int Height = 1440;
    /// <summary>
    /// Frames rendered between setting up a shot and reading it back.
    /// </summary>
    const int WarmFrames = 45;
    /// <summary>
    /// Indexed by mode for file names and blank-render messages when no comparison is active;
    /// Labels gives the matching on-screen text.
    /// </summary>
    static readonly string[] Names = { "liltoon", "realtoon", "adjusted" };
    static readonly string[] Labels = { "lilToon baseline", "RealToon baseline", "RealToon tuned" };
    /// <summary>
    /// Shader property that receives the head bone's world position each frame through the
    /// renderer's property block.
    /// </summary>
    static readonly int HeadOriginId = Shader.PropertyToID("_XYZPosition");
    bool capture;
    bool record;
    bool recordBefore;
    /// <summary>
    /// True only while EnsureRendered calls Render itself, so that Rendered can tell forced frames
    /// from normal ones.
    /// </summary>
    bool renderingExplicit;
    bool finishing;
    bool oldDynamicResolution;
    bool expressionStudy;
    bool modelStudy;
    Quaternion restingHead;
    bool animateHead;
    float headTime;
    /// <summary>
    /// Frame number of the last endCameraRendering seen for viewCamera; -1 matches no frame until
    /// the first render.
    /// </summary>
    int lastRendered = -1;
    /// <summary>
    /// Counts of forced and normal renders of viewCamera; CaptureShots records the change in each
    /// per shot and Finish reports the totals.
    /// </summary>
    int explicitFrames;
    int automaticFrames;
    int saved;
    string outputPath;
    Mesh sourceMesh;
    MaterialPropertyBlock headBlock;
    RenderTexture rt;
    RenderTexture previousTarget;
    readonly List<string> errors = new List<string>();
    /// <summary>
    /// Per-shot lines collected during capture and appended to the report by Finish.
    /// </summary>
    readonly StringBuilder shots = new StringBuilder();

    void Start()
    {
        // Each flag counts only as an exact match of a whole argument, and only the capture
        // directory takes a value.
        var arguments = Environment.GetCommandLineArgs();
        expressionStudy = Array.IndexOf(arguments, "--realtoon-expression-study") >= 0;
        modelStudy = Array.IndexOf(arguments, "--realtoon-model-study") >= 0;
        refinementComparison = Array.IndexOf(arguments, "--realtoon-refinement-study") >= 0;
        record = Array.IndexOf(arguments, "--realtoon-record") >= 0;
        // Recording the earlier motion needs the lighting materials, so it forces the lighting
        // comparison, which then turns off the outline comparison.
        recordBefore = record && Array.IndexOf(arguments, "--realtoon-motion-before") >= 0;
        capture = record || Array.IndexOf(arguments, "--realtoon-capture") >= 0;
        outlineComparison = Array.IndexOf(arguments, "--realtoon-outline-study") >= 0;
        lightingComparison = Array.IndexOf(arguments, "--realtoon-lighting-study") >= 0;
        if (recordBefore) lightingComparison = true;
        if (lightingComparison) outlineComparison = false;
        // Both hooks are static events and are removed again in OnDestroy; the log hook catches
        // errors from any source so that captures can be failed.
        Application.logMessageReceived += Logged;
        RenderPipelineManager.endCameraRendering += Rendered;
        try
        {
            if (capture)
            {
                int directory = Array.IndexOf(arguments, "--realtoon-capture-dir");
                // The directory flag is rejected when no value follows it or when the next
                // argument is another flag, for example "--realtoon-capture-dir
                // --realtoon-record".
                if (directory >= 0 && (directory + 1 >= arguments.Length ||
                                       arguments[directory + 1].StartsWith("--")))
                {
                    throw new Exception("Missing --realtoon-capture-dir value");
                }
                outputPath = directory >= 0 ? arguments[directory + 1] :
                    Path.Combine(Application.dataPath, "../RealToonCaptures");
                Directory.CreateDirectory(outputPath);
            }
            if (actor == null || actor.sharedMesh == null || viewCamera == null || head == null)
            {
                throw new Exception("Actor, mesh, camera and head are required");
            }
            sourceMesh = actor.sharedMesh;
            // The resting pose is the base for head animation and is restored on reset, on actor
            // swap and after motion capture.
            restingHead = head.localRotation;
            // In capture mode the face is set for manual control and left inactive; interactively
            // it starts active.
            if (face != null) { face.Initialize(); face.manual = capture; face.active = !capture; }
            // Runs after sourceMesh is set, because the check compares each array's length with
            // that mesh's submesh count.
            ValidateMaterials(baseline, "baseline");
            ValidateMaterials(realtoon, "realtoon");
            ValidateMaterials(faceVariant, "faceVariant");
            ValidateMaterials(outlinePrevious, "outlinePrevious");
            ValidateMaterials(lightingPrevious, "lightingPrevious");
            ValidateMaterials(lightingHair, "lightingHair");
            outlineOff = new Material[outlinePrevious.Length];
            for (int i = 0; i < outlineOff.Length; i++)
            {
                // A new Material copies the source's settings, so only the outline pass, float and
                // keyword differ from outlinePrevious.
                outlineOff[i] = new Material(outlinePrevious[i]);
                outlineOff[i].SetShaderPassEnabled("SRPDefaultUnlit", false);
                outlineOff[i].SetFloat("_N_F_O", 0);
                outlineOff[i].DisableKeyword("N_F_O_ON");
            }
            actor.gameObject.SetActive(true);
            actor.enabled = true;
            // Keeps skinning bounds current so the actor is not culled while the head turns and
            // the camera orbits.
            actor.updateWhenOffscreen = true;
            viewCamera.gameObject.SetActive(true);
            viewCamera.enabled = true;
            Apply();
            if (capture)
            {
                previousTarget = viewCamera.targetTexture;
                oldDynamicResolution = viewCamera.allowDynamicResolution;
                // A fixed 2560x1440 target with a 24-bit depth buffer and no dynamic scaling, so
                // the full rectangle read in SaveShot always matches what was rendered.
                rt = new RenderTexture(Width, Height, 24, RenderTextureFormat.ARGB32)
                { useDynamicScale = false };
                if (!rt.Create()) throw new Exception("Capture RenderTexture creation failed");
                viewCamera.targetTexture = rt;
                viewCamera.allowDynamicResolution = false;
                // A fixed capture rate makes time advance by 1/30 s per frame, whatever the real
                // frame time.
                if (record) Time.captureFramerate = 30;
                StartCoroutine(CaptureSettled());
            }
        }
        catch (Exception ex) { Fail(ex.ToString()); }
    }

    /// <summary>
    /// Throws on the first bad array or slot; callers catch the exception and pass it to Fail.
    /// </summary>
    void ValidateMaterials(Material[] materials, string label)
    {
        if (materials == null || materials.Length != sourceMesh.subMeshCount)
            throw new Exception(label + " material count must equal submesh count " + sourceMesh.subMeshCount);
        for (int i = 0; i < materials.Length; i++)
            if (materials[i] == null || materials[i].shader == null || !materials[i].shader.isSupported)
                throw new Exception(label + " slot " + i + " has a missing or unsupported material/shader");
    }

    Material[] CurrentMaterials()
    {
        // Maps the active comparison and mode to a material array; in the refinement comparison
        // both modes 1 and 2 show faceVariant.
        if (refinementComparison)
            return mode == 0 ? refinementPrevious : faceVariant;
        if (lightingComparison)
            return mode == 0 ? lightingPrevious : mode == 1 ? lightingHair : faceVariant;
        if (outlineComparison)
            return mode == 0 ? outlineOff : mode == 1 ? outlinePrevious : lightingPrevious;
        return mode == 0 ? baseline : mode == 1 ? realtoon : faceVariant;
    }

    /// <summary>
    /// Gives the label used in default file names and the GUI; it follows the same precedence as
    /// CurrentMaterials.
    /// </summary>
    string ModeName()
    {
        if (refinementComparison) return mode == 0 ? "refinementBefore" :
            mode == 1 ? "refinementAfter2" : "refinementAfter";
        if (lightingComparison) return mode == 0 ? "lightingBefore" :
            mode == 1 ? "lightingHair" : "lightingAfter";
        return outlineComparison ? (mode == 0 ? "outlineOff" : mode == 1 ?
            "outlineBefore" : "outlineAfter") : Names[mode];
    }

    public void Apply()
    {
        // Clamping here keeps later Names[mode] and Labels lookups in range after any external
        // change to mode.
        mode = Mathf.Clamp(mode, 0, 2);
        actor.sharedMaterials = CurrentMaterials();
        UpdateHeadOrigin();
        PositionCamera();
        // Resetting camera history stops temporal effects from blending frames drawn with the
        // previous materials or framing.
        viewCamera.GetUniversalAdditionalCameraData().resetHistory = true;
    }

/// <summary>
/// Swaps in another character profile: the old head is put back to rest, every material set and
/// part is taken from the profile, all comparisons end, and the outline-off copies are rebuilt from
/// the new outline array if they already existed.
/// </summary>
public void SelectActor(StudyCharacterSwap.Profile p)
{
    if (head != null && sourceMesh != null) head.localRotation=restingHead;
    actor=p.actor; head=p.head; face=p.face; characterName=p.name; sourceCredits=p.credits;
    sourceMesh=actor.sharedMesh; restingHead=head.localRotation;
    animateHead=false; headTime=0;
    baseline=p.baseline; realtoon=p.common; faceVariant=p.tuned;
    outlinePrevious=p.outline; lightingPrevious=p.lightBefore; lightingHair=p.lightHair;
    refinementPrevious=p.refinement; outlineComparison=lightingComparison=refinementComparison=false;
    // The old copies are destroyed before new ones are made from the profile's outline materials,
    // so none are left behind.
    if(outlineOff!=null){foreach(var material in outlineOff) if(material!=null) Destroy(material);
        outlineOff=new Material[outlinePrevious.Length];
        for(int i=0;i<outlineOff.Length;i++){outlineOff[i]=new Material(outlinePrevious[i]);
            outlineOff[i].SetShaderPassEnabled("SRPDefaultUnlit", false);
            outlineOff[i].SetFloat("_N_F_O", 0); outlineOff[i].DisableKeyword("N_F_O_ON");}}
    // Only the three main sets are checked here, before Apply assigns the current one.
    ValidateMaterials(baseline,"selected baseline");ValidateMaterials(realtoon,"selected common");
    ValidateMaterials(faceVariant,"selected tuned");Apply();
}

    void PositionCamera()
    {
        // Close framing sits 1.25 m out and 0.02 m up with a 30° view; medium sits 2.8 m out and
        // 0.05 m up, centred 0.35 m lower, with a 36° view. At angle 90 the offset (0, 0.02, 1.25)
        // turns to (1.25, 0.02, 0), so the camera looks along the −X axis.
        Vector3 center = target + (medium ? Vector3.down * 0.35f : Vector3.zero);
        viewCamera.transform.position = center + Quaternion.Euler(0, angle, 0) *
                                        new Vector3(0, medium ? 0.05f : 0.02f, medium ? 2.8f : 1.25f);
        viewCamera.transform.LookAt(center);
        viewCamera.fieldOfView = medium ? 36 : 30;
    }

    public void UpdateHeadOrigin()
    {
        if (actor == null || head == null) return;
        if (headBlock == null) headBlock = new MaterialPropertyBlock();
        // Reading the renderer's current block first keeps any other per-renderer values, so that
        // only the head origin changes.
        actor.GetPropertyBlock(headBlock);
        Vector3 origin = head.position;
        // The w component is fixed at 0; only the head's world position is passed.
        headBlock.SetVector(HeadOriginId, new Vector4(origin.x,origin.y,origin.z,0));
        actor.SetPropertyBlock(headBlock);
    }

    void LateUpdate()
    {
        // Interactive head swing with a 4-second period: yaw reaches ±22° once per cycle and pitch
        // ±5° twice. At headTime 1 s the phase is π/2, giving yaw 22° and pitch 5·sin(π) = 0.
        // Capture mode leaves the head to the motion coroutine.
        if (animateHead && !capture && head != null)
        {
            headTime += Time.deltaTime;
            const float period=4;
            float radians=headTime*Mathf.PI*2/period;
            head.localRotation=restingHead*Quaternion.Euler(
                5*Mathf.Sin(radians*2),22*Mathf.Sin(radians),0);
        }
        // Runs every frame, after any head rotation, so the shader receives this frame's head
        // position.
        UpdateHeadOrigin();
    }

    void Update()
    {
        // During capture or after a failure, the keyboard is ignored so nothing alters the shots
        // or the stopped state.
        if (capture || finishing) return;
        var keyboard = Keyboard.current;
        if (keyboard == null) return;
        bool changed = false;
        if (keyboard.digit1Key.wasPressedThisFrame) { mode = 0; changed = true; }
        if (keyboard.digit2Key.wasPressedThisFrame) { mode = 1; changed = true; }
        if (keyboard.digit3Key.wasPressedThisFrame) { mode = 2; changed = true; }
        if (keyboard.fKey.wasPressedThisFrame) { medium = !medium; changed = true; }
        // Each comparison key toggles its own comparison, clears the other two and returns to mode
        // 2, so the three flags stay mutually exclusive.
        if (keyboard.oKey.wasPressedThisFrame)
        {
            outlineComparison = !outlineComparison;
            lightingComparison = refinementComparison = false;
            mode = 2; changed = true;
        }
        if (keyboard.lKey.wasPressedThisFrame)
        {
            lightingComparison = !lightingComparison;
            outlineComparison = refinementComparison = false;
            mode = 2; changed = true;
        }
        if (keyboard.vKey.wasPressedThisFrame)
        {
            refinementComparison = !refinementComparison;
            lightingComparison = outlineComparison = false;
            mode = 2; changed = true;
        }
        // Head animation and the expression toggle leave changed unset; LateUpdate still moves the
        // head origin each frame.
        if (keyboard.hKey.wasPressedThisFrame)
        {
            animateHead = !animateHead;
            headTime = 0;
            head.localRotation = restingHead;
        }
        if (keyboard.eKey.wasPressedThisFrame && face != null) face.Toggle();
        // The orbit turns at 45° per second of unscaled time, so it works the same whatever the
        // time scale.
        if (keyboard.leftArrowKey.isPressed) { angle -= 45 * Time.unscaledDeltaTime; changed = true; }
        if (keyboard.rightArrowKey.isPressed) { angle += 45 * Time.unscaledDeltaTime; changed = true; }
        if (keyboard.rKey.wasPressedThisFrame)
        {
            mode = 2; angle = 0; medium = false; animateHead = false;
            head.localRotation = restingHead; changed = true;
        }
        if (keyboard.escapeKey.wasPressedThisFrame) Application.Quit();
        // Materials and camera are applied once per frame, however many keys changed.
        if (changed) Apply();
    }

    void OnGUI()
    {
        if (capture) return;
        GUI.Box(new Rect(16, 16, 990, 110), "");
        // Comparison modes show the ModeName string; otherwise mode indexes Labels.
        GUI.Label(new Rect(30, 26, 960, 24), characterName + " — " +
            ((refinementComparison || outlineComparison || lightingComparison) ?
            ModeName() : Labels[Mathf.Clamp(mode, 0, 2)]));
        GUI.Label(new Rect(30, 51, 960, 22), refinementComparison ?
            "Latest refinement: 1 Previous   3 Current" :
            lightingComparison ?
            "Lighting comparison: 1 Before   2 Hair planes   3 Hair + rim" :
            outlineComparison ?
            "Outline comparison: 1 Off   2 Before   3 After" :
            "Shader comparison: 1 lilToon   2 RealToon   3 Tuned");
        GUI.Label(new Rect(30, 74, 960, 22), "E expressions " +
            (face != null && face.active ? "ON" : "OFF") +
            "   V latest   L lighting   O outline   F framing   H head   Arrows orbit   R reset");
        GUI.Label(new Rect(30, 97, 960, 22),
            (GetComponent<StudyCharacterSwap>() ? "M switch model · 2 shared role preset · " : "") +
            "Source: " + sourceCredits + " · Local study");
    }

    IEnumerator CaptureSettled()
    {
        // Lets the scene settle for 120 rendered frames, stopping early if the camera fails to
        // render or any error has been logged.
        for (int i = 0; i < 120; i++)
        {
            yield return new WaitForEndOfFrame();
            if (!EnsureRendered()) yield break;
            if (errors.Count > 0) { Fail("Runtime errors during scene warmup"); yield break; }
        }
        // The model study takes priority over the expression study, and record chooses motion
        // frames over still shots within each kind.
        yield return modelStudy ? CaptureModels() : expressionStudy ?
            (record ? CaptureExpressionsMotion() : CaptureExpressionsShots()) :
            (record ? CaptureMotion() : CaptureShots());
    }

    IEnumerator CaptureModels()
    {
        var swap = GetComponent<StudyCharacterSwap>();
        if (swap == null) { Fail("Model comparison profiles missing"); yield break; }
        // 2 models × 3 shots × 2 presets gives the 12 images Finish expects; only modes 1 and 2
        // are captured here.
        for (int model = 0; model < 2; model++)
        {
            swap.Select(model);
            face.ResetPose();
            for (int shot = 0; shot < 3; shot++)
            {
                for (int preset = 1; preset <= 2; preset++)
                {
                    mode = preset;
                    // Shot 0 is close and frontal, shot 1 is close at 35°, and shot 2 is medium
                    // and frontal.
                    medium = shot == 2;
                    angle = shot == 1 ? 35 : 0;
                    if (!PrepareShot()) yield break;
                    for (int warm = 0; warm < WarmFrames; warm++)
                    {
                        yield return new WaitForEndOfFrame();
                        if (!EnsureRendered()) yield break;
                    }
                    if (errors.Count > 0) { Fail("Model comparison runtime error"); yield break; }
                    // The file name is built from the model index, the preset and the shot number.
                    if (!SaveShot(shot, 0, 0, ((model == 0 ? "ayaka" : "changli") + "_" +
                        (preset == 1 ? "common" : "tuned") + "_" + shot + ".png"))) yield break;
                    shots.AppendLine(characterName + " mesh=" + sourceMesh.name + " vertices=" +
                        sourceMesh.vertexCount + " " + face.Audit());
                }
            }
        }
        Finish(true);
    }

    IEnumerator CaptureExpressionsShots()
    {
        string[] states = { "Neutral", "Relaxed", "Listening", "Happy",
                            "Blink", "HappyBlink", "GazeLeft", "GazeRight" };
        // Eight poses in each of two views (0° and 30°) give the 16 images Finish expects for the
        // expression stills.
        for (int view = 0; view < 2; view++)
            for (int state = 0; state < states.Length; state++)
            {
                mode = 2; medium = false; angle = view == 0 ? 0 : 30;
                if (!PrepareShot()) yield break;
                // The state index sets the pose: states 1, 2 and 3 or 5 give the first argument 0,
                // 1 and 2 (otherwise −1), states 4 and 5 give the second argument 1, and states 6
                // and 7 give the third argument −7 and 7.
                face.SetPose(state == 1 ? 0 : state == 2 ? 1 :
                    state == 3 || state == 5 ? 2 : -1,
                    state == 4 || state == 5 ? 1 : 0,
                    state == 6 ? -7 : state == 7 ? 7 : 0, 0, 1);
                for (int warm = 0; warm < WarmFrames; warm++)
                {
                    yield return new WaitForEndOfFrame();
                    if (!EnsureRendered()) yield break;
                }
                if (errors.Count > 0) { Fail("Expression pose render error"); yield break; }
                if (!SaveShot(state, 0, 0, "face_" + states[state] + "_" + view + ".png")) yield break;
                shots.AppendLine(face.Audit());
            }
        face.ResetPose();
        Finish(true);
    }

    IEnumerator CaptureExpressionsMotion()
    {
        mode = 2; medium = false; angle = 0;
        if (!PrepareShot()) yield break;
        for (int warm = 0; warm < WarmFrames; warm++)
        {
            yield return new WaitForEndOfFrame();
            if (!EnsureRendered()) yield break;
        }
        // 360 frames sampled at frame/30 seconds cover 12 seconds of face animation, one PNG per
        // frame.
        for (int frame = 0; frame < 360; frame++)
        {
            face.Sample(frame / 30f);
            yield return new WaitForEndOfFrame();
            if (!EnsureRendered()) yield break;
            if (errors.Count > 0) { Fail("Expression animation render error"); yield break; }
            if (!SaveShot(frame, 0, 0, "frame_" + frame.ToString("D4") + ".png")) yield break;
            shots.AppendLine(face.Audit() + " blink=" + face.Blink);
        }
        face.ResetPose();
        Finish(true);
    }

    IEnumerator CaptureShots()
    {
        for (int shot = 0; shot < 3; shot++)
            for (int materialMode = 0; materialMode < 3; materialMode++)
            {
                medium = shot == 2;
                angle = shot == 1 ? 35 : 0;
                mode = materialMode;
                if (!PrepareShot()) yield break;
                // Counter values before warm-up, so the shot records only the forced and normal
                // renders of its own frames.
                int explicitBefore = explicitFrames;
                int automaticBefore = automaticFrames;
                for (int frame = 0; frame < WarmFrames; frame++)
                {
                    yield return new WaitForEndOfFrame();
                    if (!EnsureRendered()) yield break;
                    if (errors.Count > 0)
                    {
                        Fail("Runtime errors occurred while warming capture");
                        yield break;
                    }
                }
                if (!SaveShot(shot, explicitFrames - explicitBefore,
                              automaticFrames - automaticBefore)) yield break;
            }
        if (errors.Count > 0) { Fail("Runtime errors occurred during capture"); yield break; }
        Finish(true);
    }

    IEnumerator CaptureMotion()
    {
        // The earlier-motion run uses mode 0 of the lighting comparison forced in Start; otherwise
        // the tuned mode 2.
        mode = recordBefore ? 0 : 2; medium = false; angle = 0;
        head.localRotation=restingHead;
        if (!PrepareShot()) yield break;
        for (int i = 0; i < WarmFrames; i++) { yield return new WaitForEndOfFrame(); if (!EnsureRendered()) yield break; }
        // 240 frames at 30 fps: during the first 120 frames the head swings, and during the last
        // 120 it rests while the camera orbits ±35°. Frame 150 has phase (30/120)·2π = π/2, so the
        // camera yaw is 35°.
        const int frames=240, period=120;
        for (int frame=0; frame<frames; frame++)
        {
            float phase=(frame%period)/120f*Mathf.PI*2;
            head.localRotation=frame<period?restingHead*Quaternion.Euler(
                5*Mathf.Sin(phase*2),22*Mathf.Sin(phase),0):restingHead;
            angle=frame<period?0:35*Mathf.Sin(phase);
            // Camera and head origin are set here by hand because Update and the LateUpdate head
            // animation are skipped during capture.
            PositionCamera(); UpdateHeadOrigin();
            yield return new WaitForEndOfFrame();
            if (!EnsureRendered()) yield break;
            if (errors.Count > 0) { Fail("Runtime errors during motion capture"); yield break; }
            if (!SaveShot(frame, 0, 0, "frame_" + frame.ToString("D4") + ".png")) yield break;
            shots.AppendLine("  headLocal=" + head.localRotation.ToString("R") +
                " cameraYaw=" + angle.ToString("R"));
        }
        head.localRotation=restingHead;
        Finish(true);
    }

    /// <summary>
    /// Reapplies the current set, then reads sharedMaterials back and compares each slot with
    /// CurrentMaterials, so any change of mesh, renderer state or binding stops the capture.
    /// </summary>
    bool PrepareShot()
    {
        try
        {
            if (!actor.enabled || !actor.gameObject.activeInHierarchy ||
                actor.sharedMesh != sourceMesh)
                throw new Exception("Native SMR was disabled or its source mesh was substituted");
            Apply();
            var currentBindings = actor.sharedMaterials;
            var expectedBindings = CurrentMaterials();
            if (currentBindings.Length != expectedBindings.Length)
                throw new Exception("Material binding count mismatch");
            for (int i = 0; i < currentBindings.Length; i++)
                if (currentBindings[i] != expectedBindings[i])
                    throw new Exception("Material binding mismatch at slot " + i);
            return true;
        }
        catch (Exception ex) { Fail(ex.ToString()); return false; }
    }

    /// <summary>
    /// Called after each end-of-frame wait: if viewCamera did not render this frame, a render is
    /// forced and counted, and the frame still has to raise endCameraRendering or the capture
    /// fails.
    /// </summary>
    bool EnsureRendered()
    {
        try
        {
            if (lastRendered != Time.frameCount)
            {
                renderingExplicit = true;
                try { viewCamera.Render(); explicitFrames++; }
                finally { renderingExplicit = false; }
            }
            if (lastRendered != Time.frameCount)
                throw new Exception("No endCameraRendering event for capture frame " + Time.frameCount);
            return true;
        }
        catch (Exception ex) { Fail(ex.ToString()); return false; }
    }

    /// <summary>
    /// Reads the offscreen target into a texture, rejects near-uniform images, writes the PNG and
    /// records a report line; the previous active texture is restored and the texture destroyed
    /// whether or not this succeeds.
    /// </summary>
    bool SaveShot(int shot, int explicitCount, int automaticCount, string overrideName = null)
    {
        var previous = RenderTexture.active;
        Texture2D image = null;
        try
        {
            if (actor.sharedMesh != sourceMesh) throw new Exception("Mesh changed during capture");
            RenderTexture.active = rt;
            image = new Texture2D(Width, Height, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, Width, Height), 0, 0);
            image.Apply();
            // RGB24 raw data holds three bytes per pixel in R, G, B order.
            var data = image.GetRawTextureData<byte>();
            int min = 255, max = 0;
            for (int i = 0; i + 2 < data.Length; i += 753)
            {
                // The weights 77, 150 and 29 add to 256, so the shift by 8 gives a 0–255
                // brightness; pure white gives (77 + 150 + 29)·255 >> 8 = 255.
                int luma = (77 * data[i] + 150 * data[i + 1] + 29 * data[i + 2]) >> 8;
                min = Math.Min(min, luma); max = Math.Max(max, luma);
            }
            // A sampled brightness spread below 10 counts as a blank frame, such as a render left
            // at a single clear colour.
            if (max - min < 10) throw new Exception("Blank render " + Names[mode] + " / " + shot);
            // With no override the name is ModeName plus the shot, for example "realtoon_1.png"
            // for mode 1, shot 1, with no comparison active.
            string file = overrideName ?? (ModeName() + "_" + shot + ".png");
            File.WriteAllBytes(Path.Combine(outputPath, file), image.EncodeToPNG());
            shots.AppendLine(file + " nonblank=True luminanceRange=" + (max - min) +
                " warmFrames=" + (record ? 0 : WarmFrames) +
                " explicit=" + explicitCount + " automatic=" + automaticCount +
                " frame=" + Time.frameCount);
            saved++;
            return true;
        }
        catch (Exception ex) { Fail(ex.ToString()); return false; }
        finally
        {
            RenderTexture.active = previous;
            if (image != null) Destroy(image);
        }
    }

    /// <summary>
    /// Runs for every camera the pipeline renders; only viewCamera frames count, and forced ones
    /// are excluded from the normal count.
    /// </summary>
    void Rendered(ScriptableRenderContext context, Camera cam)
    {
        if (cam != viewCamera) return;
        lastRendered = Time.frameCount;
        if (!renderingExplicit) automaticFrames++;
    }

    void Logged(string message, string stack, LogType type)
    {
        // Errors, exceptions and asserts are kept with their stack traces; Fail's own LogError
        // also arrives here, so the report lists the failure message.
        if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
            errors.Add(type + ": " + message + (string.IsNullOrEmpty(stack) ? "" : "\n" + stack));
    }

    /// <summary>
    /// The first failure wins: capture mode writes the report and quits with code 1, while
    /// interactive mode disables the component and keeps it off through finishing.
    /// </summary>
    void Fail(string message)
    {
        if (finishing) return;
        Debug.LogError("STUDY_REALTOON_CAPTURE_FAILED " + message);
        if (capture) Finish(false);
        else { finishing = true; enabled = false; }
    }

    /// <summary>
    /// Writes one line per slot with the material and shader names, printing "null" for empty slots
    /// or an empty shader.
    /// </summary>
    void AppendMaterials(StringBuilder report, string label, Material[] materials)
    {
        report.AppendLine(label + " shaders:");
        if (materials == null) { report.AppendLine("  missing array"); return; }
        for (int i = 0; i < materials.Length; i++)
        {
            var material = materials[i];
            report.AppendLine("  " + i + ": " + (material ? material.name : "null") +
                " | " + (material && material.shader ? material.shader.name : "null"));
        }
    }

    void Finish(bool success)
    {
        // The guard stops a second Finish, for example one reached from Fail while a report is
        // being written.
        if (finishing) return;
        finishing = true;
        try
        {
            var report = new StringBuilder();
            // The expected count follows the capture path: 12 for models, 360 or 16 for
            // expressions, and 240 or 9 for motion or stills.
            report.AppendLine("Success=" + success + " saved=" + saved +
                " expected=" + (modelStudy ? 12 : expressionStudy ? (record ? 360 : 16) :
                                (record ? 240 : 9)) + " errors=" + errors.Count);
            report.AppendLine("Resolution=2560x1440; shared Water lights/post; scene startup warmup=120; " +
                (expressionStudy ?
                    "PMX native blendshapes and eye bones; 8 poses x2 views or 360 samples at30fps" :
                    record ?
                    "30 fps / 240 samples; head bone yaw +/-22 pitch +/-5, then camera orbit +/-35; pose warm frames=45; no physics or morph animation" :
                    "static pose; warm rendered frames per shot=45"));
            // Checks again at the end that the same renderer and mesh are still in use.
            report.AppendLine("nativeSMR=" + (actor != null && sourceMesh != null &&
                actor.enabled && actor.gameObject.activeInHierarchy &&
                actor.sharedMesh == sourceMesh) + " mesh=" + (sourceMesh ?
                sourceMesh.name : "null") + "; no BakeMesh or mesh substitution in this component");
            report.AppendLine("Head center=" + (head ? head.position.ToString("R") : "missing") +
                "; _XYZPosition updated through renderer MPB");
            report.AppendLine("Explicit frames=" + explicitFrames +
                " automatic frames=" + automaticFrames);
            report.AppendLine("OutlineComparison=" + outlineComparison +
                "; separate outline-weight mesh; source geometry unchanged");
            report.AppendLine("LightingComparison=" + lightingComparison +
                "; MotionBefore=" + recordBefore);
            report.AppendLine("Graphics " + SystemInfo.graphicsDeviceType + " / " + SystemInfo.graphicsDeviceName);
            AppendMaterials(report, "liltoon", baseline);
            AppendMaterials(report, "realtoon", realtoon);
            AppendMaterials(report, "adjusted", faceVariant);
            if (outlineComparison)
            {
                AppendMaterials(report, "outlineOff", outlineOff);
                AppendMaterials(report, "outlineBefore", outlinePrevious);
            }
            if (lightingComparison)
            {
                AppendMaterials(report, "lightingBefore", lightingPrevious);
                AppendMaterials(report, "lightingHair", lightingHair);
            }
            report.Append(shots);
            foreach (string error in errors) report.AppendLine(error);
            // The report is written only when capture set an output folder; a failed run also
            // writes a copy named FAILED.txt.
            if (!string.IsNullOrEmpty(outputPath))
            {
                File.WriteAllText(Path.Combine(outputPath, "runtime-report.txt"), report.ToString());
                if (!success) File.WriteAllText(Path.Combine(outputPath, "FAILED.txt"), report.ToString());
            }
            Debug.Log(success ? "STUDY_REALTOON_CAPTURED " + saved :
                                "STUDY_REALTOON_CAPTURE_FAILED_REPORT");
        }
        catch (Exception ex) { Debug.LogError("Cannot write RealToon capture report: " + ex); success = false; }
        // The exit code is 0 only on success, so a calling script can check the result.
        Application.Quit(success ? 0 : 1);
    }

    void OnDestroy()
    {
        // The static events must be removed, or the pipeline and the log would keep calling into a
        // destroyed component.
        Application.logMessageReceived -= Logged;
        RenderPipelineManager.endCameraRendering -= Rendered;
        if(outlineOff!=null) foreach(var material in outlineOff) if(material!=null) Destroy(material);
        if (rt != null)
        {
            if (viewCamera != null)
            {
                // The camera's earlier target is restored only if it still uses this component's
                // texture, and the texture is released before it is destroyed.
                if (viewCamera.targetTexture == rt) viewCamera.targetTexture = previousTarget;
                viewCamera.allowDynamicResolution = oldDynamicResolution;
            }
            rt.Release(); Destroy(rt);
        }
    }
}
