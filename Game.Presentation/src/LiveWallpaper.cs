/*
 * Lists wallpaper packs and applies the chosen one: the official live pack and the user's own
 * imported images, videos and zip packs. For the live pack it records, for each of four
 * time-of-day slots, a looping set of JPEG frames shot by a rig camera. Awake loads the saved
 * recordings and the user list, then writes config.json for the wallpaper service and, on Windows,
 * pc.json for the desktop program. Update polls for handed-over imports, tracks how far the
 * character moves, and starts a recording when the live pack is visible, the current slot is stale
 * and she has held still. Bake drives the Record coroutine, which hands each frame to a worker
 * task. FinishBake waits for those tasks, then swaps the finished folder into place and rewrites
 * the configs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using Game.Contracts;
using Game.Core;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Video;

namespace Game.Presentation
{
    /// Settings > 壁纸 — 壁纸 list + live-wallpaper control + import.
    public sealed class LiveWallpaper : MonoBehaviour
    {
        /// <summary>
        /// Record spaces its captures 1/12 s apart, about 0.083 s.
        /// </summary>
        public const int LiveFps = 12;
        /// 5 s per loop: 12 fps x 5 s = 60 frames. The last LiveFade frames
        /// are blended into the first, so the seam never blinks.
        public const int LiveFrames = 60;
        /// <summary>
        /// Record captures LiveFrames + LiveFade = 68 frames. Frames 0–7 are held back. Frames 8–59
        /// become f000–f051. Frames 60–67 are blended with held frames 0–7 and become f052–f059.
        /// The last file therefore leads straight into the first.
        /// </summary>
        public const int LiveFade = 8;

        /// <summary>
        /// Starts with one entry, the live pack. LoadCatalog only sets ready on ids already in this
        /// list, so the catalog cannot add packs. Current and Usable fall back to Official[0].
        /// </summary>
        public readonly List<Pack> Official = new List<Pack> { new Pack { id = Live, label = "我的 Rusk", desc = "她现在的样子，跟着游戏里的时间变。", kind = Kind.Live } };
        /// <summary>
        /// LoadUser rebuilds this from userList and skips any item whose file is no longer on disk.
        /// </summary>
        public readonly List<Pack> Mine = new List<Pack>();
        /// The four 做好了的 loops, one per slot; null = not recorded yet.
        readonly Meta[] metas = new Meta[SlotCount];
        /// <summary>
        /// Saved as user/list.json. Its next counter produces the ids "u1", "u2" and so on for
        /// imports.
        /// </summary>
        UserList userList = new UserList();

        /// Both the preview and every recording come from this rig's own camera.
        WallpaperRig rig;
        /// <summary>
        /// Set in Awake to persistentDataPath/wallpaper. WriteConfig does nothing until it is set.
        /// </summary>
        string dir;
        /// <summary>
        /// Update looks for a stale slot at most every 3 s. FinishBake moves this 5 s ahead after
        /// success and 60 s ahead after failure.
        /// </summary>
        float nextCheck;
        /// When she last MOVED.
        float stillSince;
        /// <summary>
        /// Movement is sampled every 0.25 s rather than every frame.
        /// </summary>
        float lastMoveCheck;
        /// <summary>
        /// Position at the last sample. A jump of more than 0.03 between samples resets stillSince.
        /// </summary>
        Vector3 lastPos;
        /// <summary>
        /// Notice shows Status only until this unscaled time.
        /// </summary>
        float statusUntil;
        /// Cap on the unpacked size of an imported pack (400 MB).
        public const long PackMaxBytes = 419430400L;

        /// Decoded lazily, one per pack.
        readonly Dictionary<string, Texture2D> stills = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Plays video packs into previewRt. The live pack is previewed through the rig instead.
        /// </summary>
        VideoPlayer preview;
        RenderTexture previewRt;
        /// <summary>
        /// Id of the pack the preview is showing, or Live for the rig preview. Setting it to ""
        /// makes the next Preview call reload.
        /// </summary>
        string previewKey;
        /// <summary>
        /// The rig preview is reframed on the character at most every 0.5 s.
        /// </summary>
        float nextFrame;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this component.
        /// </summary>
        public static LiveWallpaper Instance { get; private set; }

        /// <summary>
        /// Wraps any hour into [0, 24) before flooring. Example: 25.5 wraps to 1.5, h = 1, slot 3
        /// (night). 17.99 gives h = 17, slot 2. -1 wraps to 23, slot 3.
        /// </summary>
        public static int SlotOf(float hour)
        {
            int h = Mathf.FloorToInt(Mathf.Repeat(hour, 24f));
            // 清晨 05–10 / 白天 10–17 / 傍晚 17–20 / 夜里 20–05
            if (h >= 5 && h < 10) return 0;
            if (h >= 10 && h < 17) return 1;
            if (h >= 17 && h < 20) return 2;
            return 3;
        }

        /// <summary>
        /// True in the Windows player and the Windows editor. PcRunning, ApplyPc and the sizes
        /// below all depend on it.
        /// </summary>
        public static bool Pc
        {
            get { return Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor; }
        }

        /// The shot a loop is filmed at (portrait phone; landscape PC).
        public static int LiveW { get { return Pc ? 1280 : 720; } }
        /// <summary>
        /// Aspect is 720/1560 ≈ 0.46 on the phone and 1280/720 ≈ 1.78 on PC. Bake and Preview set
        /// rig.aspect from these values.
        /// </summary>
        public static int LiveH { get { return Pc ? 720 : 1560; } }

        /// 全部壁纸 — official 先, 再是 我的.
        public IEnumerable<Pack> All
        {
            get
            {
                // Official packs come first. When an id is in both lists, Find returns the
                // official one.
                foreach (Pack p in Official) yield return p;
                foreach (Pack p in Mine) yield return p;
            }
        }

        /// <summary>
        /// Linear search over All. Returns the first match, or null if none.
        /// </summary>
        public Pack Find(string id)
        {
            foreach (Pack p in All) if (p.id == id) return p;
            return null;
        }

        /// <summary>
        /// If the saved id names a pack that has been removed, falls back to the first official
        /// pack.
        /// </summary>
        public Pack Current { get { return Find(Selected) ?? Official[0]; } }

        /// A locked pack falls back to the first official one.
        public Pack Usable { get { return !Member.Locked(Current.member) ? Current : Official[0]; } }

        // ---- state ----

        public bool Baking { get; private set; }
        /// <summary>
        /// Fraction of captured frames, (k+1)/68 during Record. Set to 0 when a bake starts and to
        /// 1 when it ends.
        /// </summary>
        public float Progress { get; private set; }
        /// The last message.
        public string Status { get; private set; }
        /// <summary>
        /// Set by callers. Update also keeps the live recording fresh while this is true, even if
        /// no wallpaper is applied.
        /// </summary>
        public bool AppOpen { get; set; }

        // ---- settings ----

        public string Dir { get { return dir; } }
        /// <summary>
        /// Defaults to the live pack. Each set is flushed, then rewrites config.json and pc.json.
        /// </summary>
        public string Selected
        {
            get { return Persistence.GetString("wp.pack", Live); }
            set { Persistence.SetString("wp.pack", value); Persistence.Flush(); WriteConfig(); }
        }
        public bool FollowTime
        {
            get { return Persistence.GetInt("wp.follow", 1) == 1; }
            set { Persistence.SetInt("wp.follow", value ? 1 : 0); Persistence.Flush(); WriteConfig(); }
        }
        /// <summary>
        /// Clamped on read: a stored 7 reads as 3 and a stored -2 as 0. That keeps Slots[FixedSlot]
        /// in range.
        /// </summary>
        public int FixedSlot
        {
            get { return Mathf.Clamp(Persistence.GetInt("wp.slot", 1), 0, 3); }
            set { Persistence.SetInt("wp.slot", value); Persistence.Flush(); WriteConfig(); }
        }
        /// Whether a still image is shown with motion. Per setting, NOT per
        /// pack; defaults to on.
        public bool ImageMotion
        {
            get { return Persistence.GetInt("wp.motion", 1) == 1; }
            set { Persistence.SetInt("wp.motion", value ? 1 : 0); Persistence.Flush(); WriteConfig(); }
        }
        /// Re-record the 「我的 Rusk」 views when she changes her look or the
        /// recording gets old.
        public bool AutoUpdate
        {
            // Neither config file contains this flag, so its setter does not call WriteConfig.
            get { return Persistence.GetInt("wp.auto", 1) == 1; }
            set { Persistence.SetInt("wp.auto", value ? 1 : 0); Persistence.Flush(); }
        }

        /// ---- lifecycle ----

        public static LiveWallpaper Ensure()
        {
            // Returns the existing instance, or creates a persistent GameObject whose Awake sets
            // Instance.
            if (Instance) return Instance;
            GameObject go = new GameObject("[LiveWallpaper]");
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go.AddComponent<LiveWallpaper>();
        }

        /// <summary>
        /// The order matters. dir and metas must exist before WriteConfig reads them. userList must
        /// be loaded before CheckImported appends to it and saves it.
        /// </summary>
        void Awake()
        {
            Instance = this;
            rig = WallpaperRig.Create();
            dir = Path.Combine(Application.persistentDataPath, "wallpaper");
            try
            {
                Directory.CreateDirectory(Path.Combine(dir, Live));
                Directory.CreateDirectory(Path.Combine(dir, User));
            }
            catch (Exception e) { Debug.LogWarning("[Wallpaper] " + e.Message); }
            // A slot with no readable meta.json, or one with count 0, stays null.
            for (int s = 0; s < SlotCount; s++) metas[s] = LoadMeta(s);
            LoadCatalog();
            LoadUser();

            // Configured silent and looping, rendering to a texture that Preview assigns later.
            preview = gameObject.AddComponent<VideoPlayer>();
            preview.playOnAwake = false;
            preview.isLooping = true;
            preview.audioOutputMode = VideoAudioOutputMode.None;
            preview.renderMode = VideoRenderMode.RenderTexture;

            // The service lives in another process and cannot see SharedPrefs,
            // so it gets its working directory here.
            Android("setDataDir", false, Application.persistentDataPath);
            // Picks up files the picker left while the app was not running.
            CheckImported();
            WriteConfig();
            RefreshApplied();
        }

        const int SlotCount = 4;
        /// <summary>
        /// Destroys the rig's object and releases the preview texture along with the component.
        /// </summary>
        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (rig) Destroy(rig.gameObject);
            if (previewRt) previewRt.Release();
        }

        /// <summary>
        /// On regaining focus, checks again whether the wallpaper is active and imports any files
        /// handed over in the meantime.
        /// </summary>
        void OnApplicationFocus(bool f)
        {
            if (f) { RefreshApplied(); CheckImported(); }
        }

        /// <summary>
        /// Status stays readable after the timeout. Only Notice hides it.
        /// </summary>
        void Say(string s, float seconds = 6f)
        {
            Status = s;
            statusUntil = Time.unscaledTime + seconds;
        }
 
        /// <summary>
        /// Returns "" once statusUntil has passed.
        /// </summary>
        public string Notice { get { return Time.unscaledTime < statusUntil ? Status : ""; } }

        // ---- catalog & library ----

        void LoadCatalog()
        {
            // The catalog is a text asset with one pack id per line. Blank lines are skipped.
            TextAsset a = Resources.Load<TextAsset>("Wallpapers/catalog");
            if (!a) return;
            foreach (var line in a.text.Split('\n'))
            {
                string id = line.Trim();
                if (id.Length == 0) continue;
                Pack p = Official.Find(x => x.id == id);
                if (p != null) p.ready = true;
            }
        }

        /// A pack the wallpaper service can read, so 使用.
        public bool PackReady(Pack p)
        {
            // Live and user packs count as usable; an official non-live pack counts only if the
            // catalog listed it.
            return p.live || p.user || p.ready;
        }

        /// The nearest slot that HAS a recording, so a fresh install still has
        /// something to promise before its first 录制.
        int NearestLive(int slot)
        {
            // Looks outward one step at a time, checking the next slot before the previous one.
            // Example: slot 0 empty, slots 2 and 3 recorded: d=1 checks slot 1, then slot 3, and
            // returns 3. Returns -1 when no slot has a recording.
            if (metas[slot] != null) return slot;
            for (int d = 1; d < SlotCount; d++)
            {
                if (metas[(slot + d) % SlotCount] != null) return (slot + d) % SlotCount;
                if (metas[(slot + SlotCount - d) % SlotCount] != null) return (slot + SlotCount - d) % SlotCount;
            }
            return -1;
        }

        /// <summary>
        /// Checks only the requested slot, unlike NearestLive.
        /// </summary>
        public bool LiveHas(int slot) { return metas[slot] != null; }

        public string LiveInfo(int slot)
        {
            Meta m = metas[slot];
            if (m == null) return "";
            // time is stored as UTC milliseconds and shown in local time, e.g. "activity · 3/7
            // 14:05". The activity part is omitted when empty.
            DateTime t = DateTimeOffset.FromUnixTimeMilliseconds(m.time).LocalDateTime;
            return (string.IsNullOrEmpty(m.act) ? "" : m.act + " · ")
                + string.Format("{0}/{1} {2:HH:mm}", t.Month, t.Day, t);
        }

        // ---- my uploads ----

        void LoadUser()
        {
            // A missing or unreadable list.json leaves or resets an empty list.
            try
            {
                string p = Path.Combine(dir, User, "list.json");
                if (File.Exists(p))
                    userList = JsonUtility.FromJson<UserList>(File.ReadAllText(p)) ?? new UserList();
            }
            catch { userList = new UserList(); }
            // Guards against a parsed list whose items came back null.
            if (userList.items == null) userList.items = new List<UserItem>();

            // Description depends on the item: a folder (zip pack) with a web page on PC is marked
            // as mouse-interactive, and plain files are labelled as an imported video or image.
            Mine.Clear();
            foreach (var u in userList.items)
            {
                if (!File.Exists(Path.Combine(dir, u.file))) continue;
                Mine.Add(new Pack
                {
                    id = u.id,
                    label = u.label,
                    kind = u.video ? Kind.Video : Kind.Image,
                    user = true,
                    file = u.file,
                    web = string.IsNullOrEmpty(u.web) ? null : u.web,
                    still = string.IsNullOrEmpty(u.still) ? null : u.still,
                    desc = string.IsNullOrEmpty(u.folder)
                        ? (u.video ? "我导入的视频" : "我导入的图片")
                        : (Pc && !string.IsNullOrEmpty(u.web))
                            ? "我导入的壁纸包（能跟鼠标互动）"
                            : "我导入的壁纸包",
                });
            }
        }

        /// <summary>
        /// Failure is only logged. The in-memory list stays as it is.
        /// </summary>
        void SaveUser()
        {
            try { File.WriteAllText(Path.Combine(dir, User, "list.json"), JsonUtility.ToJson(userList)); }
            catch (Exception e) { Debug.LogWarning("[Wallpaper] " + e.Message); }
        }

        /// Open the system picker (Android) or the wallpaper program's file
        /// dialog (Windows).
        public void Import()
        {
            // On Android the system picker is asked to open. On PC the wallpaper program is
            // launched with --pick and the user folder, then polled for results.
            if (Application.platform == RuntimePlatform.Android)
            {
                if (!Android<bool>("pickMedia", true)) Say("打不开系统的文件选择。");
            }
            else if (Pc && File.Exists(PcExe))
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PcExe, "--pick \"" + Path.Combine(dir, User) + "\"") { UseShellExecute = false });
                    // For the next 120 s, Update calls CheckImported about once per second.
                    importPollUntil = Time.unscaledTime + 120f;
                }
                catch (Exception ex) { Say("打不开文件选择：" + ex.Message); }
            }
            else Say("手机版和电脑版才能导入。");
        }

        /// <summary>
        /// Window and next due time for polling the picker's hand-over file.
        /// </summary>
        float importPollUntil, nextImportPoll;

        /// The picker hands its files over in a 待办 list.
        void CheckImported()
        {
            // Each line of pending.txt is "file" or "file<TAB>label", relative to the user folder.
            // The file is deleted before its lines are processed, so the same entries are not
            // imported twice. If reading or deleting throws, nothing is imported this time.
            string pending = Path.Combine(dir, User, "pending.txt");
            if (!File.Exists(pending)) return;
            string[] f;
            try { f = File.ReadAllLines(pending); File.Delete(pending); }
            catch { return; }
            foreach (var line in f)
            {
                string[] c = line.Split('\t');
                // Blank lines are skipped.
                if (c.Length < 1 || c[0].Length == 0) continue;
                string full = Path.Combine(dir, User, c[0]);
                // copy=false: the handed-over file is renamed into place, not duplicated.
                if (File.Exists(full)) AddUserFile(full, false, c.Length > 1 ? c[1] : null);
            }
        }

        /// `copy` = the caller's file stays; false = it is moved.
        public void AddUserFile(string path, bool copy, string label = null)
        {
            // Zip files go to AddUserPack. Anything else must have a listed image or video
            // extension.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".zip") { AddUserPack(path, copy, label); return; }

            bool video = Array.IndexOf(VideoExt, ext) >= 0;
            bool image = Array.IndexOf(ImageExt, ext) >= 0;
            if (!video && !image)
            {
                Say("只能导入图片（jpg / png / webp）、视频（mp4 / webm / mov）或壁纸包（zip）。");
                return;
            }

            // The counter advances before the copy is attempted. It is saved by SaveUser along
            // with the new item.
            string id = "u" + (userList.next++);
            string name = id + ext;
            try
            {
                // A file that already carries its target name (for example "u5.png" in the user
                // folder) is left where it is.
                if (copy) File.Copy(path, Path.Combine(dir, User, name), true);
                else if (Path.GetFileName(path) != name) File.Move(path, Path.Combine(dir, User, name));
            }
            catch (Exception e) { Say("导入失败：" + e.Message); return; }

            if (string.IsNullOrEmpty(label))
                label = Path.GetFileNameWithoutExtension(path);
            // Labels are cut to 14 characters. A missing label falls back to the file name without
            // its extension.
            if (label.Length > 14) label = label.Substring(0, 14);
            // The path is stored relative to dir with a forward slash. Preview, Still and the
            // configs combine it with dir.
            userList.items.Add(new UserItem { id = id, label = label, file = User + "/" + name, video = video });
            // Order: save, rebuild Mine, then select. The Selected setter writes the configs
            // through Usable, which needs the new pack already in Mine.
            SaveUser();
            LoadUser();
            Selected = id;
            Say(video ? "视频导入好了。" : "图片导入好了。");
        }

        /// `copy` = the caller's file stays; false = it is moved.
        /// Import a whole 壁纸包 (zip). Unzipped into its own folder so its
        /// index.html and every asset keep their relative paths.
        void AddUserPack(string path, bool copy, string label)
        {
            // Uses the same id counter as single files. The pack is unpacked into user/<id> and
            // recorded as a folder item.
            string id = "u" + (userList.next++);
            string folder = User + "/" + id;
            string dest = Path.Combine(dir, User, id);
            List<string> videos = new List<string>();
            List<string> images = new List<string>();
            string web = null;
            try
            {
                Directory.CreateDirectory(dest);
                // The trailing separator keeps a sibling such as "u3x" from passing a prefix check
                // meant for "u3".
                string root = Path.GetFullPath(dest) + Path.DirectorySeparatorChar;
                long total = 0;
                using (FileStream fs = File.OpenRead(path))
                using (ZipArchive z = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry en in z.Entries)
                    {
                        // Directory entries have an empty Name and produce no file.
                        if (string.IsNullOrEmpty(en.Name)) continue;
                        string rel = en.FullName.Replace('\\', '/');
                        if (rel.StartsWith("__MACOSX/") || en.Name.StartsWith(".")) continue;
                        string p = Path.GetFullPath(Path.Combine(dest, rel));
                        // Entries whose resolved path falls outside the destination folder are
                        // skipped, not written.
                        if (!p.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue; // zip-slip
                        // Sums the declared uncompressed sizes. Going over PackMaxBytes throws,
                        // and the catch below deletes the partly written folder.
                        total += en.Length;
                        if (total > PackMaxBytes) throw new Exception("壁纸包太大了（超过 400 MB）");
                        Directory.CreateDirectory(Path.GetDirectoryName(p));
                        using (Stream s = en.Open())
                        using (FileStream o = File.Create(p)) s.CopyTo(o);
                        string ext = Path.GetExtension(rel).ToLowerInvariant();
                        if (Array.IndexOf(VideoExt, ext) >= 0) videos.Add(rel);
                        else if (Array.IndexOf(ImageExt, ext) >= 0) images.Add(rel);
                        else if (en.Name.Equals("index.html", StringComparison.OrdinalIgnoreCase))
                        {
                            // The shallowest index.html wins: "index.html" (1 part) beats
                            // "site/index.html" (2 parts). On a tie the first one found stays.
                            if (web == null || rel.Split('/').Length < web.Split('/').Length) web = rel;
                        }
                    }
                }
                // The source zip is removed only after a full unpack, and only when it was handed
                // over rather than copied.
                if (!copy) { try { File.Delete(path); } catch { } }
            }
            catch (Exception e) { try { Directory.Delete(dest, true); } catch { } Say("导入失败：" + e.Message); return; }

            // A 包 builder names a video for ITS platform; prefer that, so a 共用 包
            // with a phone cut and a 电脑 cut does not get the portrait one forced
            // into a landscape frame by whichever happens to sort first.
            Func<string, string, string> pick = (a, b) =>
            {
                // Returns the first video, in archive order, whose lower-cased file name contains
                // a or (if given) b.
                foreach (string m in videos)
                {
                    string low = Path.GetFileName(m).ToLowerInvariant();
                    if (low.Contains(a) || (b != null && low.Contains(b))) return m;
                }
                return null;
            };
            // Example: videos "x_pc.mp4" and "x_phone.mp4". On the phone vsrc is "x_phone.mp4"; on
            // PC it is "x_pc.mp4". Without such names, the first video found is used.
            string phone = pick("phone", "mobile") ?? pick("portrait", null);
            string pcVid = pick("pc", "desktop") ?? pick("landscape", null);
            string video = videos.Count > 0 ? videos[0] : null;
            string vsrc = Pc ? (pcVid ?? video) : (phone ?? video);
            string still = null;
            foreach (string im in images)
            {
                string low = Path.GetFileNameWithoutExtension(im).ToLowerInvariant();
                // An image named like still, preview or cover wins. Otherwise the first image
                // found is used.
                if (low.Contains("still") || low.Contains("preview") || low.Contains("cover")) { still = im; break; }
            }
            if (still == null && images.Count > 0) still = images[0];

            // A pack with only a web page, or nothing usable, is deleted again and not listed.
            if (vsrc == null && still == null)
            {
                try { Directory.Delete(dest, true); } catch { }
                Say(web != null ? "这是电脑上的互动壁纸，但包里没有能在手机上用的视频或图片。" : "这个壁纸包里没有能用的内容。");
                return;
            }

            // The file name without its extension is taken from the label too, so a label "Sea.v2"
            // becomes "Sea".
            label = Path.GetFileNameWithoutExtension(string.IsNullOrEmpty(label) ? path : label);
            if (label.Length > 14) label = label.Substring(0, 14);
            // file points at the chosen video, or at the still when there is none. video records
            // which of the two it is.
            userList.items.Add(new UserItem
            {
                id = id,
                label = label,
                folder = folder,
                file = folder + "/" + (vsrc ?? still),
                video = vsrc != null,
                web = web == null ? null : folder + "/" + web,
                still = still == null ? null : folder + "/" + still,
            });
            SaveUser();
            LoadUser();
            Selected = id;
            // On the phone a 包的 interactive world cannot run, so the still is
            // the fallback and it is a FALLBACK — say so, rather than leave the
            // owner wondering why it is not moving.
            if (!Pc && vsrc == null && web != null)
                Say("这是电脑上的互动壁纸，手机上先用静图；想让它动，请导入手机版视频。", 8f);
            else Say(Pc && web != null ? "壁纸包导入好了。设成电脑壁纸后能跟着鼠标动。" : "壁纸包导入好了。");
        }

        /// <summary>
        /// Unknown ids are ignored. Folder packs are deleted recursively, single files
        /// individually. File errors are swallowed, so the entry is dropped from the list even if
        /// its files remain.
        /// </summary>
        public void RemoveUser(string id)
        {
            UserItem u = userList.items.Find(x => x.id == id);
            if (u == null) return;
            userList.items.Remove(u);
            try
            {
                if (!string.IsNullOrEmpty(u.folder))
                {
                    string d = Path.Combine(dir, u.folder);
                    if (Directory.Exists(d)) Directory.Delete(d, true);
                }
                else
                {
                    string p = Path.Combine(dir, u.file);
                    if (File.Exists(p)) File.Delete(p);
                }
            }
            catch { }
            SaveUser();
            LoadUser();
            // A removed selection falls back to the live pack. That setter also rewrites the
            // configs.
            if (Selected == id) Selected = Live;
            stills.Remove(id);
        }

        // ---- stills & preview ----

        /// The 我的 Rusk 着装 = outfit + 袜子 + 鞋 + 赤脚.
        static string Outfit()
        {
            // Joins the outfit id and the three leg and foot choices with "|". Returns "" without
            // a wardrobe service.
            IWardrobe w = Services.Get<IWardrobe>();
            return w == null ? "" : w.Id(w.Current) + "|" + w.LegwearChoice.ToString()
                + "|" + w.Shoes.ToString() + "|" + w.Barefoot.ToString();
        }

        /// <summary>
        /// A slot is stale when it has no recording, when her look has changed since, or when the
        /// recording is older than 4 h (14,400,000 ms).
        /// </summary>
        bool Stale(int slot)
        {
            Meta m = metas[slot];
            if (m == null) return true;
            if (m.outfit != Outfit()) return true;
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - m.time > 4 * 60 * 60 * 1000L;
        }

        static bool Sleeping
        {
            // False when no life-status service is registered.
            get { ILifeStatus life = Services.Get<ILifeStatus>(); return life != null && life.Asleep; }
        }

        /// <summary>
        /// Requires a character with a body, no pose in progress, not asleep, and no movement for
        /// over 4 s according to stillSince.
        /// </summary>
        bool Settled()
        {
            ICharacter ch = Registry<ICharacter>.First;
            if (ch == null || !ch.Body) return false;
            IPoseStudio ps = Services.Get<IPoseStudio>();
            if (ps != null && ps.Moving) return false;
            // Not while she SLEEPS: the sleep pose is neither Moving nor moving,
            // so the tests above would pass and the loop would be recorded with
            // her lying down.
            if (Sleeping) return false;
            return Time.unscaledTime - stillSince > 4f;
        }

        /// <summary>
        /// The import poll and the movement sampling run every frame, even while baking. Only the
        /// auto-bake check is throttled.
        /// </summary>
        void Update()
        {
            if (Time.unscaledTime < importPollUntil && Time.unscaledTime >= nextImportPoll)
            {
                nextImportPoll = Time.unscaledTime + 1f;
                CheckImported();
            }
            ICharacter ch = Registry<ICharacter>.First;
            if (ch != null && ch.Body && Time.unscaledTime - lastMoveCheck > 0.25f)
            {
                Vector3 p = ch.Body.position;
                // stillSince is reset only by a jump of more than 0.03 between two samples 0.25 s
                // apart. Slower drift does not count as moving.
                if ((p - lastPos).magnitude > 0.03f) stillSince = Time.unscaledTime;
                lastPos = p;
                lastMoveCheck = Time.unscaledTime;
            }
            // Also skipped while a bake is running, so two recordings never overlap.
            if (Baking || Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 3f;
            // A wallpaper that nobody can see gets nothing spent on it.
            if (!AutoUpdate || Selected != Live || (!Applied && !AppOpen)) return;
            // Records the slot for the current hour, not FixedSlot.
            int slot = SlotOf(Hour);
            if (!Stale(slot) || !Settled()) return;
            Bake(slot);
        }

        /// The in-menu 录制: say why instead of silently doing nothing.
        public void BakeNow()
        {
            if (Baking) return;
            if (Sleeping) { Say("她在睡觉，等她醒了再录。", 6f); return; }
            if (!Settled()) { Say("她在走动，等她停下来再录。", 6f); return; }
            Bake(SlotOf(Hour));
        }

        /// <summary>
        /// Outfit and activity are read before recording, so the meta describes the state when the
        /// loop started.
        /// </summary>
        void Bake(int slot)
        {
            rig.aspect = (float)LiveW / LiveH;
            Vector3 pos; Quaternion rot; float fov;
            // The framing is computed once and reused for every frame of the loop.
            if (!rig.Frame(out pos, out rot, out fov, null))
            {
                Say("现在拍不到她。", 6f);
                return;
            }
            string outfit = Outfit();
            ILifeStatus life = Services.Get<ILifeStatus>();
            string act = life != null ? life.ActivityLabel : "";

            // Frames go into e.g. live/morning.tmp first. Any leftover from an earlier attempt is
            // cleared.
            string tmp = Path.Combine(dir, Live, Slots[slot] + ".tmp");
            try
            {
                if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                Directory.CreateDirectory(tmp);
            }
            catch (Exception e) { Say("存不了壁纸：" + e.Message); return; }

            // Frames encode on worker threads; the PIPELINE never blocks.
            List<Task> tasks = new List<Task>();
            // Width and height are captured once for the worker closures.
            uint lw = (uint)LiveW, lh = (uint)LiveH;

            Baking = true;
            Progress = 0f;
            Say("正在录「我的 Rusk」…", 30f);
            // The sink runs inside the coroutine, so tasks is only added to on the main thread.
            // Each frame is encoded as JPEG at quality 82 on a pool thread and written as
            // f000.jpg, f001.jpg and so on. Done starts FinishBake.
            StartCoroutine(Record(LiveW, LiveH, LiveFps, LiveFrames, LiveFade, pos, rot, fov, (i, rgba) =>
                tasks.Add(Task.Run(() =>
                {
                    byte[] jpg = ImageConversion.EncodeArrayToJPG(
                        rgba, GraphicsFormat.R8G8B8A8_SRGB, lw, lh, 0, 82);
                    File.WriteAllBytes(Path.Combine(tmp, string.Format("f{0:000}.jpg", i)), jpg);
                })),
                ok => StartCoroutine(FinishBake(ok, slot, tmp, tasks, outfit, act))));
        }

        /// <summary>
        /// Waits one frame at a time until every encode task has finished, faulted or not. Only
        /// then is the folder touched.
        /// </summary>
        IEnumerator FinishBake(bool ok, int slot, string tmp, List<Task> tasks, string outfit, string act)
        {
            while (!tasks.TrueForAll(t => t.IsCompleted)) yield return null;
            // A broken-off recording and a failed frame write both count as failure.
            bool fail = !ok || tasks.Exists(t => t.IsFaulted);
            if (!fail)
            {
                try
                {
                    Meta m = new Meta
                    {
                        fps = LiveFps, count = LiveFrames,
                        w = LiveW, h = LiveH, outfit = outfit, act = act,
                        shot = rig.Shot,
                        time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    };
                    // meta.json is written before the move. A slot folder that has meta.json has
                    // had all its frames written.
                    File.WriteAllText(Path.Combine(tmp, "meta.json"), JsonUtility.ToJson(m));
                    string live = Path.Combine(dir, Live, Slots[slot]);
                    // The old recording is deleted only once the new one is complete, then the new
                    // folder is renamed into its place.
                    if (Directory.Exists(live)) Directory.Delete(live, true);
                    Directory.Move(tmp, live);
                    // Updating metas and rewriting the configs points the service and the PC
                    // program at the new frames.
                    metas[slot] = m;
                    WriteConfig();
                    Say("「我的 Rusk」" + SlotLabels[slot] + "录好了。", 5f);
                }
                catch (Exception e) { fail = true; Debug.LogWarning("[Wallpaper] " + e); }
            }
            if (fail)
            {
                // Any failure gets this message, and the temporary folder is deleted.
                Say("她动了，这段没录好，等她停下来再录。", 6f);
                try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { }
            }
            Baking = false;
            Progress = 1f;
            // After a failure, Update waits 60 s before trying again; after success, 5 s.
            nextCheck = Time.unscaledTime + (fail ? 60f : 5f);
        }

        /// <summary>
        /// Returns null for a missing, unreadable or empty (count 0) recording, so the slot counts
        /// as not recorded.
        /// </summary>
        Meta LoadMeta(int slot)
        {
            try
            {
                string p = Path.Combine(dir, Live, Slots[slot], "meta.json");
                if (!File.Exists(p)) return null;
                Meta m = JsonUtility.FromJson<Meta>(File.ReadAllText(p));
                return m != null && m.count > 0 ? m : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Textures are cached in stills by key. A cached texture that has been destroyed is
        /// decoded again.
        /// </summary>
        public Texture2D Still(Pack p, int slot)
        {
            byte[] bytes = null;
            string key;
            if (p.live)
            {
                int live = NearestLive(slot);
                if (live < 0) return null;
                // The key includes the recording time, so a new recording decodes again instead of
                // reusing the old frame.
                key = Live + "/" + live + "/" + metas[live].time;
                Texture2D have;
                if (stills.TryGetValue(key, out have) && have) return have;
                // The live pack's still is its first frame, f000.jpg.
                string f = Path.Combine(dir, Live, Slots[live], "f000.jpg");
                if (File.Exists(f)) bytes = File.ReadAllBytes(f);
            }
            else if (p.user)
            {
                // A user video without a still has nothing to show.
                if (p.kind != Kind.Image && string.IsNullOrEmpty(p.still)) return null;
                // User stills are cached by pack id. RemoveUser drops the entry.
                key = p.id;
                Texture2D have;
                if (stills.TryGetValue(key, out have) && have) return have;
                string f = Path.Combine(dir, p.kind == Kind.Image ? p.file : p.still);
                if (File.Exists(f)) bytes = File.ReadAllBytes(f);
            }
            else
            {
                key = p.id;
                Texture2D have;
                if (stills.TryGetValue(key, out have) && have) return have;
                // Official stills come from a Resources text asset named after the pack id. Its
                // raw bytes are decoded as an image.
                TextAsset a = Resources.Load<TextAsset>("Wallpapers/" + p.id);
                if (a) bytes = a.bytes;
            }
            if (bytes == null) return null;
            // LoadImage resizes the 2x2 placeholder to the image's real size.
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = key };
            if (!t.LoadImage(bytes)) { Destroy(t); return null; }
            stills[key] = t;
            return t;
        }

        // ---- 预览 ----

        /// What the preview row shows: the live pack films her right now
        /// through the rig, an image shows its still, a video plays.
        public Texture Preview(Pack p, int slot)
        {
            if (p == null) { StopPreview(); return null; }
            if (p.live)
            {
                // The live pack needs no video; it renders through the rig.
                if (preview.isPlaying) preview.Stop();
                previewKey = Live;
                // While a bake runs, Record owns the rig. The preview just returns its texture
                // without starting or moving it.
                if (!Baking)
                {
                    if (!rig.Rendering)
                    {
                        rig.aspect = (float)LiveW / LiveH;
                        // The preview renders small: 480x270 on PC, 360x780 on the phone.
                        rig.Begin(Pc ? 480 : 360, Pc ? 270 : 780);
                    }
                    if (Time.unscaledTime >= nextFrame)
                    {
                        nextFrame = Time.unscaledTime + 0.5f;
                        Vector3 pos; Quaternion rot; float fov;
                        if (rig.Frame(out pos, out rot, out fov, null)) rig.Place(pos, rot, fov);
                    }
                }
                return rig.Texture;
            }

            // No other kind drives the rig, so its lingering rendering must
            // end here — or the preview keeps rendering the pack it just left.
            if (rig.Rendering && !Baking) rig.End();

            // Images show their cached still. Any playing video is stopped.
            if (p.kind == Kind.Image)
            {
                if (preview.isPlaying) preview.Stop();
                previewKey = p.id;
                return Still(p, slot);
            }

            // A pack the service cannot read gets no preview.
            if (!PackReady(p))
            {
                if (preview.isPlaying) preview.Stop();
                return null;
            }
            // The player is pointed at a new file only when the pack changes. Otherwise it keeps
            // playing.
            if (p.id != previewKey)
            {
                previewKey = p.id;
                if (!previewRt)
                {
                    // Created once at 450x975 and reused for every video pack.
                    previewRt = new RenderTexture(450, 975, 0, RenderTextureFormat.ARGB32) { name = "WallpaperPreview" };
                    previewRt.Create();
                }
                preview.targetTexture = previewRt;
                preview.aspectRatio = VideoAspectRatio.FitOutside;
                // User files are under dir; official videos are under StreamingAssets.
                preview.url = p.user
                    ? Path.Combine(dir, p.file)
                    : Path.Combine(Application.streamingAssetsPath, p.file);
                preview.Play();
            }
            return previewRt;
        }

        /// <summary>
        /// Clearing previewKey makes the next Preview call reload the video or restart the rig
        /// preview.
        /// </summary>
        public void StopPreview() { previewKey = ""; if (preview && preview.isPlaying) preview.Stop(); if (rig && rig.Rendering && !Baking) rig.End(); }

        // ---- applying: one Android 设置 menu, not a panel of our own ----

        public bool Supported
        {
            // Always true on PC. On Android it depends on the native isSupported call.
            get
            {
                return Pc || (Application.platform == RuntimePlatform.Android
                    && Android<bool>("isSupported", false));
            }
        }

        /// <summary>
        /// Set by RefreshApplied, ApplyPc and StopPc.
        /// </summary>
        public bool Applied { get; private set; }

        /// <summary>
        /// ApplyPc sets the persisted wp.pc flag and StopPc clears it. The program must also be
        /// running.
        /// </summary>
        public void RefreshApplied()
        {
            // On the PC the background program must be running AND switched on.
            if (Pc) { Applied = PcRunning && Persistence.GetInt("wp.pc", 0) == 1; return; }
            Applied = Application.platform == RuntimePlatform.Android
                && Android<bool>("isActive", false);
        }

        /// Hand the packed 世界 to the 系统's own 壁纸设置 with ITSELF already
        /// selected; the owner taps 设为壁纸 there, once.
        public void Apply()
        {
            // A locked pack stops here, before anything is written or opened.
            if (!Member.Check(Current.member, "动态壁纸")) return;
            if (Pc) { ApplyPc(); return; }
            // The config is written before the system settings open, so the service reads the
            // current choice.
            WriteConfig();
            if (Application.platform != RuntimePlatform.Android)
            {
                Say("手机版（安卓）和电脑版（Windows）才能设桌面壁纸。");
                return;
            }
            if (!Supported) { Say("这台手机不支持动态壁纸。"); return; }
            if (!Android<bool>("open", true)) Say("打不开系统的壁纸设置。");
        }

        // ---- 电脑 ----

        static string PcExe { get { return Path.Combine(Application.streamingAssetsPath, "Wallpapers", "pc", "PrivatoWallpaper.exe"); } }
        /// <summary>
        /// The PC program is given this path as its argument.
        /// </summary>
        string PcConfig { get { return Path.Combine(dir, "pc.json"); } }

        /// <summary>
        /// Found by process name. Any exception while listing processes reads as not running.
        /// </summary>
        static bool PcRunning
        {
            get
            {
                try { return System.Diagnostics.Process.GetProcessesByName("PrivatoWallpaper").Length > 0; }
                catch { return false; }
            }
        }

        static string FileUrl(string path)
        {
            return new Uri(path).AbsoluteUri;
        }

        /// Put the selected wallpaper behind the desktop and leave it running.
        void ApplyPc()
        {
            // The flag is set and pc.json written before launch. A program that is already running
            // is not started again; only its file changes.
            if (!File.Exists(PcExe)) { Say("没找到电脑壁纸程序。"); return; }
            Persistence.SetInt("wp.pc", 1);
            Persistence.Flush();
            WritePcConfig();
            if (!PcRunning)
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PcExe, "\"" + PcConfig + "\"")
                    {
                        UseShellExecute = false,
                        WorkingDirectory = Path.GetDirectoryName(PcExe),
                    });
                }
                catch (Exception e) { Say("电脑壁纸程序启动不了：" + e.Message); return; }
            }
            Applied = true;
            Say("电脑桌面换好了。回到桌面就能看到；全屏玩游戏、看视频时会自动暂停。", 8f);
        }

        /// <summary>
        /// Writes the disabled config directly, because WritePcConfig returns early once wp.pc is
        /// 0.
        /// </summary>
        public void StopPc()
        {
            Persistence.SetInt("wp.pc", 0);
            Persistence.Flush();
            try { File.WriteAllText(PcConfig, "{\"enabled\":false}"); } catch { }
            Applied = false;
            // Turning autostart off also runs the program with --autostart off.
            if (AutoStart) { AutoStart = false; }
            Say("电脑桌面换回原来的了。");
        }

        /// 「开机自动启动」, handled by the wallpaper program itself.
        public bool AutoStart
        {
            // The stored value changes even if the program is missing or cannot be started.
            get { return Persistence.GetInt("wp.autostart", 0) == 1; }
            set
            {
                Persistence.SetInt("wp.autostart", value ? 1 : 0);
                Persistence.Flush();
                if (!Pc || !File.Exists(PcExe)) return;
                try
                {
                    // "on" also passes the config path. "off" passes none.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PcExe, value ? "--autostart on \"" + PcConfig + "\"" : "--autostart off")
                    {
                        UseShellExecute = false,
                    });
                }
                catch (Exception e) { Say("开机启动设置不了：" + e.Message); }
            }
        }

        /// The PC wallpaper program reads pc.json, NOT config.json.
        void WritePcConfig()
        {
            // Writes only on PC and only while the wallpaper is switched on.
            if (!Pc || Persistence.GetInt("wp.pc", 0) != 1) return;
            Pack pack = Usable;
            StringBuilder sb = new StringBuilder("{\"enabled\":true,\"mouse\":true,\"pause\":true,");
            string streaming = Application.streamingAssetsPath;
            // NearestLive(0) >= 0 is true as soon as any slot has a recording.
            if (pack.live && NearestLive(0) >= 0)
            {
                sb.Append("\"type\":\"frames\",\"follow\":").Append(FollowTime ? "true" : "false")
                  .Append(",\"slot\":\"").Append(Slots[FixedSlot]).Append("\",\"slots\":{");
                for (int i = 0; i < SlotCount; i++)
                {
                    // All four slots are written. An unrecorded slot points at the nearest
                    // recorded one's folder.
                    int s = NearestLive(i);
                    Meta m = metas[s];
                    if (i > 0) sb.Append(',');
                    sb.Append('"').Append(Slots[i]).Append("\":{\"src\":\"")
                      .Append(FileUrl(Path.Combine(dir, Live, Slots[s]))).Append("\",\"count\":")
                      .Append(m.count).Append(",\"fps\":").Append(m.fps).Append('}');
                }
                sb.Append('}');
            }
            else
            {
                // 我的 Rusk falls back to the first ready official pack while
                // she has no recording.
                Pack p = pack.live ? Official.Find(x => !x.live && x.ready) : pack;
                if (p == null) return;
                // The web path is relative to dir for user packs and to StreamingAssets for
                // official ones.
                string web = string.IsNullOrEmpty(p.web) ? null : Path.Combine(p.user ? dir : streaming, p.web);
                // Priority: an existing web page, then an image (with the motion setting), then a
                // video.
                if (web != null && File.Exists(web))
                    sb.Append("\"type\":\"web\",\"src\":\"").Append(FileUrl(web)).Append('"');
                else if (p.kind == Kind.Image)
                    sb.Append("\"type\":\"image\",\"motion\":").Append(ImageMotion ? "true" : "false")
                      .Append(",\"src\":\"").Append(FileUrl(Path.Combine(p.user ? dir : streaming, p.file))).Append('"');
                else
                    sb.Append("\"type\":\"video\",\"src\":\"")
                      .Append(FileUrl(p.user ? Path.Combine(dir, p.file) : Path.Combine(streaming, p.file))).Append('"');
            }
            // Closes the object opened by the first append.
            sb.Append('}');
            try { File.WriteAllText(PcConfig, sb.ToString()); }
            catch (Exception e) { Debug.LogWarning("[Wallpaper] pc config: " + e.Message); }
        }

        // ---- 锁屏壁纸 = 设置 > 壁纸 > 锁屏壁纸 ----

        public void ApplyLockScreen()
        {
            // On PC this switches the desktop wallpaper off instead.
            if (Pc) { StopPc(); return; }
            if (Application.platform != RuntimePlatform.Android) { Say("在安卓手机上才能设锁屏。"); return; }
            Pack p = Usable;
            string file;
            if (p.live)
            {
                // Uses the current slot or the fixed one, moving to the nearest recording if that
                // slot is empty.
                int slot = NearestLive(FollowTime ? SlotOf(Hour) : FixedSlot);
                if (slot < 0) { Say("还没录到「我的 Rusk」。"); return; }
                file = Path.Combine(dir, Live, Slots[slot], "f000.jpg");
            }
            else if (p.user && p.kind == Kind.Image)
                file = Path.Combine(dir, p.file);
            else
            {
                // Official packs copy their still asset to lock.jpg. A user video has no asset and
                // gets the message.
                TextAsset t = p.user ? null : Resources.Load<TextAsset>("Wallpapers/" + p.id);
                if (!t) { Say("这张壁纸没有静帧，锁屏设不了。"); return; }
                file = Path.Combine(dir, "lock.jpg");
                File.WriteAllBytes(file, t.bytes);
            }
            Android("setLockScreen", false, file);
            Say("锁屏换好了。");
        }

        /// The in-world clock when it follows real time, else the system clock.
        static float Hour
        {
            // Uses the game clock only while it is synced to real time; otherwise the device
            // clock.
            get
            {
                IDayClock clock = Services.Get<IDayClock>();
                return clock != null && clock.SyncedToRealTime ? clock.Hour : (float)DateTime.Now.TimeOfDay.TotalHours;
            }
        }

        /// Built by hand rather than with JsonUtility: the payload is a map of
        /// mixed shapes.
        public void WriteConfig()
        {
            // Skipped while dir is unset, e.g. when a setter is called before Awake.
            if (string.IsNullOrEmpty(dir)) return;
            Pack pack = Usable;
            StringBuilder sb = new StringBuilder();
            // Shape:
            // {"v":3,"pack":id,"follow":bool,"slot":name,"slots":{"morning":…,"day":…,"evening":…,"night":…}}.
            sb.Append("{\"v\":3,\"pack\":\"").Append(pack.id).Append("\",\"follow\":")
              .Append(FollowTime ? "true" : "false").Append(",\"slot\":\"").Append(Slots[FixedSlot]).Append("\",\"slots\":{");
            // The first ready official non-live pack stands in while the live pack has no
            // recordings.
            Pack still = Official.Find(p => !p.live && p.ready);
            for (int i = 0; i < SlotCount; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append('"').Append(Slots[i]).Append("\":");
                // Example: only "evening" recorded. All four slot entries become frames from
                // live/evening.
                if (pack.live)
                {
                    int slot = NearestLive(i);
                    if (slot >= 0)
                    {
                        Meta m = metas[slot];
                        sb.Append("{\"type\":\"frames\",\"dir\":\"").Append(Live).Append('/')
                          .Append(Slots[slot]).Append("\",\"fps\":").Append(m.fps)
                          .Append(",\"count\":").Append(m.count).Append('}');
                        continue;
                    }
                }
                Pack p = pack.live ? still : pack;
                // A slot with no usable content is written as JSON null.
                if (p == null || !PackReady(p)) sb.Append("null");
                else if (p.kind == Kind.Image)
                    sb.Append("{\"type\":\"image\",\"file\":\"").Append(p.file).Append("\",\"motion\":")
                      .Append(ImageMotion ? "true" : "false").Append('}');
                else if (p.user) sb.Append("{\"type\":\"video\",\"file\":\"").Append(p.file).Append("\"}");
                else sb.Append("{\"type\":\"video\",\"asset\":\"").Append(p.file).Append("\"}");
            }
            // Closes "slots", then the root object.
            sb.Append("}}");
            try
            {
                // Written to config.tmp and then moved over config.json, so a reader is less
                // likely to find it half-written.
                string tmp = Path.Combine(dir, "config.tmp");
                string dst = Path.Combine(dir, "config.json");
                File.WriteAllText(tmp, sb.ToString());
                if (File.Exists(dst)) File.Delete(dst);
                File.Move(tmp, dst);
            }
            catch (Exception e) { Debug.LogWarning("[Wallpaper] config: " + e.Message); }
            // The PC wallpaper reads its own file; keep it in step.
            WritePcConfig();
        }

        // ---- frames ----

        /// Render `frames+fade` frames to `sink`, the LAST `fade` blended into
        /// the first so the loop has no seam.
        public IEnumerator Record(int w, int h, int fps, int frames, int fade,
            Vector3 pos, Quaternion rot, float fov, Action<int, byte[]> sink, Action<bool> done)
        {
            // Remember where she is standing: if she moves or turns during the
            // capture, the recording is abandoned.
            ICharacter ch = Registry<ICharacter>.First;
            // Starting position and yaw. Frames are later compared with these to abandon a loop
            // she moved in.
            Vector3 p0 = ch != null && ch.Body ? ch.Body.position : Vector3.zero;
            float y0 = ch != null && ch.Body ? ch.Body.eulerAngles.y : 0f;

            // The rig is taken over, so the live preview has to start again.
            if (previewKey == Live) previewKey = "";

            // The pose is placed before Begin, so the settle frames already render the final shot.
            rig.Place(pos, rot, fov);
            RenderTexture rt = rig.Begin(w, h);
            // A few frames for the pipeline to settle at the new resolution.
            for (int k = 0; k < 3; k++) yield return null;

            // Holds the first fade frames until the tail frames are blended with them. Each slot
            // is cleared after use.
            byte[][] head = new byte[fade][];
            int total = frames + fade, outIndex = 0;
            float interval = 1f / fps;
            // Captures are paced by Time.time. If rendering falls behind, next lags and frames are
            // taken every frame until it catches up.
            float next = Time.time;
            bool ok = true;
            for (int k = 0; k < total; k++)
            {
                while (Time.time < next) yield return null;
                next += interval;
                // Moving more than 0.12 or turning more than 25° from the start ends the capture
                // as failed.
                if (ch != null && ch.Body
                    && ((ch.Body.position - p0).magnitude > 0.12f
                        || Mathf.Abs(Mathf.DeltaAngle(ch.Body.eulerAngles.y, y0)) > 25f))
                {
                    ok = false;
                    Debug.Log("[Wallpaper] she moved, recording stopped");
                    break;
                }
                // Each readback is awaited before the next capture, so frames arrive in order.
                AsyncGPUReadbackRequest req = AsyncGPUReadback.Request(rt, 0, TextureFormat.RGBA32);
                while (!req.done) yield return null;
                if (req.hasError) { ok = false; break; }

                // RGBA32, 4 bytes per pixel: 720x1560 gives 4,492,800 bytes per frame on the
                // phone.
                byte[] frame = req.GetData<byte>(0).ToArray();
                Progress = (k + 1f) / total;

                // The first fade frames are held back and not sent to the sink.
                if (k < fade) { head[k] = frame; continue; }           // held as the 尖子
                if (k < frames) { sink(outIndex++, frame); continue; } // nominal 60 shipped
                // The 尾巴: cross-dissolve the 尖子's frame-k band into this one.
                int ki = k - frames;
                // t goes from 1/9 to 8/9 over the 8 tail frames. At ki=0, w255 = round(28.4) = 28,
                // so the output is about 11% head frame 0. At ki=7, w255 = 228, about 89% head
                // frame 7. The next frame to play is f000, captured right after head frame 7.
                float t = (ki + 1f) / (fade + 1f);
                byte[] a = head[ki];
                int w255 = Mathf.RoundToInt(t * 256f), b255 = 256 - w255;
                // Integer blend in 1/256 steps. The weights add up to 256, so the shift by 8 keeps
                // each channel within 0–255.
                for (int j = 0; j < frame.Length; j++)
                    frame[j] = (byte)((a[j] * w255 + frame[j] * b255) >> 8);
                head[ki] = null;
                sink(outIndex++, frame);
            }
            // The rig is ended on every path, including failure, before done reports the result.
            rig.End();
            done(ok);
        }

        // ---- android i/o ----

        const string Live = "live", User = "user";

        static T Android<T>(string method, bool activity, params object[] args)
        {
            return default(T);
        }

        static void Android(string method, bool activity, params object[] args)
        {
        }

        // ---- data ----

        public static readonly string[] Slots = { "morning", "day", "evening", "night" };
        /// <summary>
        /// Display names, same order as Slots.
        /// </summary>
        public static readonly string[] SlotLabels = { "早上", "白天", "傍晚", "夜里" };
        /// <summary>
        /// Used both for single imports and for sorting zip entries.
        /// </summary>
        public static readonly string[] ImageExt = { ".jpg", ".jpeg", ".png", ".webp" };
        public static readonly string[] VideoExt = { ".mp4", ".webm", ".mov", ".m4v", ".3gp" };

        /// <summary>
        /// One wallpaper entry. Official entries are built in code; user entries are rebuilt from
        /// UserItem by LoadUser.
        /// </summary>
        public sealed class Pack
        {
            public string id;
            public string label;
            public string desc;
            public string credit;
            public Kind kind;
            /// <summary>
            /// Passed to Member.Locked and Member.Check. A locked pack is replaced by Official[0]
            /// in Usable.
            /// </summary>
            public bool member;
            public bool user;
            /// <summary>
            /// Relative to dir for user packs, relative to StreamingAssets for official ones.
            /// </summary>
            public string file;
            public string web;
            public string still;
            /// <summary>
            /// Set by LoadCatalog for official packs listed in the catalog.
            /// </summary>
            public bool ready;
            public bool live { get { return kind == Kind.Live; } }
        }

        /// <summary>
        /// Stored as meta.json in each slot folder and mirrored in metas.
        /// </summary>
        [Serializable]
        sealed class Meta
        {
            public int fps;
            public int count;
            public int w;
            public int h;
            public long time;
            public string outfit = "";
            public string act = "";
            public string shot = "";
        }

        /// <summary>
        /// One imported item as saved in list.json. folder is set only for zip packs.
        /// </summary>
        [Serializable]
        sealed class UserItem
        {
            public string id;
            public string label;
            public string file;
            public string web;
            public string still;
            public string folder;
            public bool video;
        }

        /// <summary>
        /// Root object of list.json.
        /// </summary>
        [Serializable]
        sealed class UserList
        {
            public List<UserItem> items = new List<UserItem>();
            /// <summary>
            /// The next import id number. It is saved with the list.
            /// </summary>
            public int next = 1;
        }

        public enum Kind
        {
            Live = 0,
            Video = 1,
            Image = 2,
        }
    }
}
