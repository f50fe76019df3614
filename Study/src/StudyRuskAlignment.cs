using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
#if ENABLE_INPUT_SYSTEM
using UnityEngine.InputSystem;
#endif

/// <summary>
/// Switches the character between the previous and the aligned full lighting
/// look, and provides deterministic reference poses and camera framing.
/// </summary>
[DefaultExecutionOrder(600)]
public sealed class StudyRuskAlignment : MonoBehaviour
{
    [System.Serializable]
    public class Lamp
    {
        public Light light;
        public Color color;
        public float intensity;
        public Vector3 position;
        public Vector3 euler;

        public void Apply()
        {
            if (!light)
                return;
            light.color = color;
            light.intensity = intensity;
            light.transform.SetPositionAndRotation(position, Quaternion.Euler(euler));
        }
    }

    [System.Serializable]
    public class Materials { public Material[] values; }

    [System.Serializable]
    public class Map
    {
        public Texture2D color;
        public Texture2D direction;
        public Texture2D mask;
    }

    [System.Serializable]
    public class Probe
    {
        public ReflectionProbe probe;
        public Texture texture;
    }

    [System.Serializable]
    public class Look
    {
        public Lamp[] lamps;
        public Materials[] materials;
        public Material sky;
        public float environment;
        public float saturation;
        public Map[] maps;
        // Flattened light probe coefficients, 27 floats per probe.
        public float[] sh;
        public Probe[] reflections;
    }

    public Look before;
    public Look after;
    public bool aligned = true;
    public bool useReferenceFraming = true;
    private StudySpaceMotion motion;
    private StudyRoomEnvironment environment;
    private StudyRuskDetails details;
    private StudySpaceMotion.ReviewState saved;
    private int savedEye;
    private bool reviewing;
    private int preset;
    private StudyRuskEyes reviewedEyes;
    public bool IsReviewing { get { return reviewing; } }

    void Awake()
    {
        motion = GetComponent<StudySpaceMotion>();
        environment = GetComponent<StudyRoomEnvironment>();
        details = GetComponent<StudyRuskDetails>();
    }

    void Start()
    {
        ApplyLook(aligned);
    }

    public void ApplyLook(bool value)
    {
        if (!motion)
            Awake();
        Look look = value ? after : before;
        if (look == null || look.materials == null)
            return;
        aligned = value;
        foreach (Lamp lamp in look.lamps)
            lamp.Apply();
        RenderSettings.skybox = look.sky;
        environment.environmentStrength = look.environment;
        environment.environmentSaturation = look.saturation;
        if (look.maps != null && look.maps.Length > 0)
            LightmapSettings.lightmaps = look.maps.Select(m => new LightmapData { lightmapColor = m.color, lightmapDir = m.direction, shadowMask = m.mask }).ToArray();
        if (LightmapSettings.lightProbes && look.sh != null && look.sh.Length == LightmapSettings.lightProbes.count * 27)
        {
            var probes = new SphericalHarmonicsL2[look.sh.Length / 27];
            for (int probe = 0; probe < probes.Length; probe++)
                for (int channel = 0; channel < 3; channel++)
                    for (int c = 0; c < 9; c++)
                        probes[probe][channel, c] = look.sh[probe * 27 + channel * 9 + c];
            LightmapSettings.lightProbes.bakedProbes = probes;
        }
        if (look.reflections != null)
            foreach (Probe data in look.reflections)
                if (data.probe)
                    data.probe.bakedTexture = data.texture;
        for (int i = 0; i < details.slots.Length; i++)
            details.slots[i].after = look.materials[i].values;
        environment.Apply();
        details.details = true;
        details.Apply();
        StudyWindowLighting air = GetComponent<StudyWindowLighting>();
        if (air)
            air.Apply();
    }

