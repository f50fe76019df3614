/*
 * Keeps six looping ambience tracks, each with its own level, under one master level, and restores
 * them all from Persistence on start. Awake builds one child AudioSource per id, using a Resources
 * clip when one exists and otherwise a looping silent clip driven by an AmbienceSynth on the same
 * object. Set, SetMaster and UsePreset store the new values and then call Apply, which turns level
 * × master into a volume or synth gain and starts or stops each source. The index order of Ids,
 * Labels and each Presets row must stay aligned.
 */
using Game.Core;
using UnityEngine;

namespace Game.Presentation
{
    /// <summary>环境声混音：六条循环轨，各自音量 + 一个总音量 + 几个预设。
    /// 有 Resources/Ambience/{id} 音效就用真实音效，没有就用代码合成的底噪兜底（AmbienceSynth）。
    /// 六条轨就是混音台的六根推子。</summary>
    public sealed class AmbienceMixer : MonoBehaviour
    {
        public static readonly string[] Ids = { "engine", "vent", "rain", "keys", "pages", "coffee" };
        public static readonly string[] Labels = { "引擎低鸣", "通风", "舱内雨声", "键盘声", "翻书", "咖啡机" };
        // 预设 = 六个音量（engine, vent, rain, keys, pages, coffee）
        public static readonly string[] PresetNames = { "安静工作", "雨夜", "深空", "咖啡馆", "全部关掉", "我的混音" };
        /// <summary>
        /// Rows follow the Ids order. PresetNames has one more entry than this table, and that last
        /// index is served by Load instead of a row.
        /// </summary>
        static readonly float[][] Presets =
        {
            new[] { .25f, .15f, 0f, .20f, .10f, 0f },
            new[] { .15f, .10f, .6f, 0f, .10f, 0f },
            new[] { .5f, .3f, 0f, 0f, 0f, 0f },
            new[] { .1f, .1f, 0f, .25f, .15f, .45f },
            new float[6],
        };

        readonly AudioSource[] sources = new AudioSource[6];
        readonly AmbienceSynth[] synths = new AmbienceSynth[6];
        readonly float[] levels = new float[6];
        public float Master { get; private set; } = 1f;
        public int Preset { get; private set; }

        void Awake()
        {
            int sr = AudioSettings.outputSampleRate;
            // One second of mono at the output rate. Its content doesn't matter because the synth
            // overwrites every sample; it only keeps the source playing so the filter callback
            // runs.
            var silent = AudioClip.Create("silence", sr, 1, sr, false); // 合成轨用的占位循环
            for (int i = 0; i < Ids.Length; i++)
            {
                var go = new GameObject("Ambience_" + Ids[i]);
                go.transform.SetParent(transform, false);
                var src = go.AddComponent<AudioSource>();
                src.loop = true;
                src.spatialBlend = 0f;
                src.playOnAwake = false;
                var clip = Resources.Load<AudioClip>("Ambience/" + Ids[i]);
                if (clip)
                    src.clip = clip;
                else
                {
                    src.clip = silent;
                    var synth = go.AddComponent<AmbienceSynth>();
                    synth.kind = i;
                    synth.rate = sr;
                    synths[i] = synth;
                }
                sources[i] = src;
            }
            // The stored preset index is only restored for display. The levels come from the
            // per-track keys, and fall back to the first preset row when a key is absent.
            Preset = Persistence.GetInt("ambience.preset", 0);
            for (int i = 0; i < Ids.Length; i++)
                levels[i] = Persistence.GetFloat("ambience." + Ids[i], Presets[0][i]);
            Master = Persistence.GetFloat("audio.ambience", 1f);
            Apply();
        }

        public float Get(int i) => levels[i];

        public void Set(int i, float v)
        {
            levels[i] = Mathf.Clamp01(v);
            Persistence.SetFloat("ambience." + Ids[i], levels[i]);
            Apply();
        }

        public void SetMaster(float v)
        {
            Master = Mathf.Clamp01(v);
            Persistence.SetFloat("audio.ambience", Master);
            Apply();
        }

        public void UsePreset(int p)
        {
            Preset = p;
            Persistence.SetInt("ambience.preset", p);
            // Index 5, and any index past the table, loads the saved custom mix. Each Set call
            // clamps, persists and reapplies one track.
            var v = p < Presets.Length ? Presets[p] : Load(); // 最后一个预设 =「我的混音」
            for (int i = 0; i < Ids.Length; i++)
                Set(i, v[i]);
        }

        // —— 自定义混音：把当前的六推子存成自己的一组（磁盘）
        public void SaveMine()
        {
            for (int i = 0; i < Ids.Length; i++)
                Persistence.SetFloat("ambience.mine." + Ids[i], levels[i]);
            Preset = PresetNames.Length - 1;
            Persistence.SetInt("ambience.preset", Preset);
            Persistence.Flush();
        }

        /// <summary>
        /// Reads the saved custom mix. A track with no saved value falls back to its current level,
        /// so that track stays unchanged.
        /// </summary>
        float[] Load()
        {
            var v = new float[Ids.Length];
            for (int i = 0; i < v.Length; i++)
                v[i] = Persistence.GetFloat("ambience.mine." + Ids[i], levels[i]);
            return v;
        }

        void Apply()
        {
            for (int i = 0; i < sources.Length; i++)
            {
                var s = sources[i];
                if (!s)
                    continue;
                // Example: level 0.5 with master 0.4 gives 0.2, which is above the 0.001
                // threshold, so the source plays. At 0 the source is stopped rather than left
                // running silent.
                float v = levels[i] * Master;
                s.volume = synths[i] ? 1f : v; // 合成轨的音量走 gain
                if (synths[i])
                    synths[i].gain = v;
                if (v > 0.001f && !s.isPlaying)
                    s.Play();
                else if (v <= 0.001f && s.isPlaying)
                    s.Stop();
            }
        }
    }
}
