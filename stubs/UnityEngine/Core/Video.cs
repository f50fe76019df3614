// Stand-in for UnityEngine.Video (not Unity's code): only what the project calls.
// Plain: a player keeps its settings and a playing flag; no frame is decoded.
namespace UnityEngine.Video
{
    public enum VideoRenderMode { RenderTexture = 2 }
    public enum VideoAudioOutputMode { None = 0 }
    public enum VideoAspectRatio { FitOutside = 4 }

    public partial class VideoPlayer : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public VideoAspectRatio aspectRatio { get; set; }
        public RenderTexture targetTexture { get; set; }
        public string url { get; set; }
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }
}
