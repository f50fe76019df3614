/*
 * Builds a playlist from a fixed catalog plus any other clips found under Resources/Music, and
 * plays it through one 2D AudioSource added on Awake. The on/off state, track index, play mode and
 * volume are persisted, and Start resumes playback if it was on. Member-only tracks are skipped
 * while Member.Active is false, both when picking the next track and in Update, which steps
 * forward if the current track becomes locked. Update also advances when a clip ends, following
 * Loop, RepeatOne or Shuffle. Tracks without a loaded clip go through Fetch; FetchRun downloads an
 * MP3 from StreamingAssets, keeps only one downloaded remote clip and starts it if it is still
 * current.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Game.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace Game.Presentation
{
    public sealed class MusicPlayer : MonoBehaviour
    {
        public sealed class Track
        {
            public string id, title, mood;
            public bool member;
            public AudioClip clip; // 本地清单 + 已下载的 OST
            public bool remote;    // OST 目录：打包时只带标题，完整音频按需拉取
            public float secs;     // 清单里写的时长，下载前就能显示与定位
            Texture2D art;
            bool artTried;
            /// <summary>
            /// Ready ignores membership; locking is checked separately through Locked.
            /// </summary>
            public bool Ready => clip != null || remote;
            public float Seconds => clip ? clip.length : secs;
            public Texture2D Art
            {
                get
                {
                    // The cover is looked up once from Resources/MusicCovers/<id>; a missing cover
                    // stays null and is not looked up again.
                    if (!artTried) { artTried = true; art = Resources.Load<Texture2D>("MusicCovers/" + id); }
                    return art;
                }
            }
        }

        // 内置曲目：文件名、显示名、情绪标签、是否会员专属、时长
        static readonly (string file, string title, string mood, bool member, float seconds)[] Catalog =
        {
            ("orbit_morning","Orbit Morning","早上",false,203f),
            ("desk_lamp_study","Desk Lamp Study","专注",false,103.3f),
            ("quiet_focus","Quiet Focus","专注",false,173.6f),
            ("station_rain","Station Rain","雨天",false,162.3f),
            ("starlight_lullaby","Starlight Lullaby","睡前",false,174f),
            ("goodnight_earth","Goodnight, Earth","睡前",false,209.9f),
            ("earthrise_coffee","Earthrise Coffee","休息",true,181.7f),
            ("sunday_morning","Sunday Morning","早上",true,143.2f),
            ("late_night_code","Late Night Code","专注",true,188.6f),
            ("rainy_library","Rainy Library","雨天",true,185.1f),
            ("midnight_shift","Midnight Shift","深夜",true,198.9f),
            ("kitchen_window","Kitchen Window","做饭",true,110f),
            ("supply_ship","Supply Ship Arrives","轻快",true,131f),
            ("spring_blossom","Spring Blossom Orbit","春天",true,86.8f),
            ("summer_afternoon","Summer Afternoon","夏天",true,197.3f),
            ("autumn_leaves","Autumn Leaves Drift","秋天",true,193.5f),
            ("winter_cocoa","Winter Cocoa","冬天",true,162.6f),
            ("aurora","Aurora Over the Pole","极光",true,208.7f),
            ("lunar_orbit","Lunar Orbit","月球",true,224.8f),
            ("nebula_drift","Nebula Drift","星云",true,187.7f),
        };

        public bool HasTracks { get; private set; }

        /// <summary>
        /// Empty until Awake fills it, so Count reads 0 before then.
        /// </summary>
        Track[] tracks = new Track[0];
        AudioSource src;
        int index;
        bool playing;
        float volume = 0.6f;
        bool muted;
        Mode mode;
        const string KeyVolume = "audio.music";
        const bool Web = false;
        readonly System.Random rng = new System.Random();
        /// <summary>
        /// Index of the track whose download is in flight, or -1; FetchRun compares against it to
        /// drop results for a track that is no longer wanted.
        /// </summary>
        int loadingIndex = -1;

        void Awake()
        {
            var list = new List<Track>();
            var have = new HashSet<string>();
            var clips = Resources.LoadAll<AudioClip>("Music");
            var byName = new Dictionary<string, AudioClip>();
            // Keyed by clip name; if two clips share a name, the later one wins.
            foreach (var c in clips) byName[c.name] = c;
            foreach (var e in Catalog)
            {
                byName.TryGetValue(e.file, out var c);
                // A catalog entry with no matching clip keeps a null clip and is marked remote
                // only when Web is set.
                list.Add(new Track { id = e.file, title = e.title, mood = e.mood, member = e.member, clip = c, secs = e.seconds, remote = c == null && Web });
                have.Add(e.file);
            }
            var extra = new List<AudioClip>();
            // Clips not named in the catalog are appended in ordinal name order, with no mood and
            // no member flag, so their order does not depend on load order.
            foreach (var c in clips) if (!have.Contains(c.name)) extra.Add(c);
            extra.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
            foreach (var c in extra) list.Add(new Track { id = c.name, title = c.name, mood = "", clip = c });
            tracks = list.ToArray();
            // HasTracks ignores membership, so it can be true while every ready track is locked.
            HasTracks = list.Exists(t => t.Ready);
            src = gameObject.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = false;
            src.spatialBlend = 0f;
            volume = Persistence.GetFloat(KeyVolume, 0.6f);
            src.volume = volume;
            // The stored mode is clamped to the three enum values.
            mode = (Mode)Mathf.Clamp(Persistence.GetInt("audio.music.mode", 0), 0, 2);
            // The saved index is clamped into range (0 when the list is empty), then moved forward
            // to a playable track if that one is not ready.
            index = Mathf.Clamp(Persistence.GetInt("audio.music.track", 0), 0, Mathf.Max(0, tracks.Length - 1));
            if (!Ready(index)) index = NextReady(index, 1);
        }

        void Start()
        {
            // Toggle flips playing from false to true here, resuming playback if it was on in the
            // last session.
            if (HasTracks && Persistence.GetInt("audio.music.on", 1) == 1) Toggle();
        }

        bool Ready(int i) => i >= 0 && i < tracks.Length && tracks[i].Ready;
        bool Playable(int i) => Ready(i) && !Locked(i);
        public bool Locked(int i) => i >= 0 && i < tracks.Length && tracks[i].member && !Member.Active;

        int NextReady(int from, int d)
        {
            // With no ready tracks this only clamps from into range.
            if (!HasTracks) return Mathf.Clamp(from, 0, Mathf.Max(0, tracks.Length - 1));
            int n = from;
            for (int i = 0; i < tracks.Length; i++)
            {
                // Adding tracks.Length keeps the modulo non-negative when d is -1; with 20 tracks,
                // stepping back from 0 gives 19. If a full lap finds nothing playable, from is
                // returned unchanged.
                n = (n + d + tracks.Length) % tracks.Length;
                if (Playable(n)) return n;
            }
            return from;
        }

        public void Toggle()
        {
            if (!HasTracks) return;
            playing = !playing;
            // Starting playback on a locked track first moves to the next playable one.
            if (playing && Locked(index)) index = NextReady(index, 1);
            if (playing)
            {
                if (tracks[index].clip == null) { Fetch(index, 0f); } // 远程条目：现在拉
                else { if (src.clip != tracks[index].clip) src.clip = tracks[index].clip; src.Play(); }
            }
            else src.Pause();
            // The on/off state is saved on each toggle so Start can restore it next session.
            Persistence.SetInt("audio.music.on", playing ? 1 : 0);
        }

        public void Play(int i)
        {
            // Locked or unready indices are ignored and leave all state unchanged.
            if (!Playable(i)) return;
            index = i;
            playing = true;
            // Local tracks restart from 0; tracks without a clip go through Fetch.
            if (tracks[i].clip == null) { Fetch(i, 0f); }
            else { src.clip = tracks[i].clip; src.time = 0f; src.Play(); }
            Persistence.SetInt("audio.music.on", 1);
            Persistence.SetInt("audio.music.track", index);
        }

        public void Step(int d)
        {
            if (!HasTracks) return;
            // Shuffle applies only to forward steps; stepping backward walks the list in order.
            if (mode == Mode.Shuffle && d > 0) index = RandomReady(); else index = NextReady(index, d);
            if (tracks[index].clip == null)
            {
                // The previous clip is stopped so it does not keep sounding while the next one
                // loads; when paused, nothing is fetched until playback starts.
                src.Stop();
                if (playing) Fetch(index, 0f);
            }
            else
            {
                // When paused, the new clip is assigned but not started.
                src.clip = tracks[index].clip;
                if (playing) src.Play();
            }
            Persistence.SetInt("audio.music.track", index);
        }

        int RandomReady()
        {
            var valid = new List<int>();
            // The current track is excluded so shuffle avoids an immediate repeat; if nothing else
            // is playable, it stays on index.
            for (int i = 0; i < tracks.Length; i++) if (Playable(i) && i != index) valid.Add(i);
            return valid.Count > 0 ? valid[rng.Next(valid.Count)] : index;
        }

        public enum Mode { Loop, RepeatOne, Shuffle }

        public void Seek(float t01)
        {
            // t01 is a fraction from 0 to 1; the 0.999 factor keeps the position just short of the
            // end, so 1.0 on a 200 s clip seeks to 199.8 s.
            if (src && src.clip) src.time = Mathf.Clamp01(t01) * src.clip.length * 0.999f;
        }

        public float Time => src && src.clip ? src.time : 0f;
        /// <summary>
        /// Reports 0 when the current track is missing or not ready.
        /// </summary>
        public float Length => Current != null && Current.Ready ? Current.Seconds : 0;
        public bool Loading => loadingIndex >= 0;

        public Track Current => Get(index);
        public Track Get(int i) => i >= 0 && i < tracks.Length ? tracks[i] : null;
        public string Title => Current != null && Current.Ready ? Current.title : "";
        public bool Playing => playing;
        public int Index => index;
        public int Count => tracks.Length;
        public Mode PlayMode { get => mode; set { mode = value; Persistence.SetInt("audio.music.mode", (int)value); } }
        public bool Muted { get => muted; set { muted = value; if (src) src.mute = value; } }
        /// <summary>
        /// The value is clamped to 0..1 and persisted on every set.
        /// </summary>
        public float Volume { get => volume; set { volume = Mathf.Clamp01(value); if (src) src.volume = volume; Persistence.SetFloat(KeyVolume, volume); } }

        // 直接读当前 AudioSource 的频谱，buf 由调用方提供，每帧零分配。
        // 只在真有信号时返回 true，暂停/停止/静音时让调用方自己画后备。
        public bool Spectrum(float[] buf)
        {
            if (!src || !src.isPlaying || muted) return false;
            src.GetSpectrumData(buf, 0, FFTWindow.BlackmanHarris);
            // Only every fourth bin is checked, as a quick test for silence.
            for (int i = 0; i < buf.Length; i += 4)
                if (buf[i] > 1e-7f) return true;
            return false;
        }

        void Update()
        {
            // If membership lapses mid-song, playback jumps to the next playable track.
            if (playing && HasTracks && Locked(index)) { Step(1); return; }
            // Auto-advance happens only after the source stops on its own while playing is set and
            // no download is pending.
            if (!playing || !HasTracks || src.isPlaying || Loading) return;
            // No track change is made while the app is unfocused and the listener is paused.
            if (!UnityEngine.Application.isFocused && AudioListener.pause) return;
            if (mode == Mode.RepeatOne) { src.time = 0f; src.Play(); return; } // repeat-one
            // Loop and Shuffle both end up in Step(1), which either wraps around the list or picks
            // a random track.
            Step(1);
        }

        void Fetch(int i, float at)
        {
            // 本地曲库：已在 Awake 加载，这里不需要下载
        }

        IEnumerator FetchRun(int i, float at)
        {
            // The request reads StreamingAssets/Music/<id>.mp3; at is the start position in
            // seconds.
            var t = tracks[i];
            using (var req = UnityWebRequestMultimedia.GetAudioClip(
                Application.streamingAssetsPath + "/Music/" + t.id + ".mp3", AudioType.MPEG))
            {
                yield return req.SendWebRequest();
                AudioClip clip = null;
                if (req.result == UnityWebRequest.Result.Success)
                {
                    clip = DownloadHandlerAudioClip.GetContent(req);
                    if (clip) clip.name = t.id;
                }
                if (loadingIndex != i) { if (clip) Destroy(clip); yield break; } // 切歌了，丢弃
                // Clearing loadingIndex ends the Loading state, which lets Update resume
                // auto-advance.
                loadingIndex = -1;
                if (!clip)
                {
                    // A failed download turns playback off and persists that, so Start does not
                    // try again next session.
                    playing = false;
                    Persistence.SetInt("audio.music.on", 0);
                    Hud.Toast("音乐没下载下来，检查一下网络再点播放", 2.5f);
                    yield break;
                }
                // 只留当前这首的远程音频，其余已下载的都释放，避免缓冲越攒越多
                for (int j = 0; j < tracks.Length; j++)
                    if (j != i && tracks[j].remote && tracks[j].clip)
                    {
                        // The source is detached first so it never holds a destroyed clip.
                        if (src.clip == tracks[j].clip) src.clip = null;
                        Destroy(tracks[j].clip);
                        tracks[j].clip = null;
                    }
                t.clip = clip;
                // The clip is stored even if playback stopped meanwhile; it only starts if this
                // track is still current and playing is set.
                if (index == i && playing)
                {
                    src.clip = clip;
                    // The start position is clamped just short of the end, the same way Seek does
                    // it.
                    src.time = Mathf.Clamp(at, 0f, clip.length * 0.999f);
                    src.Play();
                }
            }
        }
    }
}
