// Stand-in for UnityEngine.Networking (not Unity's code): only what the project calls.
// Audio over HTTP: the body is fetched like any request; a .wav body becomes a clip of its length,
// other formats (no decoder here) an empty clip.
using System.IO;

namespace UnityEngine.Networking
{
    public static partial class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
    }

    public partial class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string name;
        AudioClip clip;

        public DownloadHandlerAudioClip(string url, AudioType audioType) { name = Path.GetFileNameWithoutExtension(url); }

        public AudioClip audioClip
        {
            get
            {
                if (clip || received == null) return clip;
                var tmp = Path.GetTempFileName();
                try
                {
                    File.WriteAllBytes(tmp, received);
                    clip = Resources.Readers.TryGetValue(".wav", out var read) ? read(tmp) as AudioClip : null;
                }
                finally { File.Delete(tmp); }
                clip = clip ? clip : AudioClip.Create(name, 0, 1, 44100, false);
                clip.name = name;
                return clip;
            }
        }

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }
}
