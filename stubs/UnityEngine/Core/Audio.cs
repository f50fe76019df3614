// Stand-in for UnityEngine (not Unity's code): only what the project calls.
// Audio output is plain: a source keeps its clip, volume and play position (counted on the unscaled
// clock, so a clip ends when its length has passed) and makes no sound; its output is silence.
// AudioClips load from .wav (the header gives the length).
using System;
using System.IO;

namespace UnityEngine
{
    public enum FFTWindow { BlackmanHarris = 5 }
    public enum AudioType { MPEG = 13 }

    public partial class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            AudioListener.volume = 1f;
            AudioListener.pause = false;
            Resources.Readers[".wav"] = Wav;
        }

        /// <summary>Reads a RIFF/WAVE header: channels, rate and the data chunk's length.</summary>
        static Object Wav(string file)
        {
            using (var r = new BinaryReader(File.OpenRead(file)))
            {
                if (new string(r.ReadChars(4)) != "RIFF") return null;
                r.ReadInt32();
                if (new string(r.ReadChars(4)) != "WAVE") return null;
                int ch = 1, rate = 44100, bits = 16;
                while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
                {
                    string id = new string(r.ReadChars(4));
                    int size = r.ReadInt32();
                    long next = r.BaseStream.Position + size + (size & 1);
                    if (id == "fmt ") { r.ReadInt16(); ch = r.ReadInt16(); rate = r.ReadInt32(); r.ReadInt32(); r.ReadInt16(); bits = r.ReadInt16(); }
                    else if (id == "data")
                        return Create(Path.GetFileNameWithoutExtension(file), size / Math.Max(1, ch * bits / 8), ch, rate, false);
                    r.BaseStream.Position = next;
                }
                return null;
            }
        }
    }

    public partial class AudioSource : Behaviour
    {
        AudioClip m_Clip;
        float offset;          // position when last started or paused
        double startedAt = -1; // unscaled time of the last Play/UnPause, -1 while not running

        public AudioClip clip { get => m_Clip; set { m_Clip = value; offset = 0f; startedAt = -1; } }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }

        float Elapsed => startedAt < 0 ? offset : offset + (float)(Time.unscaledTimeAsDouble - startedAt) * pitch;

        /// <summary>Seconds into the clip; wraps for a looping clip.</summary>
        public float time
        {
            get
            {
                float len = m_Clip ? m_Clip.length : 0f;
                float t = Elapsed;
                return len <= 0f ? 0f : loop ? t % len : Mathf.Min(t, len);
            }
            set { offset = Mathf.Max(0f, value); if (startedAt >= 0) startedAt = Time.unscaledTimeAsDouble; }
        }

        public bool isPlaying => startedAt >= 0 && m_Clip && (loop || Elapsed < m_Clip.length);

        /// <summary>Plays from the current position (0 after Stop or once the clip has run out).</summary>
        public void Play()
        {
            float t = time;
            offset = m_Clip && !loop && t >= m_Clip.length ? 0f : t;
            startedAt = Time.unscaledTimeAsDouble;
        }
        public void Pause() { if (startedAt < 0) return; offset = time; startedAt = -1; }
        public void Stop() { offset = 0f; startedAt = -1; }

        /// <summary>The samples being played: silence.</summary>
        public void GetOutputData(float[] samples, int channel) => Array.Clear(samples, 0, samples.Length);
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) => Array.Clear(samples, 0, samples.Length);
    }

    public static partial class AudioListener
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public static partial class AudioSettings
    {
        public static int outputSampleRate => 48000;
    }
}
