/*
 * Renders a spawned cover participant into a 640x640 off-screen texture through a dedicated
 * camera. Setting Active spawns the participant through the ICoverDancer service and caches its
 * renderers, or despawns it and clears them. LateUpdate frames the participant once, a couple of
 * frames after spawning, and keeps the camera enabled only once that is done. Render-pipeline
 * begin/end callbacks switch the cached renderers on just for this camera's render and force them
 * off again afterwards. Create must be used so Setup builds the texture, the camera and the
 * callbacks.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Game.Contracts;
using Game.Core;

namespace Game.Presentation
{
    // The cover participant is rendered by this camera ONLY, into an
    // off-screen RenderTexture. The scene camera is left untouched; the
    // participant is kept out of other cameras by a renderer-level
    // forceRenderingOff cycle around this camera only.
    public sealed class MusicCoverCam : MonoBehaviour
    {
        /// <summary>
        /// Passed to Spawn and matched by the culling mask int.MinValue, whose only set bit is bit
        /// 31.
        /// </summary>
        const int Layer = 31;
        Camera cam;
        RenderTexture rt;
        Renderer[] rends = new Renderer[0];
        ICoverDancer dancer;
        Transform root;
        bool wanted;
        bool framed;
        int spawnFrame;

        public RenderTexture Texture { get { return rt; } }

        // Drives the participant's dance mode while it is spawned.
        public bool Dancing
        {
            // Has no effect until a participant has been spawned.
            set { if (dancer != null && root) dancer.Dancing = value; }
        }

        public bool Active
        {
            get { return wanted; }
            set
            {
                // Setting the same value again returns here, so Spawn and Despawn are never called
                // twice in a row.
                if (wanted == value) return;
                wanted = value;
                if (value)
                {
                    dancer = Services.Get<ICoverDancer>();
                    root = dancer != null ? dancer.Spawn(Layer) : null;
                    // The true argument includes inactive children; with no dancer or a null root
                    // this is an empty array.
                    rends = root ? root.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
                    framed = false;
                    spawnFrame = Time.frameCount;
                }
                else
                {
                    if (dancer != null) dancer.Despawn();
                    root = null;
                    rends = new Renderer[0];
                }
                // Stays off when spawning produced no root; afterwards LateUpdate keeps it equal
                // to framed.
                if (cam) cam.enabled = value && root;
            }
        }

        public static MusicCoverCam Create()
        {
            var go = new GameObject("MusicCoverCam");
            // The object survives scene loads, so the pipeline subscriptions live until OnDestroy.
            DontDestroyOnLoad(go);
            var c = go.AddComponent<MusicCoverCam>();
            c.Setup();
            return c;
        }

        void Setup()
        {
            rt = new RenderTexture(640, 640, 24, RenderTextureFormat.ARGB32) { name = "MusicCover" };
            cam = gameObject.AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0, 0, 0, 0);
            cam.cullingMask = int.MinValue; // layer 31 only
            cam.fieldOfView = 30f;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 20f;
            cam.allowHDR = false;
            cam.allowMSAA = false;
            cam.targetTexture = rt;
            cam.enabled = false;
            RenderPipelineManager.beginCameraRendering += Begin;
            RenderPipelineManager.endCameraRendering += End;
        }

        void OnDestroy()
        {
            RenderPipelineManager.beginCameraRendering -= Begin;
            RenderPipelineManager.endCameraRendering -= End;
            if (rt) rt.Release();
        }

        void LateUpdate()
        {
            if (!wanted || !root) return;
            // Frame ONCE, a couple of frames after spawning: from below the
            // waist to just above the head, centered, looking at the midpoint
            // from in front of the participant and slightly above.
            if (!framed && Time.frameCount > spawnFrame + 1)
            {
                framed = true;
                var head = dancer.Head;
                // Falls back to 1.4 times the root's vertical scale when there is no head.
                float h = head ? head.position.y - root.position.y : 1.4f * root.lossyScale.y;
                // With h = 1.3: top = 1.48, bot = 0.585, so c is about 1.03.
                float top = h + 0.18f * h / 1.3f, bot = h * 0.45f;
                float c = (top + bot) * 0.5f;
                // Distance at which the span plus 4% fills the vertical field of view: 0.895 *
                // 1.04 / 2 / tan(15°) is about 1.74.
                float dist = (top - bot) * 1.04f * 0.5f / Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
                var fwd = root.forward; fwd.y = 0f; fwd.Normalize();
                var at = root.position + Vector3.up * c;
                // Raised by 6% of the distance so the camera looks slightly down at the midpoint.
                var camPos = at + fwd * dist + Vector3.up * (0.06f * dist);
                transform.SetPositionAndRotation(camPos, Quaternion.LookRotation(at - camPos));
            }
            cam.enabled = framed;
        }

        void Begin(ScriptableRenderContext ctx, Camera c)
        {
            if (c != cam) return;
            // Callbacks fire for every camera, so only this camera's render sees the renderers.
            for (int i = 0; i < rends.Length; i++) if (rends[i]) rends[i].forceRenderingOff = false;
        }

        void End(ScriptableRenderContext ctx, Camera c)
        {
            if (c != cam) return;
            for (int i = 0; i < rends.Length; i++) if (rends[i]) rends[i].forceRenderingOff = true;
        }
    }
}
