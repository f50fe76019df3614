// Stand-in for UnityEngine (not Unity's code): only what the project calls.
// A particle system only knows whether it is playing and emitting; nothing is simulated or drawn.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmitting = 1 }

    public partial class ParticleSystem : Component
    {
        [SerializeField] bool m_PlayOnAwake = true;
        bool playing;

        void Awake() { if (m_PlayOnAwake) Play(); }

        public bool isPlaying => playing;
        public void Play(bool withChildren = true) { playing = true; }
        /// <summary>StopEmitting lets live particles finish; the stand-in has none, so both stop at once.</summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { playing = false; }
    }
}
