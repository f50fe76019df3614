using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The back-lit shadow side, darkened:
///
///   - A scale on _StudyShadowLightScale, set per renderer through a
///     MaterialPropertyBlock on the Rusk character's skinned meshes: the face
///     parts get faceScale, every other part restScale.
///   - The scale is taken relative to the room's sun, so it fades out as the
///     sun brightens and is removed entirely where the sun is off.
/// </summary>
[DefaultExecutionOrder(900)]      // after the runners, so the last word is this one's
public sealed class StudyFaceRoomLight : MonoBehaviour
{
    public float faceScale = 0.25f;
    public float restScale = 0.4f;
    public bool active = true;
    public float referenceSun = 6f;

    Light sun;

    StudySpaceMotion motion;
    MaterialPropertyBlock block;
    /// <summary>
    /// Renderer names are compared exactly; these parts take faceScale.
    /// </summary>
    static readonly string[] Parts = { "Body", "body_2" };

    // Only the scenes the studied reference exists in.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Attach()
    {
        // RuntimeInitializeOnLoadMethod runs once after the first scene loads, so a scene loaded
        // later gets no component from here.
        var path = SceneManager.GetActiveScene().path;
        if (!path.EndsWith("Room_Day_SceneStudy.unity") && !path.EndsWith("Room_Day_LightStudy.unity")
            && !path.EndsWith("Room_Day_Lens.unity") && !path.EndsWith("Room_Day_Cycle.unity")) return;
        var m = UnityEngine.Object.FindFirstObjectByType<StudySpaceMotion>();
        // Never added twice to the same object.
        if (m && !m.GetComponent<StudyFaceRoomLight>()) m.gameObject.AddComponent<StudyFaceRoomLight>();
    }

    void Awake()
    {
        motion = GetComponent<StudySpaceMotion>();
        block = new MaterialPropertyBlock();
        // The room's sun comes from StudyRoomEnvironment; without it the scale
        // is not normalised.
        var room = GetComponent<StudyRoomEnvironment>();
        if (room) sun = room.roomSun;
    }

    // The scale is relative to the light the room is actually given.
    float Norm => !sun ? 1f : sun.intensity > 0f ? referenceSun / sun.intensity : float.MaxValue;

    void Update()
    {
        if (UnityEngine.InputSystem.Keyboard.current != null && UnityEngine.InputSystem.Keyboard.current.gKey.wasPressedThisFrame) active = !active;
    }

    void LateUpdate()
    {
        // Set in LateUpdate, after animation and the Update of other scripts.
        if (!motion || !motion.animator) return;
        bool rusk = motion.animator.name.Contains("Rusk");
        foreach (var r in motion.animator.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            bool face = System.Array.IndexOf(Parts, r.name) >= 0;
            // Scaled by how lit the room actually is, clamped to at most 1.
            float s = rusk && active ? Mathf.Clamp01((face ? faceScale : restScale) * Norm) : 1f;
            // Reading the block first keeps other properties already set on the renderer.
            r.GetPropertyBlock(block);
            block.SetFloat("_StudyShadowLightScale", s);
            r.SetPropertyBlock(block);
        }
    }

    void OnGUI()
    {
        if (!motion || !motion.ShowUI || !motion.animator.name.Contains("Rusk")) return;
        if (GUI.Button(new Rect(30, 336, 500, 28), "G Back-lit shadow side: "
            + (active ? $"DARKER (face {faceScale}, rest {restScale})" : "ORIGINAL")))
            active = !active;
    }
}
