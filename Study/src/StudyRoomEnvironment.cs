/*
 * Switches each character between two lighting setups: a separate key light with probe lighting
 * sampled at the renderer's bounds centre, and room lighting where each actor gets its own
 * spherical-harmonic light. Apply sets the lights, materials, rendering layers, probe mode and
 * contact objects, then calls UpdateEnvironment, which writes the SH into each renderer through
 * one shared MaterialPropertyBlock. In room mode LateUpdate repeats that every frame, so the
 * lighting follows characters as they move. The B key and the GUI button flip the mode.
 * CaptureFrames renders every character in both modes from three views to PNG files.
 */
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// With order 200, Update and LateUpdate run after scripts that have the default order of 0.
/// </summary>
[DefaultExecutionOrder(200)]
public sealed class StudyRoomEnvironment : MonoBehaviour
{
    /// <summary>
    /// One character renderer with a whole material array for each mode; anchor, when set, is where
    /// room lighting is sampled, otherwise the renderer's bounds centre is used.
    /// </summary>
    [System.Serializable]
    public class Actor
    {
        public SkinnedMeshRenderer renderer;
        public Material[] before;
        public Material[] after;
        public Transform anchor;
    }

    /// <summary>
    /// A hand-placed light sample: coefficients is read as three channels (red, green, blue) of
    /// nine SH terms each, index channel*9+term, so it needs at least 27 floats.
    /// </summary>
    [System.Serializable]
    public class Irradiance
    {
        public Vector3 position;
        public float[] coefficients;
        public Bounds bounds;
    }

    public Actor[] actors;
    public Irradiance[] samples;
    public Light oldKey;
    public Light roomSun;
    public Light[] fixtureLights;
    public Transform[] contact;
    /// <summary>
    /// In room mode, true takes the baked probe at the sample point; false blends the samples array
    /// instead.
    /// </summary>
    public bool useBakedProbes;
    public bool integrated = true;
    [Range(0f, 2f)] public float environmentStrength = 1.15f;
    [Range(0f, 1f)] public float environmentSaturation = 0.55f;

    /// <summary>
    /// A one-element array because CopySHCoefficientArraysFrom takes an array; it is reused for
    /// every actor.
    /// </summary>
    private readonly SphericalHarmonicsL2[] shArray = new SphericalHarmonicsL2[1];
    private MaterialPropertyBlock block;

    void Start()
    {
        Apply();
    }

    void Update()
    {
        if (UnityEngine.InputSystem.Keyboard.current != null && UnityEngine.InputSystem.Keyboard.current.bKey.wasPressedThisFrame)
        {
            integrated = !integrated;
            Apply();
        }
    }

    public void Apply()
    {
        oldKey.enabled = !integrated;
        // The key light is on only in separate mode, and RenderSettings.sun points at whichever
        // sun-like light belongs to the current mode.
        RenderSettings.sun = integrated ? roomSun : oldKey;
        if (fixtureLights != null)
        {
            foreach (Light light in fixtureLights)
                light.enabled = integrated;
        }
        foreach (Actor actor in actors)
        {
            actor.renderer.sharedMaterials = integrated ? actor.after : actor.before;
            // Room mode puts the renderer on rendering layer bit 0, separate mode on bit 1.
            actor.renderer.renderingLayerMask = integrated ? 1u : 2u;
            actor.renderer.lightProbeUsage = integrated ? LightProbeUsage.CustomProvided : LightProbeUsage.BlendProbes;
            actor.renderer.shadowCastingMode = ShadowCastingMode.On;
            actor.renderer.receiveShadows = true;
        }
        foreach (Transform effect in contact)
        {
            // Null entries in contact are skipped; these objects are shown only in separate mode.
            if (effect)
                effect.gameObject.SetActive(!integrated);
        }
        UpdateEnvironment();
    }

    void LateUpdate()
    {
        if (integrated)
            UpdateEnvironment();
    }

