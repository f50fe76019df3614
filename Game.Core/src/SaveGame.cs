/*
 * Keeps string values by key, plus some session bookkeeping, in memory and saves them as one JSON
 * file under the persistent data folder. Every public accessor calls Ensure first. Ensure loads
 * the file once, falls back to the .bak copy and then to a fresh document seeded from PlayerPrefs,
 * and fills the dictionary. Setters only mark the state dirty. Flush copies the dictionary back
 * into the document and writes it through a temp file. BeginSession runs once per Play session and
 * attaches a hidden AutoSave object, whose callbacks drive periodic ticks, flushes and session
 * accounting; ResetState drops everything so the next access rereads the disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Game.Core
{
    /// <summary>
    /// 游戏的存档。放在 persistentDataPath/Save/save.json。
    ///
    /// 为什么自己写这个，不用 PlayerPrefs：
    ///  · PlayerPrefs 在 Windows 上写进注册表，
    ///    玩家看不见也找不到，删游戏都清不掉，更没法备份。
    ///  · 这里是一个可读的 JSON 文件，复制文件夹就等于备份存档。
    ///
    /// 读写走一块内存里的字典。语法刻意照抄 PlayerPrefs，
    /// 所以系统代码可以整体换成 SaveGame.GetFloat(...) 而不用重写逻辑。
    /// </summary>
    public static class SaveGame
    {
        /// <summary>文件格式版本。字段改名/改结构时加一，读老档走迁移。</summary>
        public const int Version = 1;

        /// <summary>
        /// One key/value pair of the saved list; JsonUtility cannot serialize a Dictionary, so the
        /// map is written as a list of these.
        /// </summary>
        [Serializable]
        class Entry
        {
            public string k;
            public string v;
        }

        /// <summary>
        /// Field names become the JSON keys, so renaming one means existing files no longer fill
        /// it.
        /// </summary>
        [Serializable]
        class Doc
        {
            public string created;          // ISO，第一次启动
            public string saved;            // 上次写盘

            // —— 角色 ——
            public string lastSeen;         // 上次运行最后一刻，算离线用
            public int sessions;            // 打开了多少次
            public double playSeconds;      // 累计在玩多久，不含离线
            /// <summary>
            /// New documents get the current Version; a file read from disk keeps its own number,
            /// and Read only warns when it is newer.
            /// </summary>
            public int version = Version;
            /// <summary>
            /// Matches the map only during Flush; between writes the dictionary is the live copy.
            /// </summary>
            public List<Entry> data = new List<Entry>();
        }

        // 所有 key 存这里。Get 从这儿读，Set 写这儿 + 标脏，下一次写盘落盘。
        // 为什么不是直接读文件：读盘慢还会读到半写的数据。
        static readonly Dictionary<string, string> map = new Dictionary<string, string>();
        /// <summary>
        /// Null means not loaded; Ensure uses it as its load flag.
        /// </summary>
        static Doc doc;
        /// <summary>
        /// Cleared only after a successful write, so a failed Flush is retried on the next call.
        /// </summary>
        static bool dirty;

        /// <summary>
        /// Invariant culture keeps numbers and dates in one text form whatever the player's locale,
        /// so 0.5 is never stored as "0,5".
        /// </summary>
        static CultureInfo Inv => CultureInfo.InvariantCulture;

        // —— 测试 ——
        //
        // 测试模式不读盘上的存档，每次都从一份新档开始，写盘也写到另一份文件，
        // 自动化跑多少次都碰不到角色存档。
        static bool TestMode =>
            GameConfig.Current != null && GameConfig.Current.testMode;

        public static string Folder => Path.Combine(Application.persistentDataPath, "Save");
        // 测试模式走另一份文件，不碰角色进度。
        public static string FilePath => Path.Combine(Folder, TestMode ? "save_test.json" : "save.json");
        /// <summary>
        /// File.Replace moves the previous save here on each overwrite; Ensure reads it when the
        /// main file fails.
        /// </summary>
        static string BackupPath => FilePath + ".bak";

        // 角色记忆最常用的几个，给系统代码一个读起来像话的入口
        public static int Sessions { get { Ensure(); return doc.sessions; } }
        public static DateTime FirstLaunch
        {
            get
            {
                Ensure();
                return ParseUtc(doc.created) ?? DateTime.UtcNow;
            }
        }

        public static DateTime? PreviousSeen { get { Ensure(); return previousSeen; } }
        /// <summary>
        /// Both sides are local time because ParseUtc converts to local; with no previous session
        /// this is zero.
        /// </summary>
        public static TimeSpan Away => PreviousSeen.HasValue ? DateTime.Now - PreviousSeen.Value : TimeSpan.Zero;
        /// <summary>
        /// Adds the running session to the banked total, e.g. 5400 stored seconds plus 1800 live
        /// seconds gives 2.0 hours.
        /// </summary>
        public static double PlayHours { get { Ensure(); return (doc.playSeconds + SessionSeconds) / 3600.0; } }

        // ------------------------------ 键值 API ------------------------------

        public static bool Has(string key) { Ensure(); return map.ContainsKey(key); }

        public static string GetString(string key, string fallback = "")
        {
            Ensure();
            // The numeric getters pass null here, so a missing key and unparsable text both end in
            // their own fallback.
            return map.TryGetValue(key, out var v) ? v : fallback;
        }
        public static int GetInt(string key, int fallback = 0)
            => int.TryParse(GetString(key, null), NumberStyles.Integer, Inv, out var v) ? v : fallback;
        public static float GetFloat(string key, float fallback = 0f)
            => float.TryParse(GetString(key, null), NumberStyles.Float, Inv, out var v) ? v : fallback;
        public static double GetDouble(string key, double fallback = 0)
            => double.TryParse(GetString(key, null), NumberStyles.Float, Inv, out var v) ? v : fallback;
        public static bool GetBool(string key, bool fallback = false)
        {
            var s = GetString(key, null);
            // Only the exact text "1" is true; "0", "true" or anything else is false, and only a
            // missing key gives the fallback.
            return s == null ? fallback : s == "1";
        }

        public static void SetString(string key, string value)
        {
            Ensure();
            value ??= "";
            // An unchanged value does not set dirty, so it causes no disk write.
            if (map.TryGetValue(key, out var old) && old == value) return;
            map[key] = value;
            dirty = true;
        }
        public static void SetInt(string key, int v)      => SetString(key, v.ToString(Inv));
        /// <summary>
        /// The "R" round-trip format keeps enough digits for GetFloat to parse back the same value.
        /// </summary>
        public static void SetFloat(string key, float v)  => SetString(key, v.ToString("R", Inv));
        public static void SetDouble(string key, double v)=> SetString(key, v.ToString("R", Inv));
        public static void SetBool(string key, bool v)    => SetString(key, v ? "1" : "0");

        public static void Remove(string key) { Ensure(); if (map.Remove(key)) dirty = true; }

        // ------------------------------ 对象 ------------------------------

        /// <summary>把一整个类当一条记录存。字段要求 [Serializable] 且带无参构造。</summary>
        public static T Get<T>(string key) where T : new()
        {
            var s = GetString(key, null);
            // An absent or empty record gives a default-constructed object, not null.
            if (string.IsNullOrEmpty(s)) return new T();
            try { return JsonUtility.FromJson<T>(s) ?? new T(); }
            catch (Exception e)
            {
                Debug.LogWarning($"[Save] {key} 读不出来，用默认值：{e.Message}");
                return new T();
            }
        }
        public static void Set<T>(string key, T value) => SetString(key, JsonUtility.ToJson(value));

        // ------------------------------ 落盘 ------------------------------

        /// <summary>把内存里的数据写成文件。先写临时文件再换名 —— 写到一半断电不会留下半个坏 json。</summary>
        public static void Flush(bool force = false)
        {
            Ensure();
            if (!dirty && !force) return;
            try
            {
                doc.saved = Iso(DateTime.UtcNow);
                // The list is rebuilt from the dictionary each time, so keys removed from the map
                // also leave the file.
                doc.data.Clear();
                foreach (var kv in map) doc.data.Add(new Entry { k = kv.Key, v = kv.Value });
                var json = JsonUtility.ToJson(doc, true);

                Directory.CreateDirectory(Folder);
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, json);
                if (File.Exists(FilePath))
                    File.Replace(tmp, FilePath, BackupPath, ignoreMetadataErrors: true);
                else
                    File.Move(tmp, FilePath);
                // Reached only if every step succeeded; an exception leaves dirty set.
                dirty = false;
            }
            catch (Exception e) { Debug.LogWarning($"[Save] 写存档失败：{e.Message}"); }
        }

        // ------------------------------ 一次运行 ------------------------------

        /// <summary>
        /// Bootstrap 里调一次。读上次离开的时间（先于本次覆盖它）、记本次要开始计时。
        /// </summary>
        public static void BeginSession()
        {
            Ensure();
            // ResetState clears this flag, so each Play session counts once.
            if (sessionStarted) return;
            sessionStarted = true;
            sessionStartUtc = DateTime.UtcNow;
            // Read before lastSeen is overwritten below, so it holds when the previous run was
            // last alive.
            previousSeen = ParseUtc(doc.lastSeen);
            doc.sessions++;
            doc.lastSeen = Iso(DateTime.UtcNow);
            dirty = true;

            var go = new GameObject("[Save]");
            go.hideFlags = HideFlags.HideInHierarchy;
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<AutoSave>();

            // Writes the bumped session count and the new lastSeen at once, because dirty was just
            // set.
            Flush(force: false);
            Debug.Log($"[Save] {FilePath}  第 {doc.sessions} 次打开" +
                (previousSeen.HasValue ? $"，离开了 {FormatAway(Away)}" : "（第一次）"));
        }

        public static string FormatAway(TimeSpan t)
        {
            // Picks the largest whole unit: 30 hours gives "1 天", 90 minutes gives "1 小时", and a
            // negative span clamps to 0 minutes.
            if (t.TotalDays >= 1) return $"{(int)t.TotalDays} 天";
            if (t.TotalHours >= 1) return $"{(int)t.TotalHours} 小时";
            return $"{Math.Max(0, (int)t.TotalMinutes)} 分钟";
        }

        // ------------------------------ 内部 ------------------------------

        static DateTime? previousSeen;
        static DateTime sessionStartUtc;
        static bool sessionStarted;

        static void Ensure()
        {
            if (doc != null) return;
            map.Clear();
            dirty = false;

            // Test mode reads nothing, so a fresh document is always built below.
            doc = TestMode ? null : Read(FilePath);
            // 改名比删掉更好：角色进度在这个文件里，坏了也留一份。
            // 测试模式不碰角色存档文件。
            if (doc == null && !TestMode && File.Exists(FilePath))
            {
                // The timestamped name keeps each unreadable file apart from earlier ones; a
                // failed move is ignored and loading goes on.
                var corrupt = Path.Combine(Folder, "save.corrupt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json");
                try { File.Move(FilePath, corrupt); Debug.LogWarning($"[Save] 存档读不出来，已改名留着：{corrupt}"); }
                catch { }
            }
            // Read also returns null for a missing file, so a missing main file tries the backup
            // as well.
            if (doc == null && !TestMode) doc = Read(BackupPath);
            if (doc == null)
            {
                doc = new Doc { created = Iso(DateTime.UtcNow) };
                if (!TestMode) MigrateFromPlayerPrefs();
                // A fresh document is marked dirty so the next Flush writes it.
                dirty = true;
            }
            if (doc.playSeconds < 0) doc.playSeconds = 0d;

            // Null entries and null keys are skipped; when keys repeat, the later entry wins.
            foreach (var e in doc.data)
                if (e != null && e.k != null) map[e.k] = e.v ?? "";
        }

        static Doc Read(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var d = JsonUtility.FromJson<Doc>(File.ReadAllText(path));
                // A document with no data list counts as unreadable, which sends Ensure to the
                // rename and backup path.
                if (d == null || d.data == null) return null;
                if (d.version > Version)
                    Debug.LogWarning($"[Save] 存档版本 {d.version} 比游戏新（{Version}）");
                return d;
            }
            catch (Exception e) { Debug.LogWarning($"[Save] 读 {path} 失败：{e.Message}"); return null; }
        }

        /// <summary>
        /// 老版本的进度都在 PlayerPrefs 里。第一次用文件存档时搬过来一次，
        /// 角色不会因为换了存法就失忆。
        /// </summary>
        static void MigrateFromPlayerPrefs()
        {
            int n = 0;
            foreach (var k in new[] { "hunger", "energy", "fun", "focus", "hygiene", "social" })
            {
                string key = "life.need." + k;
                if (!PlayerPrefs.HasKey(key)) continue;
                doc.data.Add(new Entry { k = key, v = PlayerPrefs.GetFloat(key).ToString("R", Inv) });
                n++;
            }
            foreach (var stringKey in new[] { "life.history", "focus.task", "focus.day" })
            {
                if (!PlayerPrefs.HasKey(stringKey)) continue;
                doc.data.Add(new Entry { k = stringKey, v = PlayerPrefs.GetString(stringKey) });
                n++;
            }
            foreach (var intKey in new[] { "focus.completed" })
            {
                if (!PlayerPrefs.HasKey(intKey)) continue;
                doc.data.Add(new Entry { k = intKey, v = PlayerPrefs.GetInt(intKey).ToString(Inv) });
                n++;
            }
            // The PlayerPrefs keys stay in place; this runs only when neither the file nor its
            // backup could be read.
            if (n > 0) Debug.Log($"[Save] 从 PlayerPrefs 搬了 {n} 项旧进度");
        }

        // 复位时清掉本文件的静态记账，下次进 Play 会重读存档、重跑 BeginSession。
        internal static void ResetState()
        {
            // sessionStartUtc is left alone, since SessionSeconds ignores it while sessionStarted
            // is false.
            doc = null;                  // 下次 Ensure 会重读磁盘
            map.Clear();
            dirty = false;
            sessionStarted = false;
            previousSeen = null;
        }

        static void Tick()
        {
            doc.lastSeen = Iso(DateTime.UtcNow);
            dirty = true;
        }

        static void EndSession()
        {
            if (!sessionStarted || doc == null) return;
            // Banks the elapsed seconds into the stored total before the clock restarts below.
            doc.playSeconds += SessionSeconds;
            sessionStartUtc = DateTime.UtcNow; // 防止暂停/退出连着调两次，时间算重了
            Tick();
            Flush(force: false);
        }

        static void ResumeSession()
        {
            // Time spent paused or unfocused is not play time, so the count restarts from now.
            if (sessionStarted) sessionStartUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Clamped to zero if the system clock moves backwards.
        /// </summary>
        static double SessionSeconds => sessionStarted ? Math.Max(0, (DateTime.UtcNow - sessionStartUtc).TotalSeconds) : 0;

        static string Iso(DateTime utc) => utc.ToString("o", Inv);
        static DateTime? ParseUtc(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // RoundtripKind keeps the UTC marker written by the "o" format before the value is
            // converted to local time.
            return DateTime.TryParse(s, Inv, DateTimeStyles.RoundtripKind, out var d) ? d.ToLocalTime() : (DateTime?)null;
        }

        // 挂在存档 GameObject 上。无条件的一直跑：它就是干这一件事的，关掉它存档就不会定时落盘了。
        // 落盘间隔 30 秒 —— 崩溃最多丢 30 秒的状态，换掉每帧写一次盘。
        // Tick 每 60 秒 —— 记那一刻活着，供下次算离线；Unity 没有可靠的退出事件，不能光靠它。
        sealed class AutoSave : MonoBehaviour
        {
            /// <summary>
            /// Both start at zero, so the first Update ticks and flushes at once.
            /// </summary>
            float nextFlush, nextTick;

            void Update()
            {
                // Unscaled time keeps the intervals running when timeScale is zero.
                float now = Time.unscaledTime;
                if (now >= nextTick) { nextTick = now + 60f; Tick(); }
                // The flush is not forced, but Tick sets dirty every 60 seconds, so a write
                // happens at least that often.
                if (now >= nextFlush) { nextFlush = now + 30f; Flush(); }
            }
            /// <summary>
            /// Pause or focus loss banks the session; coming back restarts the clock, so paused or
            /// unfocused time is not added.
            /// </summary>
            void OnApplicationPause(bool paused) { if (paused) EndSession(); else ResumeSession(); }
            void OnApplicationFocus(bool focus)  { if (!focus) EndSession(); else ResumeSession(); }
            void OnApplicationQuit() => EndSession();
            void OnDestroy()         => EndSession();
        }
    }
}
