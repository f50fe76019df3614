/*
 * Drives a character viewer: it orbits a camera around an actor, swaps each renderer between
 * original and study materials, and exposes live material sliders through IMGUI plus keyboard and
 * mouse input. Start clones the study materials into runtime copies and snapshots their tuning
 * values for the reset button. When launched with --study-record, --study-motion or --study-smoke,
 * Start also redirects the camera into an offscreen render texture. Frame runs every LateUpdate
 * and rescales the hair outline width from camera distance, so shot, orbit and zoom changes feed
 * straight into the hair material. A capture render happens at most once per frame, either by the
 * camera itself (seen through endCameraRendering) or by an explicit Render call. The Record and
 * Smoke coroutines read that texture back to PNG files, flag nearly blank images and quit with a
 * nonzero code on failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Execution order 100 runs this component's Update and LateUpdate after components at the default
/// order of 0 within each phase.
/// </summary>
[DefaultExecutionOrder(100)]
public sealed class StudyViewer : MonoBehaviour
{
    public Transform actor;
    public Animator animator;
    public Camera viewCamera;
    public Light bounce;
    /// <summary>
    /// Each entry pairs a renderer with its original and study material arrays, and optionally
    /// meshes; Start replaces every study array with runtime copies.
    /// </summary>
    public StudyRendererMaterials[] materials;
    public bool automaticOrbit;
    public bool originalMaterials;
    public float orbitDegrees;
    public int shot;
    /// <summary>
    /// The values "body" and "camera" make Record isolate one kind of motion; any other value runs
    /// the combined sequence.
    /// </summary>
    [HideInInspector] public string motionCase;
    /// <summary>
    /// Blends between a fixed hair outline width (0) and full distance compensation (1);
    /// ApplyHairOutline clamps it to 0–1 again before use.
    /// </summary>
    [Range(0, 1)] public float hairOutlineCompensation;
    /// <summary>
    /// These two flags choose who renders into the capture texture: with either one true, an
    /// end-of-frame coroutine renders unless the camera already drew that frame; with both false,
    /// LateUpdate renders explicitly.
    /// </summary>
    [HideInInspector] public bool captureAfterSkinning = true;
    [HideInInspector] public bool captureCameraActive = true;
    /// <summary>
    /// The default 1600x900 passes SetCaptureSize: both sides are even and in range, and 1600×9 =
    /// 900×16 = 14400.
    /// </summary>
    [HideInInspector] public int captureWidth = 1600;
    [HideInInspector] public int captureHeight = 900;
    public bool showControls = true;
    public bool animate = true;
    public int idleIndex = 1;
    GUIStyle label;
    /// <summary>
    /// Zoom multiplier on the camera offset, kept in 0.65–1.8 by Update and reset to 1 by SetShot.
    /// </summary>
    float distanceScale = 1.0f;
    readonly List<Material> runtimeMaterials = new List<Material>();
    RenderTexture captureTarget;
    /// <summary>
    /// renderedFrame holds the Time.frameCount of the last capture render, and its start value of
    /// -1 lets the first frame render. The counters split renders into automatic camera draws and
    /// explicit Render calls, and both go into record.txt.
    /// </summary>
    int automaticCaptureCount, explicitCaptureCount, renderedFrame = -1;
    /// <summary>
    /// True only around viewCamera.Render, so CaptureCameraRendered can tell explicit renders from
    /// automatic ones.
    /// </summary>
    bool explicitCaptureInProgress;
    RenderTexture motionTarget;
    /// <summary>
    /// Set on a blank image or a missing motion capture; Record quits with code 1 and Smoke reports
    /// it in result.txt.
    /// </summary>
    bool captureFault;
    /// <summary>
    /// Order matters: indices 0 and 1 are read from and reset on the skin material, 2 to 4 on the
    /// hair material. Index 4 (outline width) goes through hairOutlineBase instead of the reset
    /// loop.
    /// </summary>
    readonly string[] studyProperties = {
        "_ShadowStrength", "_LightMinLimit", "_StudyHairHighlight",
        "_StudyHairSoftness", "_OutlineWidth"
    };
    Material skinControl;
    Material hairControl;
    Material clothControl;
    /// <summary>
    /// Uncompensated hair outline width; ApplyHairOutline writes the hair material's _OutlineWidth
    /// from this value, so edits go here.
    /// </summary>
    float hairOutlineBase;
    /// <summary>
    /// Ratio of the current view's projected size at the camera distance to the close-shot
    /// reference, clamped to 1–2.5 in Frame.
    /// </summary>
    float hairOutlineDistanceFactor = 1.0f;
    float initialHairOutlineCompensation;
    float initialHairMask;
    float initialHairShape;
    float initialClothShadowStrength;
    float initialSkinLightColour;
    float initialHairLightColour;
    const string headLightColourProperty = "_StudyLightColorPreservation";
    float[] initialStudyValues;
    /// <summary>
    /// The close shot's camera distance at zoom 1 (length of (0, 0.06, 1.2), about 1.2015) times
    /// the tangent of half its 30° field of view gives about 0.322. A view with the same product
    /// gets a distance factor of exactly 1.
    /// </summary>
    static readonly float hairOutlineReferenceProjection =
        new Vector3(0f, 0.06f, 1.2f).magnitude * Mathf.Tan(15f * Mathf.Deg2Rad);

    /// <summary>
    /// Start calls this again with the current fields before allocating textures, so values set
    /// directly on the fields are checked too.
    /// </summary>
    public void SetCaptureSize(int width, int height)
    {
        if (width < 640 || width > 3840 || height < 360 || height > 2160)
        {
            throw new ArgumentException(
                "Capture size must be between 640x360 and 3840x2160; received "
                + width + "x" + height);
        }
        // The aspect test compares width×9 with height×16 in integers: 1920x1080 gives 17280 on
        // both sides, while 1366x768 gives 12294 against 12288 and is rejected.
        if (width % 2 != 0 || height % 2 != 0 || width * 9 != height * 16)
        {
            throw new ArgumentException(
                "Capture width and height must be even and have a 16:9 aspect ratio; received "
                + width + "x" + height);
        }
        captureWidth = width;
        captureHeight = height;
    }

    void Start()
    {
        // Material changes belong to this disposable runtime scene, not project assets.
        Dictionary<Material, Material> copies = materials
            .SelectMany(r => r.study)
            .Where(m => m)
            .Distinct()
            .ToDictionary(m => m, m =>
            {
                // The copy keeps the source name because skinControl, hairControl and clothControl
                // are looked up by name afterwards.
                return new Material(m) { name = m.name };
            });
        runtimeMaterials.AddRange(copies.Values);
        foreach (StudyRendererMaterials item in materials)
        {
            item.study = item.study.Select(m => m ? copies[m] : null).ToArray();
        }
        if (animator)
        {
            animator.enabled = animate;
            animator.Play("movetest_WAIT0" + (idleIndex + 1), 0, 0);
        }
        StudyMaterialPreset.ApplyCommandLine(this);
        skinControl = runtimeMaterials.FirstOrDefault(m => m.name == "Study_P05_skin");
        hairControl = runtimeMaterials.FirstOrDefault(m => m.name == "Study_P05_hair_A");
        clothControl = runtimeMaterials.FirstOrDefault(m => m.name == "Study_P05_Astro_A");
        if (clothControl)
        {
            initialClothShadowStrength = clothControl.GetFloat("_ShadowStrength");
        }
        // These snapshots are taken after StudyMaterialPreset.ApplyCommandLine has run, so the
        // reset button restores whatever values stand at this point; indices 0–1 come from skin
        // and 2–4 from hair.
        initialStudyValues = studyProperties.Select((p, i) =>
            (i < 2 ? skinControl : hairControl).GetFloat(p)).ToArray();
        hairOutlineBase = initialStudyValues[4];
        // Also recorded after the preset step, so resetting restores the compensation in effect
        // when Start reached this point.
        initialHairOutlineCompensation = hairOutlineCompensation;
        initialHairMask = hairControl.GetFloat("_StudyHairBandMask");
        initialHairShape = hairControl.GetFloat("_StudyHairShapeStrength");
        initialSkinLightColour = skinControl.GetFloat(headLightColourProperty);
        initialHairLightColour = hairControl.GetFloat(headLightColourProperty);
        // The materials are applied and the camera framed before any capture is set up, which also
        // writes the first compensated outline width.
        ApplyMaterials();
        Frame();
        // Any one of the three flags enables capture; motion also allocates a motion-vector
        // target, record or motion runs Record, and smoke alone runs Smoke.
        bool record = Array.IndexOf(Environment.GetCommandLineArgs(),
            "--study-record") >= 0;
        bool motion = Array.IndexOf(Environment.GetCommandLineArgs(),
            "--study-motion") >= 0;
        bool smoke = Array.IndexOf(Environment.GetCommandLineArgs(),
            "--study-smoke") >= 0;
        UniversalAdditionalCameraData captureCamera =
            viewCamera.GetUniversalAdditionalCameraData();
        // Logs the camera's anti-aliasing and temporal settings once, so the capture conditions of
        // the run appear in the player log.
        Debug.Log("STUDY_CAMERA aa=" + captureCamera.antialiasing
            + " history=" + captureCamera.taaSettings.baseBlendFactor
            + " variance=" + captureCamera.taaSettings.varianceClampScale
            + " sharpen=" + captureCamera.taaSettings.contrastAdaptiveSharpening
            + " endOfFrameCapture=" + captureAfterSkinning
            + " hairOutlineCompensation=" + hairOutlineCompensation);
        if (record || smoke || motion)
        {
            // Re-checks the current size so an invalid one throws before any texture is created.
            SetCaptureSize(captureWidth, captureHeight);
            // Dynamic resolution is turned off on both camera and texture so every capture keeps
            // exactly captureWidth by captureHeight pixels.
            viewCamera.allowDynamicResolution = false;
            captureTarget = new RenderTexture(captureWidth, captureHeight, 24,
                RenderTextureFormat.ARGBHalf) { useDynamicScale = false };
            captureTarget.Create();
            viewCamera.targetTexture = captureTarget;
            // The camera stays disabled while the render callback is attached and is re-enabled
            // only if captureCameraActive; otherwise it draws only through RenderCaptureFrame's
            // explicit Render calls.
            viewCamera.enabled = false;
            viewCamera.depthTextureMode |= DepthTextureMode.Depth | DepthTextureMode.MotionVectors;
            RenderPipelineManager.endCameraRendering += CaptureCameraRendered;
            viewCamera.enabled = captureCameraActive;
            if (motion)
            {
                // Linear, depth-less target for motion vectors; it is registered with
                // StudyMotionVectorsFeature here and cleared from it in OnDestroy.
                motionTarget = new RenderTexture(captureWidth, captureHeight, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
                    { useDynamicScale = false };
                motionTarget.Create();
                StudyMotionVectorsFeature.SetTarget(viewCamera, motionTarget);
            }
            // With both flags false this coroutine is not started, and LateUpdate does the
            // explicit render instead.
            if (captureAfterSkinning || captureCameraActive)
            {
                StartCoroutine(RenderAtFrameEnd());
            }
            if (record || motion)
            {
                StartCoroutine(Record(motion));
            }
            else
            {
                StartCoroutine(Smoke());
            }
        }
    }

    void Update()
    {
        // Digits 1–4 map to shots 0–3, and A cycles idle 0→1→2→3→0 through modulo 4.
        Keyboard keyboard = Keyboard.current;
        if (keyboard != null)
        {
            if (keyboard.digit1Key.wasPressedThisFrame) SetShot(0);
            if (keyboard.digit2Key.wasPressedThisFrame) SetShot(1);
            if (keyboard.digit3Key.wasPressedThisFrame) SetShot(2);
            if (keyboard.digit4Key.wasPressedThisFrame) SetShot(3);
            if (keyboard.spaceKey.wasPressedThisFrame) SetAnimation(!animate);
            if (keyboard.bKey.wasPressedThisFrame) { originalMaterials = !originalMaterials; ApplyMaterials(); }
            if (keyboard.oKey.wasPressedThisFrame) automaticOrbit = !automaticOrbit;
            if (keyboard.aKey.wasPressedThisFrame) SetIdle((idleIndex + 1) % 4);
            if (keyboard.f1Key.wasPressedThisFrame) showControls = !showControls;
            if (keyboard.escapeKey.wasPressedThisFrame) Application.Quit();
        }
        Mouse mouse = Mouse.current;
        if (mouse != null)
        {
            // Right-drag turns 0.12° per pixel of horizontal mouse delta and switches the
            // automatic orbit off, so it does not overwrite the drag.
            if (mouse.rightButton.isPressed)
            {
                orbitDegrees += mouse.delta.ReadValue().x * 0.12f;
                automaticOrbit = false;
            }
            // Scrolling up lowers distanceScale and moves the camera closer; the clamp keeps it
            // between 0.65 and 1.8 times the shot's base distance.
            distanceScale = Mathf.Clamp(distanceScale -
                mouse.scroll.ReadValue().y * 0.00065f, 0.65f, 1.8f);
        }
        // Automatic orbit swings ±55° on a sine at 0.22 rad/s, one full cycle about every 28.6
        // seconds, replacing the angle each frame.
        if (automaticOrbit) orbitDegrees = Mathf.Sin(Time.time * 0.22f) * 55.0f;
        // Keeps the animator's enabled state matching animate every frame, including when animate
        // changes without SetAnimation.
        if (animator) animator.enabled = animate;
    }

    void LateUpdate()
    {
        // Framing runs after Update's input handling, so the pose used for this frame's render
        // reflects this frame's orbit and zoom.
        Frame();
        if (captureTarget && !captureAfterSkinning && !captureCameraActive)
        {
            RenderCaptureFrame();
        }
    }

    void RenderCaptureFrame()
    {
        // At most one capture render per frame: if the camera already drew this frame,
        // automatically or explicitly, that image is kept.
        if (!captureTarget || renderedFrame == Time.frameCount)
        {
            return;
        }
        // The finally block clears the flag even if Render throws, so later automatic renders are
        // still counted as automatic.
        explicitCaptureInProgress = true;
        try
        {
            viewCamera.Render();
            renderedFrame = Time.frameCount;
            ++explicitCaptureCount;
        }
        finally
        {
            explicitCaptureInProgress = false;
        }
    }

    /// <summary>
    /// Called for every camera through RenderPipelineManager.endCameraRendering; for the capture
    /// camera it marks the frame as rendered so RenderCaptureFrame will not draw it again.
    /// </summary>
    void CaptureCameraRendered(ScriptableRenderContext context, Camera renderedCamera)
    {
        if (renderedCamera != viewCamera || !captureTarget)
        {
            return;
        }
        renderedFrame = Time.frameCount;
        // This callback also fires during an explicit Render, which RenderCaptureFrame counts
        // itself.
        if (!explicitCaptureInProgress)
        {
            ++automaticCaptureCount;
        }
    }

    IEnumerator RenderAtFrameEnd()
    {
        while (captureTarget)
        {
            // Waiting for end of frame puts the explicit render after the frame's own rendering,
            // so it only runs if the camera did not draw this frame.
            yield return new WaitForEndOfFrame();
            RenderCaptureFrame();
        }
    }

    void ResetTemporalHistory()
    {
        if (viewCamera)
        {
            // resetHistory stops temporal anti-aliasing from blending the next frame with history
            // from a previous pose or material set; shot, idle and material changes all call this.
            viewCamera.GetUniversalAdditionalCameraData().resetHistory = true;
        }
    }

    public void SetShot(int value)
    {
        shot = value;
        // Shot 3 starts at −55°, shot 2 at 35°, and every other value at 0°; Frame treats any
        // non-zero shot as a close shot.
        orbitDegrees = value == 3 ? -55 : value == 2 ? 35 : 0;
        distanceScale = 1;
        ResetTemporalHistory();
    }

    public void SetAnimation(bool value)
    {
        animate = value;
        if (animator) animator.enabled = value;
    }

    public void SetIdle(int value)
    {
        // Out-of-range values are clamped, so SetIdle(7) plays index 3. Re-enabling animation and
        // restoring speed 1 undoes Record's pause or slowdown.
        idleIndex = Mathf.Clamp(value, 0, 3);
        if (animator)
        {
            SetAnimation(true);
            animator.speed = 1;
            animator.Play("movetest_WAIT0" + (idleIndex + 1),
                0, 0f);
        }
        ResetTemporalHistory();
    }

    public void ApplyMaterials()
    {
        if (materials == null) return;
        foreach (StudyRendererMaterials item in materials)
        {
            if (!item.renderer) continue;
            // Assigning sharedMaterials avoids per-renderer instances, so slider edits to a
            // runtime copy reach every renderer that uses it.
            item.renderer.sharedMaterials = originalMaterials
                ? item.original : item.study;
            // Meshes are swapped only on skinned renderers that have both a study and an original
            // mesh; otherwise the current mesh stays.
            if (item.renderer is SkinnedMeshRenderer skinned &&
                item.studyMesh && item.originalMesh)
            {
                skinned.sharedMesh = originalMaterials
                    ? item.originalMesh : item.studyMesh;
            }
        }
        ResetTemporalHistory();
    }

    public void Frame()
    {
        if (!actor || !viewCamera) return;
        // A close shot aims 1.35 above the actor instead of 1.02, sits 1.2 away instead of 2.45
        // (both times the zoom), and uses a 30° field of view instead of 36°.
        bool close = shot != 0;
        Vector3 target = actor.position +
            Vector3.up * (close ? 1.35f : 1.02f);
        // The offset is rotated about the vertical axis by orbitDegrees, and the camera looks back
        // along it, keeping the aim point centred.
        Vector3 offset = Quaternion.Euler(0, orbitDegrees, 0) *
            new Vector3(0, close ? 0.06f : 0.30f,
                (close ? 1.2f : 2.45f) * distanceScale);
        viewCamera.transform.SetPositionAndRotation(target + offset,
            Quaternion.LookRotation(-offset));
        viewCamera.fieldOfView = close ? 30 : 36;
        // Example: the medium shot at zoom 1 has an offset length of about 2.468 and tan 18° of
        // about 0.325, giving about 0.802 ÷ 0.322 ≈ 2.49. The face shot at zoom 1 gives exactly 1,
        // and closer zooms are raised to 1.
        hairOutlineDistanceFactor = Mathf.Clamp(offset.magnitude *
            Mathf.Tan(viewCamera.fieldOfView * 0.5f * Mathf.Deg2Rad) /
            hairOutlineReferenceProjection, 1f, 2.5f);
        ApplyHairOutline();
    }

    void ApplyHairOutline()
    {
        if (!hairControl)
        {
            return;
        }
        // The width is base × lerp(1, factor, compensation): with factor 2.49 and compensation 0.5
        // it becomes about 1.745 × base, while compensation 0 leaves the base width.
        hairControl.SetFloat("_OutlineWidth", hairOutlineBase *
            Mathf.Lerp(1f, hairOutlineDistanceFactor,
                Mathf.Clamp01(hairOutlineCompensation)));
    }

    void OnGUI()
    {
        if (!showControls) return;
        // The GUI scales up with screen width above 1600 pixels (3200 wide gives 2×) but never
        // below 1×.
        float scale = Mathf.Max(1, Screen.width / 1600f);
        GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
        if (label == null)
        {
            // Built lazily because GUI.skin can only be read inside OnGUI.
            label = new GUIStyle(GUI.skin.label) { fontSize = 14 };
            label.normal.textColor = Color.white;
        }
        GUILayout.BeginArea(new Rect(18, 18, 298, 340), GUI.skin.box);
        GUILayout.Label("SAKURA  /  CHARACTER STUDY", label);
        GUILayout.Label("Water scene  +  Aki / Mika", label);
        GUILayout.Space(6);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("1  Medium")) SetShot(0);
        if (GUILayout.Button("2  Face")) SetShot(1);
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("3  Side")) SetShot(2);
        if (GUILayout.Button("4  Reverse")) SetShot(3);
        GUILayout.EndHorizontal();
        // Toggle returns the new state, and ApplyMaterials runs only on an actual change, which
        // also resets temporal history.
        bool replace = GUILayout.Toggle(originalMaterials,
            "B  Original materials");
        if (replace != originalMaterials)
        {
            originalMaterials = replace;
            ApplyMaterials();
        }
        bool play = GUILayout.Toggle(animate, "Space  Play idle animation");
        if (play != animate) SetAnimation(play);
        if (GUILayout.Button("A  Change idle motion  /  " + (idleIndex + 1)))
            SetIdle((idleIndex + 1) % 4);
        automaticOrbit = GUILayout.Toggle(automaticOrbit, "O  Move camera slowly");
        if (bounce)
        {
            GUILayout.Label("Room bounce  " + bounce.intensity.ToString("F1"), label);
            bounce.intensity = GUILayout.HorizontalSlider(
                bounce.intensity, 0f, 15f);
        }
        GUILayout.Label("Right drag: orbit   Wheel: zoom", label);
        GUILayout.Label("F1: hide controls   Esc: exit", label);
        GUILayout.EndArea();
        // The material panel appears only while study materials are shown and both skin and hair
        // copies were found by name.
        if (!originalMaterials && skinControl && hairControl)
        {
            GUILayout.BeginArea(new Rect(18, 368, 298, 510), GUI.skin.box);
            GUILayout.Label("LIVE MATERIAL STUDY", label);
            MaterialSlider("Face shadow", skinControl, studyProperties[0], 0, 1);
            MaterialSlider("Face ambient floor", skinControl, studyProperties[1],
                0.5f, 1.18f);
            HeadLightColourSlider();
            if (clothControl)
            {
                MaterialSlider("Cloth shadow contrast", clothControl,
                    "_ShadowStrength", 0, 1);
            }
            MaterialSlider("Hair broad highlight", hairControl, studyProperties[2],
                0f, 0.3f);
            MaterialSlider("Hair texture softness", hairControl, studyProperties[3],
                0.0f, 1f);
            MaterialSlider("Hair highlight grouping", hairControl,
                "_StudyHairShapeStrength", 0f, 1f);
            // The band mask shows as on when above zero and is written back as 1 or 0 only when
            // the toggle flips, so an intermediate value survives until the user clicks.
            bool strands = GUILayout.Toggle(
                hairControl.GetFloat("_StudyHairBandMask") > 0f,
                "Separate highlights into strands");
            if (strands != hairControl.GetFloat("_StudyHairBandMask") > 0f)
            {
                hairControl.SetFloat("_StudyHairBandMask", strands ? 1f : 0f);
            }
            MaterialSlider("Hair outline width",
                hairControl, studyProperties[4], 0f, 0.15f);
            // A fractional compensation shows as checked and becomes 0 or 1 once clicked.
            bool keepOutline = GUILayout.Toggle(hairOutlineCompensation > 0f,
                "Keep hair lines visible at distance");
            if (keepOutline != hairOutlineCompensation > 0f)
            {
                hairOutlineCompensation = keepOutline ? 1f : 0f;
                ApplyHairOutline();
            }
            if (GUILayout.Button("Reset material values"))
            {
                // The loop stops before the last property because the outline width is restored
                // through hairOutlineBase and ApplyHairOutline.
                for (int i = 0; i < studyProperties.Length - 1; ++i)
                {
                    (i < 2 ? skinControl : hairControl).SetFloat(
                        studyProperties[i], initialStudyValues[i]);
                }
                hairOutlineBase = initialStudyValues[4];
                hairOutlineCompensation = initialHairOutlineCompensation;
                ApplyHairOutline();
                hairControl.SetFloat("_StudyHairBandMask", initialHairMask);
                hairControl.SetFloat("_StudyHairShapeStrength", initialHairShape);
                skinControl.SetFloat(headLightColourProperty, initialSkinLightColour);
                hairControl.SetFloat(headLightColourProperty, initialHairLightColour);
                if (clothControl)
                {
                    clothControl.SetFloat("_ShadowStrength", initialClothShadowStrength);
                }
            }
            GUILayout.EndArea();
        }
    }

    void HeadLightColourSlider()
    {
        float value = skinControl.GetFloat(headLightColourProperty);
        GUILayout.Label("Head light colour  " + value.ToString("F3"), label);
        // GUI.changed is cleared so only this slider's change is detected, then the earlier value
        // is OR-ed back so later code in this OnGUI pass still sees any prior change.
        bool hadChange = GUI.changed;
        GUI.changed = false;
        float next = GUILayout.HorizontalSlider(value, 0f, 1f);
        bool changed = GUI.changed;
        GUI.changed |= hadChange;
        if (changed && !Mathf.Approximately(value, next))
        {
            // The same value goes to both skin and hair, while the label shows the skin value.
            skinControl.SetFloat(headLightColourProperty, next);
            hairControl.SetFloat(headLightColourProperty, next);
        }
    }

    void MaterialSlider(string title, Material material,
        string property, float minimum, float maximum)
    {
        // This slider edits hairOutlineBase because the material already holds the compensated
        // width, and Frame would overwrite a direct write. Example: base 0.05 with factor 2.49 and
        // full compensation puts about 0.1245 on the material, while the slider still shows 0.050.
        bool isHairOutline = material == hairControl && property == "_OutlineWidth";
        float value = isHairOutline ? hairOutlineBase : material.GetFloat(property);
        GUILayout.Label(title + "  " + value.ToString("F3"), label);
        float next = GUILayout.HorizontalSlider(value, minimum, maximum);
        if (!Mathf.Approximately(value, next))
        {
            if (isHairOutline)
            {
                hairOutlineBase = next;
                ApplyHairOutline();
            }
            else
            {
                material.SetFloat(property, next);
            }
        }
    }

    void OnDestroy()
    {
        // endCameraRendering is a static event, so the handler must be removed or it would still
        // be invoked for this destroyed component.
        RenderPipelineManager.endCameraRendering -= CaptureCameraRendered;
        foreach (Material material in runtimeMaterials)
        {
            if (material) Destroy(material);
        }
        if (motionTarget)
        {
            // Each target is detached before it is released: from StudyMotionVectorsFeature for
            // the motion target and from the camera for the capture target.
            StudyMotionVectorsFeature.ClearTarget(viewCamera);
            motionTarget.Release();
            Destroy(motionTarget);
        }
        if (captureTarget)
        {
            if (viewCamera) viewCamera.targetTexture = null;
            captureTarget.Release();
            Destroy(captureTarget);
        }
    }

    IEnumerator Smoke()
    {
        List<string> errors = new List<string>();
        // Collects every error and exception logged from here on; their count fills result.txt and
        // sets the exit code.
        Application.logMessageReceived += (message, stack, type) =>
        { if (type == LogType.Error || type == LogType.Exception) errors.Add(message); };

        showControls = false;
        // At a capture framerate of 60, game time advances 1/60 s per frame whatever the real
        // speed, so the 120-frame warm-up is 2 s of animation.
        Time.captureFramerate = 60;
        SetIdle(0);
        string dir = Path.Combine(Path.GetDirectoryName(Application.dataPath), "RuntimeValidation");
        Directory.CreateDirectory(dir);
        for (int i = 0; i < 120; ++i) yield return null;
        SetAnimation(false);
        SetShot(1);
        Frame();
        // Each change gets 32 frames (about 0.53 s of game time) and an end-of-frame wait before
        // capturing.
        for (int i = 0; i < 32; ++i) yield return null;
        yield return new WaitForEndOfFrame();
        CapturePresentedFrame(Path.Combine(dir, "player-face.png"));
        SetShot(0);
        Frame();
        for (int i = 0; i < 32; ++i) yield return null;
        yield return new WaitForEndOfFrame();
        CapturePresentedFrame(Path.Combine(dir, "player-medium.png"));
        StudySmokeBindings.Validate(this, false, "study", errors);
        originalMaterials = true;
        ApplyMaterials();
        for (int i = 0; i < 32; ++i) yield return null;
        yield return new WaitForEndOfFrame();
        CapturePresentedFrame(Path.Combine(dir, "player-original.png"));
        StudySmokeBindings.Validate(this, true, "original", errors);
        originalMaterials = false;
        ApplyMaterials();
        StudySmokeBindings.Validate(this, false, "restored", errors);
        // total counts every study slot, including empty ones; supported counts only slots whose
        // shader exists and reports isSupported.
        int supported = 0, total = 0;
        foreach (StudyRendererMaterials item in materials)
            foreach (Material material in item.study)
            {
                ++total;
                if (material && material.shader && material.shader.isSupported) ++supported;
            }
        showControls = true;
        SetShot(0);
        Frame();
        for (int i = 0; i < 32; ++i) yield return null;
        yield return new WaitForEndOfFrame();
        string interfacePath = Path.Combine(dir, "player-interface.png");
        // Any interface screenshot file is deleted, and interface-capture.txt records that none is
        // produced.
        if (File.Exists(interfacePath))
        {
            File.Delete(interfacePath);
        }
        File.WriteAllText(Path.Combine(dir, "interface-capture.txt"),
            "The hidden window backbuffer is unavailable. UI screenshot is not claimed; "
            + "character captures use a persistent camera render texture.\n");
        File.WriteAllText(Path.Combine(dir, "result.txt"), "Runtime scene: " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().path +
            "\nSupported material slots: " + supported + "/" + total +
            "\nNonblank rendered frames: " + (!captureFault) + "\nErrors: " + errors.Count + "\n" +
            string.Join("\n", errors));
        Debug.Log("STUDY_RUNTIME_SMOKE_DONE errors=" + errors.Count);
        // The exit code is 0 only when nothing was logged as an error; blank captures log an error
        // too, so they also make it 1.
        Application.Quit(errors.Count == 0 ? 0 : 1);
    }

    IEnumerator Record(bool samplesOnly = false)
    {
        showControls = false; automaticOrbit = false;
        // At 30 frames per second of game time, the 240 recorded frames cover 8 s, after a
        // 90-frame (3 s) warm-up.
        Time.captureFramerate = 30;
        SetIdle(1);
        bool bodyOnly = motionCase == "body";
        bool cameraOnly = motionCase == "camera";
        // With "body" the camera holds 0° on the face shot; with "camera" the animation is paused
        // and only the orbit moves; both keep shot 1 throughout.
        bool isolated = bodyOnly || cameraOnly;
        if (isolated)
        {
            SetShot(1);
        }
        for (int i = 0; i < 90; ++i) yield return null;
        if (cameraOnly) SetAnimation(false); else SetIdle(1);
        // The default folder is resolved from the parent of Application.dataPath;
        // --study-frame-dir overrides it and must be followed by a path.
        string dir = Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(Application.dataPath),
            "../../work/player-frames"));
        string[] commandArgs = Environment.GetCommandLineArgs();
        int directoryFlag = Array.IndexOf(commandArgs, "--study-frame-dir");
        if (directoryFlag >= 0)
        {
            if (directoryFlag + 1 >= commandArgs.Length)
            {
                throw new ArgumentException("--study-frame-dir requires a path");
            }
            dir = Path.GetFullPath(commandArgs[directoryFlag + 1]);
        }
        Directory.CreateDirectory(dir);
        int savedFrames = 0;
        // Motion runs save only these indices, around each 30-frame boundary and densely near the
        // switch at 120; motion vectors are also saved at 59 and 179.
        HashSet<int> samples = new HashSet<int> {
            0, 29, 58, 59, 60, 89,
            118, 119, 120, 121,
            122, 124, 127, 149,
            178, 179, 180, 209,
            238, 239
        };
        for (int i = 0; i < 240; ++i)
        {
            if (!isolated)
            {
                // Frames 0–119 use the medium shot at normal idle speed; at 120 the face shot and
                // idle 0 at speed 0.15 take over. SetShot runs only at these switch points,
                // resetting zoom and history, while shot itself is set every frame.
                if (i == 0 || i == 120) SetShot(i == 0 ? 0 : 1);
                if (i == 120) { SetIdle(0); animator.speed = 0.15f; }
                shot = i < 120 ? 0 : 1;
                // phase goes from 0 to 1 over each 120-frame half, so the orbit eases from −32° to
                // +32°: i = 0 gives −32°, i = 60 about 0.4°, i = 119 +32°.
                float phase = (i % 120) / 119f;
                orbitDegrees = Mathf.Sin((phase - 0.5f) * Mathf.PI) * 32f;
            }
            else
            {
                // Camera-only runs sweep −32° to +32° once across all 240 frames.
                orbitDegrees = bodyOnly
                    ? 0f
                    : Mathf.Sin((i / 239f - 0.5f) * Mathf.PI) * 32f;
            }
            yield return new WaitForEndOfFrame();
            // Renders explicitly if the camera has not drawn this frame yet, so the saved image
            // matches this step's pose.
            RenderCaptureFrame();
            if (!samplesOnly || samples.Contains(i))
            {
                // Read the camera's persistent target rather than the window backbuffer.
                CapturePresentedFrame(Path.Combine(dir, "frame_" + i.ToString("D4") + ".png"));
                ++savedFrames;
                if (samplesOnly && (i == 59 || i == 179))
                {
                    CaptureMotionFrame(Path.Combine(dir, "motion_" + i.ToString("D4") + ".png"));
                }
            }
            // A blank or mismatched capture ends the run at once with exit code 1, and record.txt
            // is not written.
            if (captureFault)
            {
                Application.Quit(1);
                yield break;
            }
            if (i % 30 == 0) Debug.Log("STUDY_RECORD_FRAME " + i);
        }
        Time.captureFramerate = 0;
        animator.speed = 1;
        // record.txt gives the saved count, capture size, motion mode, both capture flags and the
        // automatic and explicit render counts.
        File.WriteAllText(Path.Combine(dir, "record.txt"), savedFrames +
            " saved frames across 240 real Unity player frames; " +
            captureTarget.width + "x" + captureTarget.height + "; 30 fps; motion=" +
            (isolated ? motionCase : "combined") + "; endOfFrameCapture=" +
            captureAfterSkinning + "; activeCamera=" + captureCameraActive +
            "; automatic=" + automaticCaptureCount + "; explicit=" +
            explicitCaptureCount + "\n");
        Debug.Log("STUDY_RECORD_DONE");
        Application.Quit();
    }

    void CaptureMotionFrame(string path)
    {
        // A motion target that was not filled for the current frame is not read; the run is marked
        // failed with the feature's reported reason.
        if (!StudyMotionVectorsFeature.HasCaptureForCurrentFrame)
        {
            captureFault = true;
            Debug.LogError("STUDY_MOTION_CAPTURE_INVALID " +
                (StudyMotionVectorsFeature.LastFailure ?? "Frame mismatch"));
            return;
        }
        // RenderTexture.active is saved and restored because ReadPixels reads from whichever
        // texture is active.
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = motionTarget;
        // The final argument makes the texture linear, so the motion data is copied without sRGB
        // conversion.
        Texture2D captured = new Texture2D(motionTarget.width, motionTarget.height,
            TextureFormat.RGB24, false, true);
        captured.ReadPixels(new Rect(0, 0, captured.width, captured.height), 0, 0);
        captured.Apply();
        File.WriteAllBytes(path, captured.EncodeToPNG());
        Destroy(captured);
        RenderTexture.active = previous;
        Debug.Log("STUDY_MOTION_CAPTURE_VALID frame=" + StudyMotionVectorsFeature.LastCapturedFrame);
    }

    void CapturePresentedFrame(string path)
    {
        RenderCaptureFrame();
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = captureTarget;
        // The half-float capture is copied into an 8-bit RGB texture for both the blank check and
        // PNG encoding.
        Texture2D captured = new Texture2D(captureTarget.width, captureTarget.height,
            TextureFormat.RGB24, false);
        captured.ReadPixels(new Rect(0, 0, captured.width, captured.height), 0, 0);
        captured.Apply();
        RenderTexture.active = previous;
        float minimum = 1, maximum = 0;
        // Samples a 15 by 8 grid of 120 interior points, skipping the borders; at 1600x900 they
        // fall every 100 pixels from (100, 100) to (1500, 800). Brightness is the largest colour
        // channel.
        for (int y = 1; y < 9; ++y) for (int x = 1; x < 16; ++x)
            {
                Color pixel = captured.GetPixel(captured.width * x / 16, captured.height * y / 9);
                float luminance = Mathf.Max(pixel.r, pixel.g, pixel.b);
                minimum = Mathf.Min(minimum, luminance);
                maximum = Mathf.Max(maximum, luminance);
            }
        // An image counts as blank if its brightest sample is under 0.08 or all samples lie within
        // 0.025 of each other; the PNG is written either way.
        if (maximum < 0.08f || maximum - minimum < 0.025f)
        {
            captureFault = true;
            Debug.LogError("STUDY_CAPTURE_INVALID blank image: " + path);
        }
        File.WriteAllBytes(path, captured.EncodeToPNG());
        Destroy(captured);
    }
}