    public void UpdateEnvironment()
    {
        if (block == null)
            block = new MaterialPropertyBlock();
        foreach (Actor actor in actors)
        {
            if (!integrated)
            {
                // Separate mode: samples the baked probes at the bounds centre and writes them
                // into the block unchanged, with no strength or saturation applied.
                LightProbes.GetInterpolatedProbe(actor.renderer.bounds.center, actor.renderer, out shArray[0]);
                actor.renderer.GetPropertyBlock(block);
                block.CopySHCoefficientArraysFrom(shArray);
                actor.renderer.SetPropertyBlock(block);
                continue;
            }
            Vector3 point = actor.anchor ? actor.anchor.position : actor.renderer.bounds.center;
            SphericalHarmonicsL2 sh = new SphericalHarmonicsL2();
            float weight = 0f;
            if (useBakedProbes)
            {
                LightProbes.GetInterpolatedProbe(point, actor.renderer, out sh);
                weight = 1f;
            }
            else
            {
                foreach (Irradiance sample in samples)
                {
                    // Inverse-square weight with a 0.25 floor: a sample 0.5 m away gives
                    // 1/(0.25+0.25) = 2, one at the point itself gives 4 at most, and the floor
                    // prevents division by zero.
                    float d = 1f / (0.25f + (point - sample.position).sqrMagnitude);
                    weight += d;
                    for (int channel = 0; channel < 3; channel++)
                    {
                        for (int c = 0; c < 9; c++)
                            sh[channel, c] += sample.coefficients[channel * 9 + c] * d;
                    }
                }
            }
            for (int channel = 0; channel < 3; channel++)
            {
                for (int c = 0; c < 9; c++)
                    sh[channel, c] *= environmentStrength / Mathf.Max(0.0001f, weight);
            }
            for (int c = 0; c < 9; c++)
            {
                // Rec. 709 luminance weights. Lerp keeps saturation's share of each channel's
                // difference from grey: with terms (1, 0.5, 0.5), luminance is about 0.606, and at
                // 0.55 red becomes about 0.823.
                float luminance = sh[0, c] * 0.2126f + sh[1, c] * 0.7152f + sh[2, c] * 0.0722f;
                for (int channel = 0; channel < 3; channel++)
                    sh[channel, c] = Mathf.Lerp(luminance, sh[channel, c], environmentSaturation);
            }
            shArray[0] = sh;
            actor.renderer.GetPropertyBlock(block);
            block.CopySHCoefficientArraysFrom(shArray);
            actor.renderer.SetPropertyBlock(block);
        }
    }

    void OnGUI()
    {
        // Requires a StudySpaceMotion on the same GameObject, and draws nothing while its ShowUI
        // is off.
        if (!GetComponent<StudySpaceMotion>().ShowUI)
            return;
        if (GUI.Button(new Rect(30f, 112f, 500f, 28f), "B lighting: " + (integrated
            ? "ROOM + ENVIRONMENT + SHADOWS"
            : "SEPARATE CHARACTER LIGHT")))
        {
            integrated = !integrated;
            Apply();
        }
    }

    public void Capture(string tag)
    {
        StartCoroutine(CaptureFrames(tag));
    }

    System.Collections.IEnumerator CaptureFrames(string tag)
    {
        StudySpaceMotion motion = GetComponent<StudySpaceMotion>();
        motion.SetReview(true);
        // Relative path, resolved against the process working directory and created if absent.
        string folder = System.IO.Path.GetFullPath("../../work/space-motion/integration/" + tag);
        System.IO.Directory.CreateDirectory(folder);
        Camera cam = motion.viewCamera;
        RenderTexture old = cam.targetTexture;
        // One 1600x900 target, used for every shot and released after the loops; each shot points
        // the camera at it, then restores the camera's earlier target.
        RenderTexture target = new RenderTexture(1600, 900, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        target.Create();
        for (int model = 0; model < motion.characters.Length; model++)
        {
            if (model > 0)
                motion.SwitchCharacter();
            motion.ReviewPose(2, 1.8f);
            for (int mode = 0; mode < 2; mode++)
            {
                integrated = mode == 1;
                Apply();
                for (int view = 0; view < 3; view++)
                {
                    motion.ReviewView(view);
                    // Seven frames pass after each view change so that pose, framing and lighting
                    // settle before the render.
                    for (int frame = 0; frame < 6; frame++)
                        yield return null;
                    yield return null;
                    cam.targetTexture = target;
                    cam.Render();
                    RenderTexture current = RenderTexture.active;
                    RenderTexture.active = target;
                    Texture2D capture = new Texture2D(1600, 900, TextureFormat.RGB24, false);
                    capture.ReadPixels(new Rect(0, 0, 1600, 900), 0, 0);
                    capture.Apply();
                    // Files are named modelN_modeM_viewV.png, where mode 1 is room lighting and
                    // mode 0 is the separate key light.
                    System.IO.File.WriteAllBytes(folder + string.Format("/model{0}_mode{1}_view{2}.png", model, mode, view), capture.EncodeToPNG());
                    UnityEngine.Object.Destroy(capture);
                    RenderTexture.active = current;
                    cam.targetTexture = old;
                }
            }
        }
        target.Release();
        UnityEngine.Object.Destroy(target);
        // Afterwards room lighting is turned back on, the character is switched once more, the
        // camera returns to view 1 and review ends.
        integrated = true;
        Apply();
        motion.SwitchCharacter();
        motion.ReviewView(1);
        motion.SetReview(false);
        System.IO.File.WriteAllText(folder + "/done.txt", "Captured " + motion.characters.Length + " characters, both lighting modes, three camera views.");
    }
}
