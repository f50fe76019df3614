/*
 * Gives the character's placed items small behaviours driven by time of day and by the activities
 * she runs. Items are found by scene name each time, so placing or hiding an item takes effect on
 * the next check. Every frame, Update runs four passes in order. Schedule asks the LifeDirector
 * for item activities once per day each. Lantern fades a point light in when the room is dark.
 * Speaker floats notes while a music activity plays. Frame shows the newest photo. The
 * ActivityRunner's Started and Ended events move the plush and set the lantern and music flags.
 * All persistent state lives in one saved State that is written back after each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Game.Characters.Life;
using Game.Core;
using Game.Contracts;
using UnityEngine;

namespace Game.Characters.Supply
{
    /// <summary>
    /// 物品的生活：桌上那一串是活的，不只是摆着。小提灯天黑自己亮；
    /// 唱歌／玩游戏／床上玩手机／听音乐的时候，小音箱上飘音符；
    /// 盆栽早上该浇水；晚上抱着小猴坐一会儿，累了就放回去；睡觉时小猴也到床上；
    /// 相框装饰自己放进最近拍的照片。都是时间和小件自己碰巧发生的，不是工作。
    /// </summary>
    public sealed class ItemLife : MonoBehaviour
    {
        /// <summary>
        /// Key under which State is read from and written to SaveGame.
        /// </summary>
        private const string Key = "itemlife";

        /// <summary>
        /// Loaded in Awake; every change to it is followed by Store so it survives a restart.
        /// </summary>
        private State s;
        private LifeDirector life;
        private ActivityRunner runner;
        private Light lanternLight;
        /// <summary>
        /// Current lantern fade, from 0 to 1; it moves 1/1.5 per second, so a full fade in or out
        /// takes 1.5 seconds.
        /// </summary>
        private float lanternLevel;
        private Transform plush;
        /// <summary>
        /// Home pose captured just before the plush is moved to the lap or the bed; PlushHome
        /// restores it.
        /// </summary>
        private Vector3 plushHome;
        private Quaternion plushHomeRot;
        [Tooltip("小猴睡觉时放在床上的位置（底面中心，世界坐标）：靠墙那侧枕头旁边")]
        public Vector3 plushBedPosition = new Vector3(-0.34f, 0.48f, 1.8f);
        [Tooltip("小猴在床上朝哪（度）")]
        public float plushBedYaw = 120f;
        /// <summary>
        /// True while the plush sits on the lap or the bed; blocks a second move and gates
        /// PlushHome.
        /// </summary>
        private bool plushAway;
        private Transform speaker;
        /// <summary>
        /// Filled once by MakeNotes on the first play, then only shown or hidden.
        /// </summary>
        private readonly List<Transform> notes = new List<Transform>();
        private float noteClock;
        private Material noteMat;
        /// <summary>
        /// Unscaled time at which the room was first seen dark, or -1 while it is light.
        /// </summary>
        private float darkSince = -1f;
        private Transform frame;
        private Renderer framePhoto;
        private Texture2D frameTex;
        /// <summary>
        /// Next unscaled time the Frame pass may run.
        /// </summary>
        private float frameCheck;
        /// <summary>
        /// Next unscaled time the Schedule pass may run.
        /// </summary>
        private float nextSchedule;
        /// <summary>
        /// Set when a Fun activity starts with the speaker present; cleared when any Fun activity
        /// ends.
        /// </summary>
        private bool playing;

        [Serializable]
        private class State
        {
            /// <summary>
            /// Keys of lines already spoken; Once checks this list, and because it is saved, each
            /// keyed line is spoken once across sessions.
            /// </summary>
            public List<string> said = new List<string>();
            /// <summary>
            /// Date, as yyyyMMdd, on which the frame photo was last chosen; LookFrame is only
            /// offered on that same date.
            /// </summary>
            public string frameDay = "";
            /// <summary>
            /// Activities already requested on doneDay; cleared when the date changes.
            /// </summary>
            public List<string> doneToday = new List<string>();
            public string doneDay = "";
            /// <summary>
            /// Set to "lit" once the lantern has been lit tonight; cleared as soon as the room is
            /// light again.
            /// </summary>
            public string litNight = ""; // 今晚点过小提灯就记一下
        }

        private void Awake()
        {
            s = SaveGame.Get<State>(Key);
            // Lists can come back null from saved data, so they are replaced here and later
            // Contains and Add calls do not throw.
            if (s.said == null) s.said = new List<string>();
            if (s.doneToday == null) s.doneToday = new List<string>();
        }

        private void Start()
        {
            // Either component may be absent; without a LifeDirector, Schedule never requests
            // anything.
            life = GetComponent<LifeDirector>();
            runner = GetComponent<ActivityRunner>();
            if (runner != null)
            {
                // Paired with the unsubscribe in OnDestroy.
                runner.Started += OnStarted;
                runner.Ended += OnEnded;
            }
        }

        private void OnDestroy()
        {
            if (runner != null)
            {
                runner.Started -= OnStarted;
                runner.Ended -= OnEnded;
            }
            // 小猴还在腿上／床上：放回原处
            if (plush && plushAway) plush.SetPositionAndRotation(plushHome, plushHomeRot);
            // 提灯／音符／照片是后加上去的，跟着没了
            if (lanternLight) Destroy(lanternLight.gameObject);
            // The notes share one material, so it is destroyed once, after the quads.
            foreach (var n in notes)
                if (n) Destroy(n.gameObject);
            if (noteMat) Destroy(noteMat);
            if (framePhoto) Destroy(framePhoto.gameObject);
            if (frameTex) Destroy(frameTex);
        }

        /// <summary>没摆 / 没显示 = 没有</summary>
        private Transform Item(string id)
        {
            // For example, id "lantern" finds "Supply_lantern"; an item that is not active in the
            // hierarchy counts as not placed.
            var go = GameObject.Find("Supply_" + id);
            return go != null && go.activeInHierarchy ? go.transform : null;
        }

        private void Update()
        {
            // Schedule runs first, so a request made in this frame is already visible to the later
            // passes.
            Schedule();
            Lantern();
            Speaker();
            Frame();
        }

        // ---- 小提灯：天黑才亮，是房间里发出的那种暖光 ----
        private void Lantern()
        {
            var lant = Item("lantern");
            if (lant == null)
            {
                // The light is only disabled, not destroyed, so it is reused if the lantern comes
                // back.
                if (lanternLight) lanternLight.enabled = false;
                return;
            }
            // Created once and parented to the lantern, so it moves with it.
            if (lanternLight == null)
            {
                // 光源挂在灯罩里面
                var b = Bounds(lant);
                var lg = new GameObject("LanternGlow");
                lg.transform.SetParent(lant, false);
                // Placed at the centre of the lantern's bounds, raised by 10% of its half-height.
                lg.transform.position = b.center + Vector3.up * b.extents.y * 0.1f;
                lanternLight = lg.AddComponent<Light>();
                lanternLight.type = LightType.Point;
                lanternLight.color = new Color(1f, 0.7f, 0.42f);
                lanternLight.range = 1.3f;
                lanternLight.shadows = LightShadows.None;
                lanternLight.intensity = 0f;
            }
            var rl = Services.Get<IRoomLights>();
            // With no IRoomLights service the room never counts as dark, so the lantern stays off.
            var dark = rl != null && rl.IsDark;
            if (!dark)
            {
                darkSince = -1f;
                if (s.litNight != "") { s.litNight = ""; Store(); } // 明天天黑还能亮
            }
            else if (darkSince < 0f) darkSince = Time.unscaledTime;
            // The lantern is lit either because it was lit tonight or because it has been dark for
            // over 1200 seconds; for example, darkness starting at t=100 lights it after t=1300
            // even without LightLantern.
            var lit = s.litNight != "" || (dark && darkSince >= 0f && Time.unscaledTime - darkSince > 20f * 60f);
            var target = dark && lit ? 1f : 0f;
            // Even when lit, the light only shows in the dark; the level chases the target at a
            // capped speed.
            lanternLevel = Mathf.MoveTowards(lanternLevel, target, Time.deltaTime / 1.5f);
            // Two sine flickers add at most ±7%, so at full level the intensity stays between
            // about 0.51 and 0.59.
            lanternLight.intensity = 0.55f * lanternLevel *
                                     (1f + 0.04f * Mathf.Sin(Time.time * 7f) + 0.03f * Mathf.Sin(Time.time * 13f));
            lanternLight.enabled = lanternLevel > 0.01f;
            // Spoken only once the fade is nearly complete, and only the first time ever.
            if (dark && lanternLevel > 0.9f)
                Once("lantern", "天黑了，小提灯亮起来了。好暖和的颜色。");
        }

        // ---- 自己想起来该干什么（到点自己提出来）----
        private static bool Fun(string id) =>
            id == "Sing" || id == "Game" || id == "PhoneBed" || id == "ListenMusic";

        private void Schedule()
        {
            if (Time.unscaledTime < nextSchedule) return;
            // Each activity is asked at most once per day, so a check every 20 seconds is enough.
            nextSchedule = Time.unscaledTime + 20f; // 每天每件只试一次，20 秒一查够了
            // Nothing is requested while asleep or in focus mode.
            if (life == null || life.Asleep || Modes.Focusing) return;
            // 学习／写代码（包括卡住的时候）不插嘴
            if (runner != null && runner.Busy && (runner.Current == "Study" || runner.Current == "Computer"
                || runner.Current == "StudyStuck" || runner.Current == "ComputerStuck")) return;
            var cal = Services.Get<ICalendar>();
            var ck = Services.Get<IDayClock>();
            // Uses the calendar service's date when present, otherwise the system date, for
            // example "20240315".
            var date = (cal != null ? cal.Today : DateTime.Now.Date).ToString("yyyyMMdd");
            if (s.doneDay != date) { s.doneDay = date; s.doneToday.Clear(); Store(); } // 新的一天，该干的事再来一遍
            // Hour as a fraction, for example 14:30 gives 14.5.
            var h = ck != null ? ck.Hour : (float)DateTime.Now.TimeOfDay.TotalHours;
            var rl = Services.Get<IRoomLights>();
            var dark = rl != null && rl.IsDark;

            // Checked in priority order, and the first successful request returns, so at most one
            // activity is requested per check. The lantern comes first and only while it has not
            // been lit tonight.
            if (Item("lantern") && dark && s.litNight == "" && Ask("LightLantern", "天黑了，去点小提灯")) return;
            // 盆栽早上浇一次（白天问一下，就一回）
            if (Item("plant") && h >= 8f && h < 11.5f && Ask("WaterPlant", "给盆栽浇水")) return;
            // The random roll comes before Ask, so a failed roll does not use up the day;
            // ListenMusic gets a 35% chance on each check between 15:00 and 21:00.
            if (Item("speaker") && h >= 15f && h < 21f && UnityEngine.Random.value < 0.35f && Ask("ListenMusic", "听小音箱放歌")) return;
            if (Item("plush") && h >= 20f && h < 23f && UnityEngine.Random.value < 0.4f && Ask("HugPlush", "抱着小猴坐一会儿")) return;
            // Offered only on the day the frame photo was set.
            if (Item("frame") && s.frameDay == date && h >= 10f && h < 21f && UnityEngine.Random.value < 0.3f && Ask("LookFrame", "看看相框里的照片")) return;
        }

        private bool Ask(string activity, string reason)
        {
            // The activity is recorded before the request, so it is not asked again today even if
            // the director does not run it.
            if (s.doneToday.Contains(activity)) return false;
            s.doneToday.Add(activity);
            Store();
            life.Request(activity, reason);
            return true;
        }

        private void OnStarted(string id)
        {
            // Delayed calls: the lantern counts as lit 2.2 seconds into LightLantern, and the
            // plush reaches the lap 2.5 seconds into HugPlush.
            if (id == "LightLantern") Invoke(nameof(LightNow), 2.2f);
            if (id == "HugPlush") Invoke(nameof(PlushToLap), 2.5f);
            if (id == "WaterPlant") Once("water", "盆栽要喝水啦。");
            if (id == "LookFrame") Once("lookframe", "这张拍得还挺好看的。");
            if (Fun(id) && Item("speaker") != null)
            {
                playing = true;
                Once("speaker", id == "Sing" ? "用小音箱放伴奏！" : "放点歌～");
            }
            if (id == "Sleep") PlushToBed(); // 睡觉时小猴也到床上
        }

        private void OnEnded(string id)
        {
            if (id == "HugPlush") PlushHome();
            // If LightLantern ends before its delayed call has set the flag, the flag is set here.
            if (id == "LightLantern" && s.litNight == "") LightNow();
            if (Fun(id)) playing = false;
            // Ending Sleep or WakeUp brings the plush back from the bed.
            if (id == "Sleep" || id == "WakeUp") PlushHome();
        }

        // ---- 小音箱：漂浮的音符 ----
        private void Speaker()
        {
            // Looked up again each frame so that removing the speaker hides the notes at once.
            speaker = Item("speaker");
            var on = playing && speaker != null;
            if (on && notes.Count == 0) MakeNotes();
            for (var i = 0; i < notes.Count; i++)
            {
                var n = notes[i];
                // Skips notes that have already been destroyed.
                if (!n) continue;
                n.gameObject.SetActive(on);
                if (!on) continue;
                var b = Bounds(speaker);
                // Each note is offset by i/Count (0, 1/3 and 2/3 for three notes). One cycle lasts
                // 1/0.35, about 2.9 seconds, and in that time a note rises 0.28 above the speaker
                // top while swaying 0.05 sideways.
                var phase = Mathf.Repeat(Time.time * 0.35f + (float)i / notes.Count, 1f);
                n.position = new Vector3(b.center.x - 0.03f, b.max.y + 0.02f + phase * 0.28f,
                    b.center.z + Mathf.Sin((phase + i) * 6f) * 0.05f);
                var cam = Camera.main;
                if (cam) n.rotation = Quaternion.LookRotation(n.position - cam.transform.position); // 一直对着镜头
                // The fade is 0 at the start and end of a cycle and 1 halfway.
                var fade = Mathf.Sin(phase * Mathf.PI); // 一颗一颗飘，淡入淡出
                // Even-indexed notes are 0.05 wide and odd ones 0.04; both shrink to 60% at the
                // ends of the cycle.
                n.localScale = Vector3.one * (i % 2 == 0 ? 0.05f : 0.04f) * (0.6f + 0.4f * fade);
                var r = n.GetComponent<Renderer>();
                // The fade goes into the colour's alpha through a property block, so all notes
                // keep the one shared material.
                var pb = new MaterialPropertyBlock();
                r.GetPropertyBlock(pb);
                pb.SetColor("_BaseColor", new Color(1f, 0.82f, 0.6f, fade));
                r.SetPropertyBlock(pb);
            }
        }

        /// <summary>一个符头一根杆一面旗 = 音符；半透明、不投阴影</summary>
        private void MakeNotes()
        {
            var tex = NoteTexture();
            // Builds a URP Unlit material and switches it to alpha-blended transparency by setting
            // its properties and keyword directly.
            noteMat = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            noteMat.SetTexture("_BaseMap", tex);
            noteMat.SetFloat("_Surface", 1f); // 透明
            noteMat.SetFloat("_Blend", 0f);
            noteMat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            noteMat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            noteMat.SetFloat("_ZWrite", 0f);
            noteMat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // 3000 is the transparent render queue, so the notes draw after opaque objects.
            noteMat.renderQueue = 3000;
            for (var i = 0; i < 3; i++)
            {
                var n = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The collider is removed so the notes do not take part in physics or raycasts.
                Destroy(n.GetComponent<Collider>());
                n.name = "SpeakerNote";
                n.GetComponent<Renderer>().sharedMaterial = noteMat; // 颜色在 PropertyBlock 里改，材质只要一份
                n.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                notes.Add(n.transform);
            }
        }

        private static Texture2D NoteTexture()
        {
            // Draws a white note whose shape comes only from alpha. SetPixels rows start at the
            // bottom, so the head sits low.
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[64 * 64];
            for (var y = 0; y < 64; y++)
                for (var x = 0; x < 64; x++)
                {
                    float a = 0f;
                    // The head is an ellipse centred at (22,16) with radii 11 and 8.
                    float dx = (x - 22f) / 11f, dy = (y - 16f) / 8f;
                    if (dx * dx + dy * dy < 1f) a = 1f;            // 符头
                    if (x >= 30 && x <= 34 && y >= 16 && y <= 54) a = 1f; // 符杆
                    // The flag widens upward: at y=46 it reaches x=39.6, and at y=54 it reaches
                    // x=52.4.
                    if (y >= 46 && y <= 54 && x >= 30 && x <= 30 + (y - 40) * 1.6f) a = 1f; // 符尾旗
                    px[y * 64 + x] = new Color(1, 1, 1, a);
                }
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        private void LightNow()
        {
            // Marks tonight as lit, so the lantern stays on until the room is light again.
            s.litNight = "lit";
            Store();
        }

        private void PlushToLap()
        {
            plush = Item("plush");
            // plushAway is set for the lap too, so a plush already held or in bed is not moved
            // again, and PlushHome restores it from either place.
            if (plush == null || plushAway) return;
            // The Animator is searched on children first, then on parents.
            var anim = GetComponentInChildren<Animator>();
            if (anim == null) anim = GetComponentInParent<Animator>();
            var hips = anim ? anim.GetBoneTransform(HumanBodyBones.Hips) : null;
            if (hips == null) return;      // 找不到腰就别放（漂在空中更怪）
            plushHome = plush.position;
            plushHomeRot = plush.rotation;
            // The character's forward direction flattened to the floor plane decides where in
            // front of the hips the plush goes.
            var dir = transform.forward; dir.y = 0; dir.Normalize();
            plush.rotation = Quaternion.LookRotation(dir, Vector3.up) * Quaternion.Euler(0f, 0f, 0f);
            var b = Bounds(plush);
            var target = hips.position + dir * 0.2f + Vector3.up * 0.02f; // 两腿之间、齐腰的位置
            // The plush is shifted so the bottom-centre of its bounds lands on the target point.
            plush.position += target - new Vector3(b.center.x, b.min.y, b.center.z); // 底面落在腿上
            plushAway = true;
            Once("hug", "（抱着小猴）……嘿嘿，软软的。");
        }

        // ---- 睡觉：小猴到床上 ----
        private void PlushToBed()
        {
            plush = Item("plush");
            if (plush == null || plushAway) return;
            plushHome = plush.position;
            plushHomeRot = plush.rotation;
            // Only the yaw is set, so the plush sits upright on the bed.
            plush.rotation = Quaternion.Euler(0f, plushBedYaw, 0f);
            var b = Bounds(plush);
            // The bottom-centre of its bounds is aligned to plushBedPosition, the same way as on
            // the lap.
            plush.position += plushBedPosition - new Vector3(b.center.x, b.min.y, b.center.z);
            plushAway = true;
            Once("plush", "小猴，今天也一起睡吧。");
        }

        private void PlushHome()
        {
            // Does nothing unless a move away was recorded, so calling it for both HugPlush and
            // Sleep is harmless.
            if (plush == null || !plushAway) return;
            plush.SetPositionAndRotation(plushHome, plushHomeRot);
            plushAway = false;
        }

        // ---- 相框：最近拍的那张照片，每天换 ----
        private void Frame()
        {
            if (Time.unscaledTime < frameCheck) return;
            frameCheck = Time.unscaledTime + 10f; // 每 10 秒查一次
            frame = Item("frame");
            // If the frame is gone, the photo is only hidden and keeps its texture.
            if (frame == null) { if (framePhoto) framePhoto.gameObject.SetActive(false); return; }
            var cal = Services.Get<ICalendar>();
            var today = cal != null ? cal.Today.ToString("yyyyMMdd") : DateTime.Now.ToString("yyyyMMdd");
            // Once today's photo is set, later checks only make sure it is visible.
            if (framePhoto && s.frameDay == today) { framePhoto.gameObject.SetActive(true); return; } // 今天选过了

            var path = LatestPhoto();
            if (path == null) return; // 还没拍过照
            // A 2x2 placeholder; LoadImage resizes it to the image's real size.
            var tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
            try { if (!tex.LoadImage(File.ReadAllBytes(path))) { Destroy(tex); return; } }
            catch { Destroy(tex); return; } // 正在写入的半张照片也读不出来
            // The old texture is released only after the new one has loaded, so a failed load
            // keeps the old photo.
            if (frameTex) Destroy(frameTex);
            frameTex = tex;
            // The quad and its Lit material are created and placed once, on the first successful
            // load.
            if (framePhoto == null)
            {
                var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
                Destroy(q.GetComponent<Collider>());
                q.name = "FramePhoto";
                var mat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
                mat.SetFloat("_Smoothness", 0.55f); // 一点反光，像玻璃盖着
                q.GetComponent<Renderer>().sharedMaterial = mat;
                framePhoto = q.GetComponent<Renderer>();
                PlacePhoto(frame, q.transform);
            }
            framePhoto.sharedMaterial.SetTexture("_BaseMap", frameTex);
            framePhoto.gameObject.SetActive(true);
            var first = !s.said.Contains("frame");
            // Recording today stops reloading until the next date and lets Schedule offer
            // LookFrame.
            s.frameDay = today;
            Store();
            if (first) Once("frame", "我把最近拍的照片放进相框里了。");
        }

        /// <summary>照片摆到装饰物最大那块模型的一面上：跟着物体倾斜（挂在墙上的相框是歪的），方向按物品的实际朝向挑</summary>
        private static void PlacePhoto(Transform f, Transform q)
        {
            // Picks the child mesh with the largest local bounds diagonal, skipping the photo quad
            // itself.
            MeshFilter best = null;
            float bestD = 0f;
            foreach (var m in f.GetComponentsInChildren<MeshFilter>())
            {
                if (!m.sharedMesh || m.name == "FramePhoto") continue;
                var b = m.sharedMesh.bounds.size;
                var d = b.sqrMagnitude;
                if (d > bestD) { bestD = d; best = m; }
            }
            if (!best) return;
            var t = best.transform;
            var bb = best.sharedMesh.bounds;
            // 最薄的那根轴就是物体的厚度方向
            var thin = 0;
            // The smallest axis of the mesh bounds is the thickness; for example, a size of (0.3,
            // 0.2, 0.02) gives thin = 2.
            for (var i = 1; i < 3; i++) if (bb.size[i] < bb.size[thin]) thin = i;
            var local = Vector3.zero; local[thin] = 1f;
            var normal = t.TransformDirection(local).normalized;
            // The face used is the one whose normal points toward world left; the normal is
            // flipped if needed.
            var side = Vector3.Dot(normal, Vector3.left) >= 0f ? 1f : -1f; // 宽的那面朝左
            normal *= side;

            // The two other axes span the face; for thin = 2 they are u = 0 and v = 1.
            int u = (thin + 1) % 3, v = (thin + 2) % 3;
            var eu = Vector3.zero; eu[u] = 1f;
            var ev = Vector3.zero; ev[v] = 1f;
            var du = t.TransformVector(eu * bb.size[u]);
            var dv = t.TransformVector(ev * bb.size[v]);
            // Whichever in-plane edge is more vertical in world space becomes up, which follows a
            // tilted frame.
            var up = Mathf.Abs(du.normalized.y) > Mathf.Abs(dv.normalized.y) ? du : dv; // 哪根朝上
            var across = up == du ? dv : du;
            if (up.y < 0f) up = -up;
            // For example, an edge 0.3 across gives a photo 0.186 wide and about 0.105 high, a
            // 16:9 shape.
            var w = across.magnitude * 0.62f; // 像片比木框小一圈
            var h = w * 9f / 16f;
            var face = bb.center;
            face[thin] += side * (bb.extents[thin] + 0.0005f); // 贴在那一面外侧

            // Pushed 1 mm out along the normal and raised 6% of the face height.
            var pos = t.TransformPoint(face) + normal * 0.001f +
                      up.normalized * (up.magnitude * 0.06f); // 偏上一点
            // A Quad's visible side faces its local -Z, so looking along -normal turns the picture
            // outward.
            q.SetPositionAndRotation(pos, Quaternion.LookRotation(-normal, up.normalized));
            q.localScale = new Vector3(w, h, 1f);
        }

        /// <summary>
        /// Returns the .jpg in SaveGame.Folder/Photos with the newest last-write time, or null if
        /// the folder is missing, holds no jpg, or an IO error occurs.
        /// </summary>
        private static string LatestPhoto()
        {
            try
            {
                var dir = Path.Combine(SaveGame.Folder, "Photos");
                if (!Directory.Exists(dir)) return null;
                string best = null;
                DateTime bestT = DateTime.MinValue;
                foreach (var f in Directory.GetFiles(dir, "*.jpg"))
                {
                    var t = File.GetLastWriteTime(f);
                    if (t > bestT) { bestT = t; best = f; }
                }
                return best;
            }
            catch { return null; }
        }

        private void Once(string key, string line)
        {
            // Each key is spoken at most once ever.
            if (s.said.Contains(key)) return;
            // 睡着了不说话；小猴那句是睡前说的，除外
            if (life != null && life.Asleep && key != "plush") return;
            // The key is saved before the line is published.
            s.said.Add(key);
            Store();
            Events.Publish(new CharacterSaid { text = line, seconds = 4f });
        }

        /// <summary>量物体的占地盒（不算相框照片、音符和粒子）</summary>
        private static Bounds Bounds(Transform t)
        {
            // Starts as a zero-size box at the pivot and is replaced by the first counted
            // renderer's bounds; with none counted, the zero-size box is returned.
            var rs = t.GetComponentsInChildren<Renderer>();
            var b = new Bounds(t.position, Vector3.zero);
            var any = false;
            foreach (var r in rs)
            {
                if (r.name == "FramePhoto" || r.name == "SpeakerNote" || r is ParticleSystemRenderer) continue;
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            return b;
        }

        private void Store()
        {
            // Writes the whole State under Key and flushes it straight away.
            SaveGame.Set(Key, s);
            SaveGame.Flush(false);
        }
    }
}
