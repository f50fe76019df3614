using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Copies one camera's motion vectors into a target texture when that camera finishes rendering,
/// stamped with the frame, so a capture can tell vectors of its own frame from stale ones.
/// </summary>
public static class StudyMotionVectorsFeature
{
    static Camera camera;
    static RenderTexture target;
    public static int LastCapturedFrame { get; private set; } = -1;
    /// <summary>
    /// Why the last render of the camera gave no copy; null after a good copy.
    /// </summary>
    public static string LastFailure { get; private set; }
    public static bool HasCaptureForCurrentFrame => target && LastCapturedFrame == Time.frameCount;

    public static void SetTarget(Camera source, RenderTexture destination)
    {
        camera = source; target = destination;
        LastCapturedFrame = -1; LastFailure = null;
        // Removing first keeps a second SetTarget from subscribing twice.
        RenderPipelineManager.endCameraRendering -= Copy;
        RenderPipelineManager.endCameraRendering += Copy;
    }

    public static void ClearTarget(Camera source)
    {
        if (source != camera) return;
        RenderPipelineManager.endCameraRendering -= Copy;
        camera = null; target = null;
    }

    static void Copy(ScriptableRenderContext context, Camera rendered)
    {
        if (rendered != camera || !target) return;
        if ((rendered.depthTextureMode & DepthTextureMode.MotionVectors) == 0) { LastFailure = "Camera " + rendered.name + " renders no motion vectors"; return; }
        // The pipeline publishes this frame's vectors under this global name.
        Texture vectors = Shader.GetGlobalTexture("_MotionVectorTexture");
        if (!vectors) { LastFailure = "No motion vector texture in frame " + Time.frameCount; return; }
        Graphics.Blit(vectors, target);
        LastCapturedFrame = Time.frameCount;
        LastFailure = null;
    }
}
