/*
 * Puts the scene into fixed review poses and views through the sibling StudySpaceMotion component,
 * waits for the frame to settle, reads the rendered screen with ScreenCapture and writes the
 * images as PNG files. Each public method only starts a coroutine, so the files appear over the
 * following frames. A text marker file is written after the last image, so it exists only if the
 * whole sequence finished. Between shots the sequences switch characters, eye preview modes,
 * detail materials or hair gloss to build comparison sets. AlignmentValidation, EyeFrames and
 * GlossCheckFrames undo their changes in a finally block; RuskDetailsFrames and CaptureFrame undo
 * theirs only after a normal finish.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>Runtime review captures from the actual Game app.</summary>
public sealed class StudyGameCapture : MonoBehaviour
{
    public void Capture(string path)
    {
        StartCoroutine(CaptureFrame(path));
    }

    public void CaptureAlignmentValidation(string path)
    {
        StartCoroutine(AlignmentValidation(path));
    }

    IEnumerator AlignmentValidation(string path)
    {
        Directory.CreateDirectory(path);
        var motion = GetComponent<StudySpaceMotion>();
        var alignment = GetComponent<StudyRuskAlignment>();
        // The alignment is reset first, and the loop below switches characters until the
        // animator's name contains "Rusk", so every run starts from the same character.
        alignment.Restore(); alignment.ApplyLook(true);
        while (!motion.animator.name.Contains("Rusk")) motion.SwitchCharacter();
        // The review state saved here is restored in the finally block, even if a capture throws.
        var saved = motion.SaveReviewState();
        // Reference framing is turned off for the run and its earlier value is put back in the
        // finally block.
        bool framing = alignment.useReferenceFraming; alignment.useReferenceFraming = false;
        motion.SetReview(true);
        try
        {
            // The file name uses the animator's name before SwitchCharacter runs, so each of the
            // three shots is named after the character it shows.
            for (int character = 0; character < 3; character++)
            {
                motion.ReviewPose(2, 1.8f); motion.ReviewView(1); motion.ReviewOrbit(0f);
                for (int i = 0; i < 8; i++) yield return null;
                // Waiting for the end of the frame lets the screenshot contain the fully rendered
                // frame, after eight plain frames for the pose to settle.
                yield return new WaitForEndOfFrame();
                Texture2D t = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(path + "/character_" + motion.animator.name + ".png", t.EncodeToPNG()); Destroy(t);
                motion.SwitchCharacter();
            }
            motion.ReviewPose(1, 0f); motion.ReviewView(2);
            // 120 steps of 1/30 s sample four seconds of motion while the orbit follows
            // sin(i/119·2π)·18. At i=0 it is 0, near i=30 it is about +18, near i=89 about −18,
            // and at i=119 it is back to 0.
            for (int i = 0; i < 120; i++)
            {
                motion.Sample(1f / 30f);
                motion.ReviewOrbit(Mathf.Sin(i / 119f * Mathf.PI * 2f) * 18f);
                yield return null;
                // Only steps 0, 10, …, 110 are captured, which gives twelve files, turn_00 to
                // turn_11.
                if (i % 10 == 0) { yield return new WaitForEndOfFrame(); Texture2D t = ScreenCapture.CaptureScreenshotAsTexture(); File.WriteAllBytes(path + "/turn_" + (i / 10).ToString("D2") + ".png", t.EncodeToPNG()); Destroy(t); }
            }
        }
        finally { alignment.useReferenceFraming = framing; motion.RestoreReviewState(saved); }
        // The marker text includes the motion audit snapshot taken after the review state is
        // restored.
        File.WriteAllText(path + "/validation.done", "Three characters and 120 rendered turning frames, 12 actual Game samples. " + motion.AuditSnapshot());
    }

    public void CaptureRuskEyes(string path)
    {
        StartCoroutine(EyeFrames(path));
    }

    IEnumerator EyeFrames(string path)
    {
        Directory.CreateDirectory(path);
        var motion = GetComponent<StudySpaceMotion>();
        var eyes = motion.face.GetComponent<StudyRuskEyes>();
        motion.SetReview(true);
        try
        {
            // Preview modes 1 to 6 write eyes1.png to eyes6.png.
            for (int mode = 1; mode <= 6; mode++)
            {
                eyes.preview = mode;
                for (int i = 0; i < 8; i++) motion.ReviewPose(0, 1.8f);
                motion.ReviewView(2); motion.ReviewOrbit(0f);
                for (int i = 0; i < 8; i++) yield return null;
                yield return new WaitForEndOfFrame();
                var t = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(path + "/eyes" + mode + ".png", t.EncodeToPNG()); Destroy(t);
            }
            eyes.preview = 0;
            // Three sample times of pose 2 write wave0.png to wave2.png, with the eye preview back
            // at 0.
            float[] times = { 0.9f, 1.32f, 1.9f };
            for (int mode = 0; mode < times.Length; mode++)
            {
                for (int i = 0; i < 8; i++) motion.ReviewPose(2, times[mode]);
                motion.ReviewView(2);
                for (int i = 0; i < 8; i++) yield return null;
                yield return new WaitForEndOfFrame();
                var t = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(path + "/wave" + mode + ".png", t.EncodeToPNG()); Destroy(t);
            }
        }
        finally { eyes.preview = 0; motion.ReviewPose(0, 0f); motion.ReviewView(1); motion.SetReview(false); }
        File.WriteAllText(path + "/capture.done", "Six eye poses + three wave timing samples, actual final Game frames.");
    }

    public void CaptureRuskDetails(string path)
    {
        StartCoroutine(RuskDetailsFrames(path));
    }

    public void CaptureGlossCheck(string path)
    {
        StartCoroutine(GlossCheckFrames(path));
    }

    IEnumerator GlossCheckFrames(string path)
    {
        Directory.CreateDirectory(path);
        var motion = GetComponent<StudySpaceMotion>();
        var details = GetComponent<StudyRuskDetails>();
        motion.SetReview(true);
        details.details = true; details.Apply();
        // Gathers the distinct materials in every slot's after list whose name contains "Hair".
        // details is enabled just before this and the original gloss values are read before any
        // are changed.
        var materials = details.slots.SelectMany(s => s.after).Distinct().Where(m => m.name.Contains("Hair")).ToArray();
        var oldGloss = materials.Select(m => m.GetFloat("_GlossIntensity")).ToArray();
        try
        {
            // Two orbit angles (0 and 18) by two versions make four files: gloss0_off, gloss0_on,
            // gloss1_off, gloss1_on. "off" sets the intensity to 0 and "on" puts back the saved
            // value.
            for (int angle = 0; angle < 2; angle++)
                for (int version = 0; version < 2; version++)
                {
                    for (int i = 0; i < materials.Length; i++) materials[i].SetFloat("_GlossIntensity", version == 0 ? 0f : oldGloss[i]);
                    for (int i = 0; i < 8; i++) motion.ReviewPose(0, 1.8f);
                    motion.ReviewView(2); motion.ReviewOrbit(angle == 0 ? 0 : 18);
                    for (int i = 0; i < 8; i++) yield return null;
                    yield return new WaitForEndOfFrame();
                    var t = ScreenCapture.CaptureScreenshotAsTexture();
                    File.WriteAllBytes(path + "/gloss" + angle + "_" + (version == 0 ? "off" : "on") + ".png", t.EncodeToPNG()); Destroy(t);
                }
        }
        finally
        {
            // Each material gets back the gloss value read at the same index before the loop.
            for (int i = 0; i < materials.Length; i++) materials[i].SetFloat("_GlossIntensity", oldGloss[i]);
            motion.ReviewOrbit(0f); motion.ReviewView(1); motion.SetReview(false);
        }
        File.WriteAllText(path + "/gloss.done", "Only dynamic gloss intensity changed. Authored texture unchanged.");
    }

    IEnumerator RuskDetailsFrames(string path)
    {
        Directory.CreateDirectory(path);
        var motion = GetComponent<StudySpaceMotion>(); var details = GetComponent<StudyRuskDetails>();
        motion.SetReview(true);
        // Four shots with two versions each make eight files. Shot 0 uses view 1, the others view
        // 2; shot 2 orbits 18; shot 3 uses pose 1 at time 3.3. The before version turns details
        // off and the after version turns them on.
        for (int shot = 0; shot < 4; shot++)
            for (int version = 0; version < 2; version++)
            {
                for (int i = 0; i < 8; i++) motion.ReviewPose(shot == 3 ? 1 : 0, shot == 3 ? 3.3f : 1.8f);
                motion.ReviewView(shot == 0 ? 1 : 2); motion.ReviewOrbit(shot == 2 ? 18 : 0);
                details.details = version == 1; details.Apply();
                for (int i = 0; i < 8; i++) yield return null;
                yield return new WaitForEndOfFrame();
                var t = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(path + "/shot" + shot + "_" + (version == 0 ? "before" : "after") + ".png", t.EncodeToPNG()); Destroy(t);
            }
        // Details are left on at the end, whatever they were before. Without a finally block, an
        // exception leaves review mode on.
        details.details = true; details.Apply(); motion.ReviewOrbit(0f); motion.ReviewView(1);
        motion.SetReview(false);
        File.WriteAllText(path + "/capture.done", "Actual final Game frame pairs: " + Screen.width + "x" + Screen.height);
    }

    /// <summary>
    /// Here path names the PNG file itself, not a folder; its parent directory is created and the
    /// marker is written as path + ".done".
    /// </summary>
    IEnumerator CaptureFrame(string path)
    {
        var motion = GetComponent<StudySpaceMotion>();
        motion.SetReview(true);
        for (int i = 0; i < 8; i++) motion.ReviewPose(0, 1.8f);
        motion.ReviewView(1);
        for (int i = 0; i < 3; i++) yield return null;
        yield return new WaitForEndOfFrame();
        Texture2D texture = ScreenCapture.CaptureScreenshotAsTexture();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, texture.EncodeToPNG());
        Destroy(texture);
        File.WriteAllText(path + ".done", "Actual final Game frame: " + Screen.width + "x" + Screen.height);
        motion.SetReview(false);
    }
}