    void Update()
    {
#if ENABLE_INPUT_SYSTEM
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null)
            return;
        if (keyboard.lKey.wasPressedThisFrame)
            ApplyLook(!aligned);
        if (keyboard.rKey.wasPressedThisFrame)
            Reference((preset + 1) % 4);
        if (keyboard.fKey.wasPressedThisFrame)
            Restore();
#endif
    }

    void LateUpdate()
    {
        if (!motion)
            return;
        if (!motion.animator.name.Contains("Rusk"))
        {
            if (reviewing)
            {
                reviewing = false;
                if (reviewedEyes)
                    reviewedEyes.preview = savedEye;
                motion.RestoreReviewState(saved);
                motion.SetCamera();
            }
            return;
        }
        Transform head = motion.head;
        Shader.SetGlobalVector("_StudyHeadPosition", head.position);
        Shader.SetGlobalVector("_StudyHeadUpWS", head.up);
        Light window = environment.fixtureLights[0];
        Shader.SetGlobalVector("_StudyWindowPosition", window.transform.position);
        Shader.SetGlobalVector("_StudyWindowColor", window.color * window.intensity);
        Light lamp = environment.fixtureLights[2];
        Shader.SetGlobalVector("_StudyFillPosition", lamp.transform.position);
        Shader.SetGlobalFloat("_StudyFillStrength", lamp.enabled ? lamp.intensity : 0f);
        if (useReferenceFraming && !reviewing)
            Frame(-1);
        else if (reviewing)
            Frame(preset);
    }

    void Frame(int shot)
    {
        if (shot < 0 && motion.CurrentView != 2)
            return;
        bool lowWide = shot == 3;
        Vector3 head = motion.head.position;
        float yaw = shot == 2 ? 18f : motion.CurrentOrbit;
        Vector3 target = lowWide ? motion.origin + Vector3.up * 0.89f : head + Vector3.up * 0.09f;
        Vector3 offset = lowWide
            ? new Vector3(0f, 0.08f, 1.2f)
            : new Vector3(0f, 0.005f, 0.78f);
        motion.viewCamera.transform.position = target + Quaternion.Euler(0f, motion.yaw + yaw, 0f) * offset;
        motion.viewCamera.transform.LookAt(target);
        motion.viewCamera.fieldOfView = lowWide ? 43 : 34;
    }

    /// <summary>Apply deterministic review look, pose and camera.</summary>
    public void Reference(int shot)
    {
        if (!motion.animator.name.Contains("Rusk"))
            return;
        StudyRuskEyes eyes = motion.face.GetComponent<StudyRuskEyes>();
        if (!reviewing)
        {
            saved = motion.SaveReviewState();
            savedEye = eyes.preview;
            reviewedEyes = eyes;
        }
        reviewing = true;
        preset = shot;
        motion.SetReview(true);
        eyes.preview = shot == 1 ? 1 : 6;
        for (int frame = 0; frame < 8; frame++)
            motion.ReviewPose(shot == 2 ? 1 : 0, shot == 2 ? 3.3f : 1.8f);
        motion.ReviewView(shot == 3 ? 1 : 2);
        motion.ReviewOrbit(shot == 2 ? 18f : 0f);
        Frame(shot);
    }

    public void Restore()
    {
        if (!reviewing)
            return;
        reviewing = false;
        if (reviewedEyes)
            reviewedEyes.preview = savedEye;
        motion.RestoreReviewState(saved);
    }

    public void Capture(string path)
    {
        StartCoroutine(Frames(path));
    }

    IEnumerator Frames(string path)
    {
        Directory.CreateDirectory(path);
        while (!motion.animator.name.Contains("Rusk"))
            motion.SwitchCharacter();
        try
        {
            for (int shot = 0; shot < 4; shot++)
            {
                for (int look = 0; look < 2; look++)
                {
                    Reference(shot);
                    ApplyLook(look == 1);
                    for (int frame = 0; frame < 12; frame++)
                        yield return null;
                    yield return new WaitForEndOfFrame();
                    Texture2D image = ScreenCapture.CaptureScreenshotAsTexture();
                    File.WriteAllBytes(path + string.Format("/shot{0}_{1}.png", shot, look == 1 ? "after" : "before"), image.EncodeToPNG());
                    Destroy(image);
                }
            }
        }
        finally
        {
            ApplyLook(true);
            Restore();
        }
        File.WriteAllText(path + "/capture.done", "Final Game frame pairs, same pose/camera/exposure; lighting, GI, sky, reflection and Rusk materials change together. " + Screen.width + "x" + Screen.height);
    }

    void OnGUI()
    {
        if (!motion || !motion.ShowUI || !motion.animator.name.Contains("Rusk"))
            return;
        if (GUI.Button(new Rect(30f, 208f, 500f, 28f), "L Full look: " + (aligned ? "ALIGNED" : "PREVIOUS")))
            ApplyLook(!aligned);
        if (GUI.Button(new Rect(30f, 240f, 245f, 28f), "R Reference pose"))
            Reference((preset + 1) % 4);
        if (GUI.Button(new Rect(285f, 240f, 245f, 28f), "F Return to motion"))
            Restore();
    }
}
