/*
 * Speaks matched script lines aloud from per-id clips and publishes a smoothed loudness.
 * Said-events interrupt current playback, while non-AI messages queue behind it. Speak turns text
 * into ids through VoiceIndex and enqueues every clip it can load. Update plays the queue one clip
 * at a time and writes level and speaking state to VoiceActivity each frame, while volume and
 * on/off are kept in Persistence.
 */
using System.Collections.Generic;
using Game.Contracts;
using Game.Core;
using UnityEngine;

namespace Game.Presentation.Audio
{
    /// <summary>系统播报语音：订阅 CharacterSaid 与 MessageArrived，用 VoiceIndex 匹配成剧本 voice id，
    /// 在 Resources 里取 Voice/Rusk/&lt;id&gt; 播放——没有剪辑就沉默。AI 回复跳过。</summary>
    public sealed class VoicePlayer : MonoBehaviour
    {
        public static float Volume
        {
            get => Persistence.GetFloat("audio.voice", 1f);
            // Clamped only on write; a stored value is read back as it is.
            set => Persistence.SetFloat("audio.voice", Mathf.Clamp01(value));
        }
        public static bool Enabled
        {
            get => Persistence.GetInt("audio.voiceon", 1) == 1;
            // Turning voice off also drops any queued and playing clips.
            set { Persistence.SetInt("audio.voiceon", value ? 1 : 0); if (!value && instance) instance.StopAll(); }
        }

        private static VoicePlayer instance;

        /// <summary>
        /// Runs after the first scene loads, and the created object survives scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // 常驻挂件：跨场景保留。
            if (instance) return;
            var go = new GameObject("VoicePlayer");
            DontDestroyOnLoad(go);
            go.AddComponent<VoicePlayer>();
        }

        private readonly Queue<AudioClip> queue = new Queue<AudioClip>();
        private AudioSource src;
        private float level;
        private readonly float[] buf = new float[256];

        private void Awake()
        {
            instance = this;
            src = gameObject.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 0f;
            src.loop = false;
        }

        private void OnEnable()
        {
            Events.Subscribe<CharacterSaid>(OnSaid);
            Events.Subscribe<MessageArrived>(OnMessage);
        }
        private void OnDisable()
        {
            Events.Unsubscribe<CharacterSaid>(OnSaid);
            Events.Unsubscribe<MessageArrived>(OnMessage);
            // Resets shared state so nothing stays marked as speaking once this component stops.
            VoiceActivity.Speaking = false;
            VoiceActivity.Level = 0f;
        }

        private void OnSaid(CharacterSaid e) => Speak(e.text, interrupt: true);
        private void OnMessage(MessageArrived e)
        {
            if (string.IsNullOrEmpty(e.text) || e.text.StartsWith("[")) return;
            if (e.ai) return;     // AI 回复不念
            Speak(e.text, interrupt: false);
        }

        /// <summary>供外部直接调用。</summary>
        public static int Say(string text, bool interrupt = true)
            => instance ? instance.Speak(text, interrupt) : 0;

        /// <summary>
        /// Returns the number of matched ids, which can exceed the clips actually queued when some
        /// ids have no asset.
        /// </summary>
        private int Speak(string text, bool interrupt)
        {
            if (!Enabled || Modes.Busy || string.IsNullOrEmpty(text)) return 0;
            var ids = VoiceIndex.Match(text);
            if (ids.Count == 0) return 0;
            // Interrupts only after a match, so unmatched text never cuts off current speech.
            if (interrupt) StopAll();
            foreach (var id in ids)
            {
                var clip = Resources.Load<AudioClip>("Voice/Rusk/" + id);
                if (clip) queue.Enqueue(clip);
            }
            return ids.Count;
        }

        private void StopAll()
        {
            queue.Clear();
            if (src) src.Stop();
        }

        private void Update()
        {
            src.volume = Volume;
            if (!src.isPlaying && queue.Count > 0)
            {
                src.clip = queue.Dequeue();
                src.Play();
            }
            // 说话响度：输出缓冲 RMS × 增益再过包络。
            float target = 0f;
            if (src.isPlaying)
            {
                src.GetOutputData(buf, 0);
                float s = 0f;
                for (int i = 0; i < buf.Length; i++) s += buf[i] * buf[i];
                // RMS of 256 output samples, scaled by 18 and divided by Volume (at least 0.2);
                // for example, RMS 0.02 at Volume 0.5 gives 0.72, capped at 1.
                target = Mathf.Clamp01(Mathf.Sqrt(s / buf.Length) * 18f / Mathf.Max(0.2f, Volume));
            }
            // Frame-rate independent envelope on unscaled time that rises at rate 30 and falls at
            // 14; at 60 fps it closes about 39% of the gap per frame going up and 21% going down.
            level = Mathf.Lerp(level, target, 1f - Mathf.Exp(-Time.unscaledDeltaTime * (target > level ? 30f : 14f)));
            VoiceActivity.Level = level;
            // Also true between clips while the queue still holds any.
            VoiceActivity.Speaking = src.isPlaying || queue.Count > 0;
        }
    }
}
