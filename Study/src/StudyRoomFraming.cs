/*
 * Places the view camera each LateUpdate from the character's head and origin, choosing distance
 * and field of view by view index (0 wide, 1 mid, 2 close). It does nothing while
 * StudyRuskAlignment reports a review. Order 750 makes it run after components with lower order,
 * so its camera placement is the last one written in a frame. Frames walks three views and two
 * window-lighting modes, saves a screenshot of each, then hides the character for a room-only shot
 * and restores everything in finally blocks.
 */
using System.Collections;
using System.IO;
using UnityEngine;

/// <summary>
/// Keeps showcase camera framing stable relative to the character's head.
/// </summary>
[DefaultExecutionOrder(750)]
public sealed class StudyRoomFraming : MonoBehaviour
{
    public float midDistance = 1.14f;
    public float closeDistance = 0.68f;
    public float wideDistance = 1.58f;
    public float midFov = 58f;
    public float closeFov = 48f;
    public float wideFov = 60f;
    public float orbitOffset = -5f;

    private StudySpaceMotion motion;
    private StudyRuskAlignment alignment;

    void Start()
    {
        motion = GetComponent<StudySpaceMotion>();
        alignment = GetComponent<StudyRuskAlignment>();
        motion.ReviewView(1);
    }

    void LateUpdate()
    {
        Frame();
    }

    public void Frame()
    {
        if (!motion)
            motion = GetComponent<StudySpaceMotion>();
        if (!alignment)
            alignment = GetComponent<StudyRuskAlignment>();
        // No head, or an alignment review in progress, leaves the camera to other code.
        if (!motion.head || alignment.IsReviewing)
            return;
        bool close = motion.CurrentView == 2;
        bool wide = motion.CurrentView == 0;
        // Height of the head above origin. With the head 1.6 m up, the wide view aims at 0.976 m
        // and the mid view at 1.216 m. The close view aims 3.5 cm above the head.
        float standingHeight = motion.head.position.y - motion.origin.y;
        Vector3 target = close
            ? motion.head.position + Vector3.up * 0.035f
            : motion.origin + Vector3.up * standingHeight * (wide ? 0.61f : 0.76f);
        // Characters whose animator name lacks "Rusk" get 1.3 times the distance: the mid view is
        // 1.14 * 1.3 = 1.482 m.
        float subjectExtent = motion.animator.name.Contains("Rusk") ? 1f : 1.3f;
        Vector3 offset = new Vector3(0f, close ? 0.035f : 0.11f, (close ? closeDistance : wide ? wideDistance : midDistance) * subjectExtent);
        // The offset is turned around world Y by the character yaw, the current orbit and
        // orbitOffset, so the camera circles the target at a fixed distance.
        motion.viewCamera.transform.position = target + Quaternion.Euler(0f, motion.yaw + motion.CurrentOrbit + orbitOffset, 0f) * offset;
        motion.viewCamera.transform.LookAt(target);
        motion.viewCamera.fieldOfView = close ? closeFov : wide ? wideFov : midFov;
    }

    public void Capture(string folder)
    {
        StartCoroutine(Frames(folder));
    }

    IEnumerator Frames(string folder)
    {
        Directory.CreateDirectory(folder);
        while (!motion.animator.name.Contains("Rusk"))
            motion.SwitchCharacter();
        alignment.Restore();
        StudySpaceMotion.ReviewState state = motion.SaveReviewState();
        StudyWindowLighting lighting = GetComponent<StudyWindowLighting>();
        bool previousMode = lighting.air;
        StudyRuskEyes eyes = motion.face.GetComponent<StudyRuskEyes>();
        int previousEyes = eyes.preview;
        motion.SetReview(true);
        // Hold one deterministic, high-detail face while measuring room views;
        // live animation remains authored in the normal play path.
        eyes.preview = Mathf.Clamp(6, 0, 6);
        // The finally blocks put back window lighting, eye preview and review state, then reframe,
        // even when a step throws.
        try
        {
            for (int view = 0; view < 3; view++)
            {
                motion.ReviewPose(2, 1.8f);
                motion.ReviewView(view);
                motion.ReviewOrbit(0f);
                Frame();
                for (int mode = 0; mode < 2; mode++)
                {
                    lighting.air = mode == 1;
                    lighting.Apply();
                    for (int frame = 0; frame < 24; frame++)
                        yield return null;
                    // Screenshots are taken after rendering has finished for the frame. The 24
                    // frames before it let the pose and the lighting change settle.
                    yield return new WaitForEndOfFrame();
                    Save(folder + $"/view{view}_air{mode}.png");
                }
            }
            // A clean isolated-room frame, hiding the training manikin temporarily.
            motion.ReviewView(0);
            Frame();
            Renderer[] parts = motion.animator.GetComponentsInChildren<Renderer>();
            // Records each renderer's own enabled state, so renderers that started out disabled
            // stay disabled after the room shot.
            bool[] flags = System.Array.ConvertAll(parts, p => p.enabled);
            try
            {
                foreach (Renderer part in parts)
                    part.enabled = false;
                for (int frame = 0; frame < 24; frame++)
                    yield return null;
                yield return new WaitForEndOfFrame();
                Save(folder + "/room.png");
            }
            finally
            {
                for (int i = 0; i < parts.Length; i++)
                    parts[i].enabled = flags[i];
            }
        }
        finally
        {
            lighting.air = previousMode;
            lighting.Apply();
            eyes.preview = previousEyes;
            motion.RestoreReviewState(state);
            Frame();
        }
        // Preserve the exact audited authored state beside the pixels.
        File.WriteAllText(folder + "/capture.done", System.DateTime.Now.ToString("o") + " Actual Game frames, ungraded; " +
            Screen.width + "x" + Screen.height + "\n" + motion.AuditSnapshot());
    }

    void Save(string path)
    {
        // Grabs the whole screen at its current resolution, writes it as a PNG and destroys the
        // temporary texture.
        Texture2D image = ScreenCapture.CaptureScreenshotAsTexture();
        File.WriteAllBytes(path, image.EncodeToPNG());
        Destroy(image);
    }
}
