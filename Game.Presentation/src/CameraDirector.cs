/*
 * Drives the main camera every LateUpdate from a list of fixed shots, which are the defaults
 * merged with scene markers. It blends from the last pose with an eased curve and adds a slow
 * push-in, Perlin handheld sway and URP depth-of-field focus. A far cut is split in two: Cut
 * stores a pending index and starts a fade, and LateUpdate finishes the cut instantly at full
 * black, or swaps in a pending cutaway instead. CharacterTransit events switch to a cutaway shot
 * whose frame avoids her path, and CheckTransitEnd returns to a shot once she settles or the
 * transit times out. Auto mode calls AutoPick when nextSwitch passes, and Index and the auto flag
 * are saved under "cam.shot" and "cam.auto".
 */
using System;
using System.Collections.Generic;
using Game.Contracts;
using Game.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Game.Presentation
{
    /// <summary>
    /// CAMERA DIRECTION："这一分钟要拍什么"的总导演。
    /// - 自动模式：几个固定机位之间按权重和她的位置挑选，定时切换
    /// - 跟拍机位：机位不动，镜头转着跟她
    /// - 机位跳得远时淡黑切换，距离近时只是滑过去
    /// - 她走动时切到转场空镜，到位后再切回机位
    /// </summary>
    public sealed class CameraDirector : MonoBehaviour
    {
        [Serializable]
        public sealed class Shot
        {
            public string id, label;
            public Vector3 position;
            public Vector3 lookAt;
            [Tooltip("跟拍：机位不动，镜头转着跟她")] public bool track;
            /// <summary>
            /// The zone only counts in AutoPick when zoneRadius is above 0 and below 5. The default
            /// "wide" and "follow" shots use radius 9, so they get no zone bonus or penalty.
            /// </summary>
            [Tooltip("她在这个范围里时，自动模式会挑这个机位（中心 + 半径，米）")]
            public Vector3 zoneCenter;
            public float zoneRadius;
            /// <summary>
            /// AutoPick adds 1.5 to this shot's score while the pomodoro phase is Focus.
            /// </summary>
            public bool focusShot;
            [Tooltip("只在她在范围里时才会被自动选中")] public bool onlyInZone;
            [Tooltip("近景：推近和手持晃动减弱")] public bool close;
            [Tooltip("空镜：她走动时切过去，对焦在拍的东西上")] public bool cutaway;
            /// <summary>
            /// This is the vertical FOV as framed for landscape; FitFov widens it for portrait
            /// windows.
            /// </summary>
            public float fov = 50f;
            /// <summary>
            /// Focus uses this aperture only when her head is in frame or the shot is a cutaway;
            /// otherwise it uses at least 6.
            /// </summary>
            [Tooltip("景深光圈（越小越虚）")] public float aperture = 5.6f;
            /// <summary>
            /// AutoPick skips any shot with weight 0 or less; every cutaway built by C has weight
            /// 0.
            /// </summary>
            [Tooltip("自动模式挑中的权重（0 = 只能手动选）")] public float weight = 1f;
        }

        /// <summary>
        /// Index points into this list. LoadMarkers may replace or insert entries, so positions can
        /// shift after Start.
        /// </summary>
        public List<Shot> shots = DefaultShots();

        [Tooltip("转场空镜（不在机位列表里，手动切不到）")]
        public List<Shot> cutaways = DefaultCutaways();
        [Tooltip("她到位以后在空镜上再停几秒才切回来")] public float settleSeconds = 1.2f;
        [Tooltip("空镜至少停几秒（走得很快也不要一闪而过）")] public float minCutawaySeconds = 2.6f;

        [Tooltip("自动模式下一个机位停留多久（秒，真实时间）")]
        public Vector2 holdSeconds = new Vector2(35f, 70f);
        [Tooltip("慢慢推近的距离（米 / 每个机位）")] public float pushIn = 0.12f;
        [Tooltip("手持晃动的幅度（米）")] public float handheld = 0.012f;

        public int Index { get; private set; }
        public bool Auto { get; private set; } = true;
        /// <summary>
        /// The clamp keeps Current from throwing when Index is out of range, as long as the list is
        /// not empty.
        /// </summary>
        public Shot Current => shots[Mathf.Clamp(Index, 0, shots.Count - 1)];
        /// <summary>
        /// Fade runs from 0 to 1 while the screen blacks out; LateUpdate moves it one full step per
        /// 0.35 s of real time.
        /// </summary>
        public float Fade => fade;
        /// <summary>
        /// While this returns true, transit events are ignored and LateUpdate holds the "wide"
        /// shot.
        /// </summary>
        public Func<bool> StartScreen;

        /// <summary>
        /// The optional arguments follow zone radius in this order: weight, then track, then focus.
        /// The "desk" entry, for example, passes 0.9, 1.2, false, true.
        /// </summary>
        static Shot S(string id, string label, Vector3 pos, Vector3 look, float fov, float ap, Vector3 zone, float r,
                      float w = 1f, bool track = false, bool focus = false)
        {
            return new Shot
            {
                id = id, label = label, position = pos, lookAt = look, fov = fov, aperture = ap,
                zoneCenter = zone, zoneRadius = r, weight = w, track = track, focusShot = focus
            };
        }

        /// <summary>
        /// Each call builds a new list, so each director edits its own copy. LateUpdate looks up
        /// "wide" by id, and "follow" is the only default track shot.
        /// </summary>
        public static List<Shot> DefaultShots()
        {
            // 机位尽量贴墙、压低、对着整个房间拍
            return new List<Shot>
            {
                S("wide",    "全景",   new Vector3( 0.22f, 1.48f, -2.12f), new Vector3(-0.05f, 1.0f, 2.0f), 58, 8.0f, Vector3.zero, 9f, 0.6f),
                S("window",  "窗前",   new Vector3( 0.75f, 1.12f,  0.15f), new Vector3(-0.35f, 1.15f, 2.4f), 44, 4.0f, new Vector3(0f, 0, 1.6f), 1.3f),
                S("desk",    "书桌",   new Vector3( 0.45f, 1.28f,  1.95f), new Vector3( 1.05f, 1.0f, 0.70f), 40, 2.8f, new Vector3(1, 0, 0.8f), 0.9f, 1.2f, false, true),
                S("bed",     "床边",   new Vector3( 0.65f, 0.92f,  0.25f), new Vector3(-0.80f, 0.62f, 1.55f), 46, 3.5f, new Vector3(-0.75f, 0f, 1.4f), 1.0f, 1.2f),
                S("kitchen", "厨房",   new Vector3(-0.75f, 1.55f,  0.35f), new Vector3( 1.10f, 1.0f, -0.95f), 48, 4.0f, new Vector3(1f, 0, -0.9f), 1.0f),
                S("nook",    "角落",   new Vector3(-1.05f, 1.75f, -1.9f), new Vector3( 0.60f, 0.9f, 1.20f), 52, 6.0f, new Vector3(-0.9f, 0f, -0.4f), 1.2f, 0.8f),
                S("follow",  "跟拍",   new Vector3( 0.90f, 1.55f, -1.20f), new Vector3(0, 1.1f, 0.8f), 34, 2.2f, Vector3.zero, 9f, 0.7f, true),
            };
        }

        /// <summary>
        /// Marking a cutaway close scales its push-in and sway down by closeK, and the cutaway flag
        /// gives it a fixed aperture in Focus.
        /// </summary>
        static Shot C(string id, Vector3 pos, Vector3 look, float fov, float ap)
        {
            // 空镜：偏僻角落 + 最爱拍的东西，权重 0，不参与自动挑选
            return new Shot { id = id, label = "空镜", position = pos, lookAt = look, fov = fov, aperture = ap, weight = 0, close = true, cutaway = true };
        }

        public static List<Shot> DefaultCutaways()
        {
            return new List<Shot>
            {
                C("cut_window", new Vector3( 0.6f, 1.50f,  1.85f), new Vector3(-0.2f, 1.35f, 4.0f), 40, 6.0f), // 窗
                C("cut_vase",   new Vector3( 0.95f, 1.52f, 1.05f), new Vector3( 1.27f, 1.47f, 1.33f), 30, 1.8f), // 花瓶（最爱）
                C("cut_kitchen",new Vector3( 0.70f, 1.35f,-0.75f), new Vector3( 1.2f, 1.0f, -1.25f), 32, 2.0f), // 厨房
                C("cut_bedlamp",new Vector3(-0.40f, 1.20f, 1.45f), new Vector3(-1.14f, 0.92f, 1.95f), 36, 2.2f), // 床头灯
                C("cut_shelf",  new Vector3(-0.55f, 1.80f, 1.20f), new Vector3(-1.30f, 1.80f, 1.65f), 32, 2.2f), // 高柜（看家里什么样）
                C("cut_plant",  new Vector3( 0.50f, 1.30f, 1.25f), new Vector3( 1.05f, 0.95f, 1.95f), 34, 2.6f), // 长寿花
                C("cut_bed",    new Vector3( 0.30f, 1.50f, 0.90f), new Vector3(-1.00f, 1.00f, 1.90f), 40, 3.5f), // 床
            };
        }

        private void Awake()
        {
            settings = GetComponent<GameSettings>();
            // Clamped against the default shot count; Start reads the saved value again after
            // markers may have changed that count.
            Index = Mathf.Clamp(Persistence.GetInt("cam.shot", 0), 0, shots.Count - 1);
            Auto = Persistence.GetInt("cam.auto", 1) == 1;
        }

        /// <summary>
        /// The handler is attached only while enabled, so transits that happen while disabled are
        /// missed.
        /// </summary>
        void OnEnable() => Events.Subscribe<CharacterTransit>(OnTransit);
        void OnDisable() => Events.Unsubscribe<CharacterTransit>(OnTransit);

        void Start()
        {
            // Markers load first so the clamp on the next line uses the final shot count.
            LoadMarkers();
            Index = Mathf.Clamp(Persistence.GetInt("cam.shot", 0), 0, shots.Count - 1);
            cam = Camera.main;
            // The from-pose is seeded from the scene camera, and the instant Cut below sets blend
            // to 1 so the first frame lands straight on the shot.
            if (cam) { fromPos = cam.transform.position; fromRot = cam.transform.rotation; fromFov = designFov = cam.fieldOfView; }
            Cut(Index, true);
            Hud.SetHelp("13 镜头", "C：下一个机位   Shift+C：自动切换 开 / 关");
        }

        void LoadMarkers()
        {
            var markers = UnityEngine.Object.FindObjectsByType<CameraShotMarker>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            // Markers apply in ascending order. A matching id replaces that shot; otherwise the
            // marker is inserted at its order when that lies in 0..Count, or appended. With 7
            // shots, order 2 inserts at index 2 and pushes "desk" to 3.
            Array.Sort(markers, (a, b) => a.order.CompareTo(b.order));
            foreach (var m in markers)
            {
                if (string.IsNullOrEmpty(m.id)) continue;
                var s = m.ToShot();
                int i = shots.FindIndex(x => x.id == m.id);
                if (i >= 0) shots[i] = s;
                else if (m.order >= 0 && m.order <= shots.Count) shots.Insert(m.order, s);
                else shots.Add(s);
            }
        }

        public void Next(int d)
        {
            CancelTransit();
            Auto = false;
            Persistence.SetInt("cam.auto", 0);
            // Adding Count keeps the modulo non-negative for a step of -1: from Index 0 with 7
            // shots, (0-1+7)%7 gives 6.
            int i = (Index + d + shots.Count) % shots.Count;
            Cut(i, false);
            Hud.Toast("镜头：" + shots[i].label, 2.5f);   // a far cut is still queued behind the fade
        }

        public void Select(int i)
        {
            CancelTransit();
            Auto = false;
            Persistence.SetInt("cam.auto", 0);
            Cut(i, false);
        }

        public void SetAuto(bool on)
        {
            Auto = on;
            Persistence.SetInt("cam.auto", on ? 1 : 0);
            // Setting nextSwitch to 0 lets the auto branch in LateUpdate pick on the next frame
            // with no fade or cutaway running.
            if (on) nextSwitch = 0;
            Hud.Toast(on ? "镜头：自动切换" : "镜头：固定在「" + Current.label + "」", 2.5f);
        }

        void Cut(int i, bool instant)
        {
            if (!cam) return;
            i = Mathf.Clamp(i, 0, shots.Count - 1);
            var to = shots[i];
            CameraView.ShotId = to.id;
            // A jump is more than 1.6 m or more than 70 degrees of turn. From "wide" to "desk" the
            // camera moves about 4.1 m, so that cut fades.
            bool jump = Vector3.Distance(cam.transform.position, to.position) > 1.6f
                     || Quaternion.Angle(cam.transform.rotation, Quaternion.LookRotation(to.lookAt - to.position)) > 70f;
            // While a fade is already running, a far cut is applied at once with a blend instead
            // of being queued a second time.
            if (!instant && jump && fadeDir == 0f)
            {
                pendingCut = true; pendingIndex = i; fadeDir = 1f;
                return;
            }
            Index = i;
            Persistence.SetInt("cam.shot", i);
            cutShot = null; pendingShot = null;     // 点名切机位会取消转场空镜
            CameraView.Hiding = CameraView.Hidden = false;
            // A track shot keeps its anchor here, so a re-anchor moved in at full black survives
            // the instant cut that follows.
            if (!shots[i].track) trackPosValid = false;   // 跟拍以外重新量一次
            fromPos = cam.transform.position; fromRot = cam.transform.rotation;
            fromFov = CurrentDesignFov();
            // When blend is 0, LateUpdate eases over blendTime, which is 2.4 s of real time.
            blend = instant ? 1f : 0f;
            blendTime = 2.4f;
            shotStart = Time.unscaledTime;
            // The next auto switch falls at a random point between holdSeconds.x and .y; a draw of
            // 0.5 with the defaults gives 52.5 s.
            nextSwitch = Time.unscaledTime + Mathf.Lerp(holdSeconds.x, holdSeconds.y, (float)rng.NextDouble());
            // Tracking starts from the shot's own direction, so the first slerp toward her is
            // smooth.
            trackRot = Quaternion.LookRotation(to.lookAt - to.position);
        }

        void LateUpdate()
        {
            if (!cam) { cam = Camera.main; if (!cam) return; }
            if (GameInput.Pressed("camera.next")) Next(1);
            if (GameInput.Pressed("camera.auto")) SetAuto(!Auto);

            // fadeDir is +1 while fading to black, -1 while fading back, and 0 when idle. At full
            // black the direction flips first, then a pending cutaway wins over a pending cut.
            if (fadeDir != 0f)
            {
                fade = Mathf.MoveTowards(fade, fadeDir > 0 ? 1f : 0f, Time.unscaledDeltaTime / 0.35f);
                if (fadeDir > 0 && fade >= 1f)
                {
                    fadeDir = -1f;
                    if (pendingShot != null) { var ps = pendingShot; pendingShot = null; pendingCut = false; pendingTrack = false; ApplyCutaway(ps); }
                    else if (pendingCut)
                    {
                        pendingCut = false;
                        if (pendingTrack) { trackPos = pendingTrackPos; pendingTrack = false; }
                        Cut(pendingIndex, true);
                    }
                }
                else if (fadeDir < 0 && fade <= 0f) fadeDir = 0f;
            }

            // Only one branch runs per frame, in this priority: start screen, then active transit,
            // then a leftover cutaway, then the auto timer.
            bool start = StartScreen != null && StartScreen();
            // 开始动画：一镜到底，关空镜、切全景，开机前的场景不乱切
            if (start && (Current.id != "wide" || cutShot != null))
            {
                CancelTransit();
                Cut(shots.FindIndex(s => s.id == "wide"), true);
            }
            else if (transit)
            {
                // Transit end checks wait for any fade to finish, so a swap never starts halfway
                // through one.
                if (fadeDir == 0f) CheckTransitEnd();
            }
            else if (cutShot != null)
            {
                // A cutaway can still be on screen after CancelTransit clears transit, so it is
                // removed once no fade is running.
                if (fadeDir == 0f) EndCutaway();
            }
            else if (Auto && !start && Time.unscaledTime > nextSwitch && fadeDir == 0f) AutoPick();

            var sh = cutShot ?? Current;              // 空镜没有定机位
            float held = Time.unscaledTime - shotStart;
            var ch = Registry<ICharacter>.First;
            // 跟拍机位离她太近或太远（1.3~3.4 米以外）时换一个锚点
            if (sh.track && ch != null && ch.Head && fadeDir == 0f)
            {
                // An invalid anchor gives -1, which fails the range test and forces a new anchor.
                // A valid one is kept while she stays 1.3 to 3.4 m away.
                float d = trackPosValid ? Vector3.Distance(trackPos, ch.Head.position) : -1f;
                if (!trackPosValid || d < 1.3f || d > 3.4f)
                {
                    var np = TrackAnchor(ch.Head.position);
                    // An anchor that moves more than 1.6 m waits for black through the pending-cut
                    // path. A shorter move slides, using the last blendTime.
                    if (trackPosValid && Vector3.Distance(np, trackPos) > 1.6f)
                    {
                        // 锚点跳得远时滑过去很难看：淡黑一下直接搬过去
                        pendingTrackPos = np; pendingTrack = true; pendingCut = true; pendingIndex = Index; fadeDir = 1f;
                    }
                    else
                    {
                        fromPos = cam.transform.position; fromRot = cam.transform.rotation;
                        fromFov = CurrentDesignFov(); blend = 0f;
                        trackPos = np;
                    }
                    trackPosValid = true;
                }
            }
            var dir = (sh.lookAt - sh.position).normalized;
            // closeK scales push and sway for close shots by lens-to-target distance over 2.5,
            // clamped to 0.15..1. For cut_vase that distance is about 0.43 m, giving about 0.17.
            float closeK = sh.close ? Mathf.Clamp(Vector3.Distance(sh.position, sh.lookAt) / 2.5f, 0.15f, 1f) : 1f;
            // Push-in eases over the first 60 s on a shot, and the eye moves only half of pushK,
            // so the default 0.12 gives at most 0.06 m.
            float pushK = pushIn * closeK * Mathf.SmoothStep(0, 1, Mathf.Clamp01(held / 60f));
            float t = Time.unscaledTime;
            // Each axis is Perlin minus 0.5, doubled, so the offset stays within ±handheld*closeK.
            // Separate speeds and offsets keep the three axes from moving together.
            var shake = new Vector3(Mathf.PerlinNoise(t * 0.11f, 1.3f) - 0.5f,
                                    Mathf.PerlinNoise(t * 0.09f, 7.1f) - 0.5f,
                                    Mathf.PerlinNoise(t * 0.07f, 3.7f) - 0.5f) * 2f * handheld * closeK;

            // A track shot uses its measured anchor once valid and its authored position before
            // that.
            var basePos = sh.track && trackPosValid ? trackPos : sh.position;
            if (sh.track && ch != null && ch.Head) dir = (ch.Head.position - basePos).normalized;   // 跟拍朝着她推近
            var eye = basePos + dir * pushK * 0.5f + shake;
            Quaternion aim;
            if (sh.track && ch != null && ch.Head)
            {
                // Aims halfway between a point 1 m above her body and her head. The factor
                // 1-exp(-dt*1.6) makes the follow speed independent of frame rate.
                var want = Quaternion.LookRotation(Vector3.Lerp(ch.Body.position + Vector3.up * 1.0f, ch.Head.position, 0.5f) - eye);
                trackRot = Quaternion.Slerp(trackRot, want,
                    1f - Mathf.Exp(-Time.unscaledDeltaTime * 1.6f));
                aim = trackRot;
            }
            else aim = Quaternion.LookRotation(sh.lookAt - eye);
            // Rotational drift is in degrees, up to ±0.25 pitch and ±0.3 yaw, also scaled by
            // closeK.
            var slight = Quaternion.Euler(
                (Mathf.PerlinNoise(t * 0.13f, 4.4f) - 0.5f) * 0.5f * closeK,
                (Mathf.PerlinNoise(t * 0.10f, 9.2f) - 0.5f) * 0.6f * closeK, 0f);

            if (blend < 1f) blend = Mathf.MoveTowards(blend, 1f, Time.unscaledDeltaTime / blendTime);
            float k = Mathf.SmoothStep(0, 1, blend);
            // The lerp runs toward this frame's eye, so the blend follows a target that is still
            // moving.
            cam.transform.SetPositionAndRotation(Vector3.Lerp(fromPos, eye, k), Quaternion.Slerp(fromRot, aim * slight, k));
            // designFov is kept apart from cam.fieldOfView so FitFov is never applied on top of an
            // already fitted value.
            designFov = Mathf.Lerp(fromFov, sh.fov, k);
            cam.fieldOfView = FitFov(designFov, cam.aspect);
            Focus(sh, ch);
        }

        /// <summary>
        /// In landscape the camera FOV is the design FOV. In portrait the stored design value is
        /// used, unless it has not been set yet.
        /// </summary>
        float CurrentDesignFov() => cam.aspect >= 1f || designFov <= 0f ? cam.fieldOfView : designFov;

        /// <summary>机位的垂直视野是按横屏 16:9 取景的；转进纵向窗口就按水平视野定一把，其余不变。</summary>
        public static float FitFov(float designVerticalFov, float aspect)
        {
            // Example at 9:16 with design 50: horizontal is 2·atan(tan25°·16/9)·0.6 ≈ 0.83 rad,
            // and vertical becomes 2·atan(tan(0.415)/0.5625) ≈ 76°. The result is clamped between
            // the design value and 95, with aspect floored at 0.3.
            if (aspect >= 1f) return designVerticalFov;
            const float rad = Mathf.Deg2Rad, wide = 16f / 9f;
            float design = 2f * Mathf.Atan(Mathf.Tan(designVerticalFov * 0.5f * rad) * wide) * 0.6f;   // 画框略窄，房间不爆框
            return Mathf.Clamp(2f * Mathf.Atan(Mathf.Tan(design * 0.5f) / Mathf.Max(0.3f, aspect)) * Mathf.Rad2Deg,
                               designVerticalFov, 95f);
        }

        /// <summary>景深焦点：她在画面里就对在她头上；不在就对在机位拍的东西上。</summary>
        void Focus(Shot sh, ICharacter ch)
        {
            if (settings == null || settings.Dof == null)
            {
                return;
            }

            // The external-focus flag is set on every frame the volume exists, even when the DoF
            // toggle is off.
            settings.ExternalFocus = true;

            var dof = settings.Dof;
            if (!settings.dof)
            {
                dof.active = false;
                return;
            }

            float focusDist = Vector3.Distance(cam.transform.position, sh.lookAt);
            float ap = Mathf.Max(sh.aperture, 6f);
            if (sh.cutaway)
            {
                // 空镜用它自己的固定光圈。
                ap = sh.aperture;
            }
            else if (ch != null && ch.Head && ch.Head.gameObject.activeInHierarchy)
            {
                var vp = cam.WorldToViewportPoint(ch.Head.position);
                // Her head counts as in frame when it is at least 0.2 m ahead and inside a
                // slightly enlarged viewport, which allows up to 15% above the top. Her depth then
                // becomes the focus distance.
                if (vp.z > 0.2f && vp.x > -0.05f && vp.x < 1.05f && vp.y > -0.05f && vp.y < 1.15f)
                {
                    focusDist = vp.z;
                    ap = sh.aperture;
                }
            }

            dof.active = true;
            // Focus and aperture ease toward their targets at exponential rates of 3 and 2 per
            // second, with focus kept at 0.3 m or more. Focal length maps FOV 60 to 30 mm and FOV
            // 34 to 50 mm, clamped at both ends, so FOV 47 gives 40 mm.
            dof.focusDistance.Override(Mathf.Lerp(dof.focusDistance.value, Mathf.Max(0.3f, focusDist), 1f - Mathf.Exp(-Time.unscaledDeltaTime * 3f)));
            dof.aperture.Override(Mathf.Lerp(dof.aperture.value, ap, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 2f)));
            dof.focalLength.Override(Mathf.Lerp(30f, 50f, Mathf.InverseLerp(60f, 34f, cam.fieldOfView)));
        }

        /// <summary>跟拍锚点：在非近景机位里挑离她最接近 2.2 米的一个（1.4~3.4 米以外的基本不选）。</summary>
        Vector3 TrackAnchor(Vector3 target)
        {
            // Falls back to the first shot's position if every shot is close. The score is |d-2.2|
            // plus 10 outside 1.4..3.4 m, so d=3.0 scores 0.8 while d=1.2 scores 11.
            var best = shots[0].position;
            float bestScore = float.MaxValue;
            foreach (var s in shots)
            {
                if (s.close) continue;
                float d = Vector3.Distance(s.position, target);
                float score = Mathf.Abs(d - 2.2f) + (d < 1.4f || d > 3.4f ? 10f : 0f);
                if (score < bestScore) { bestScore = score; best = s.position; }
            }
            return best;
        }

        Camera cam;
        GameSettings settings;
        float shotStart;
        float nextSwitch;
        float fade, fadeDir, blend = 1f, blendTime = 2.2f, fromFov, designFov;
        Vector3 fromPos;
        Quaternion fromRot;
        bool pendingCut;
        int pendingIndex;
        /// <summary>
        /// Holds the id of the last cutaway shown, which PickCutaway avoids when it has another
        /// choice.
        /// </summary>
        string lastCut = "";
        float settleAt = -1f;      // 她到了这一刻起再停几秒
        [Tooltip("她走得久（端着东西慢慢走、绕路）时，一个空镜最多停几秒就换下一个")]
        public float maxCutawaySeconds = 7f;

        Quaternion trackRot;
        Vector3 trackPos;               // 跟拍定住的机位；不每帧跟着走
        Vector3 pendingTrackPos;        // 淡黑那一刻再搬过去的锚点
        bool pendingTrack;
        bool trackPosValid;
        Shot cutShot;                   // 正在放的转场空镜（null = 放机位）
        Shot pendingShot;               // 淡黑那一刻先换上它
        bool transit;                   // 她正走在中间
        /// <summary>
        /// Set 30 s ahead when a transit starts and moved to 10 s ahead on each "more" event.
        /// </summary>
        float transitTimeout;           // 兜底：转场再长也不会卡死在空镜上
        /// <summary>
        /// The earliest time a transit may end, which includes one 0.35 s fade.
        /// </summary>
        float minUntil;
        Vector3 transitTo;              // 她要去的地方
        readonly System.Random rng = new System.Random();

        void OnTransit(CharacterTransit e)
        {
            if (!cam || (StartScreen != null && StartScreen())) return;
            if (e.start)
            {
                var co = PickCutaway(e.from, e.to);
                // When no cutaway can avoid her path, transit is never entered and the current
                // shot stays.
                if (co == null) return;
                transit = true;
                settleAt = -1f;
                transitTo = e.to;
                transitTimeout = Time.unscaledTime + 30f;
                minUntil = Time.unscaledTime + minCutawaySeconds + 0.35f;
                CameraView.Hiding = true;
                // The same cutaway already showing with nothing pending is kept without another
                // fade.
                if (cutShot == co && pendingShot == null) return;
                pendingShot = co; pendingCut = false;
                // A fade already going to black just picks up the new target; an idle or outgoing
                // fade restarts toward black.
                if (fadeDir <= 0f) fadeDir = 1f;           // 黑底里换下一张：镜头不在动
            }
            else if (transit)
            {
                // With more legs still to walk, settling is cancelled and the timeout moves 10 s
                // ahead.
                if (e.more) { settleAt = -1f; transitTimeout = Time.unscaledTime + 10f; }
                else settleAt = Time.unscaledTime + settleSeconds;   // 她到位了：在空镜上再停一会儿
            }
        }

        /// <summary>
        /// Runs only at full black, so setting the from-pose to the target with blend 1 removes any
        /// slide.
        /// </summary>
        void ApplyCutaway(Shot s)
        {
            cutShot = s; lastCut = s.id;
            CameraView.Hiding = CameraView.Hidden = true;
            CameraView.ShotId = s.id;
            fromPos = s.position; fromRot = Quaternion.LookRotation(s.lookAt - s.position);
            fromFov = s.fov; designFov = s.fov; blend = 1f;
            shotStart = Time.unscaledTime;
        }

        void CheckTransitEnd()
        {
            float now = Time.unscaledTime;
            // Ends the transit when she has settled and the minimum hold has passed, or when the
            // timeout has passed.
            if ((settleAt > 0f && now >= settleAt && now >= minUntil) || now > transitTimeout)
            { transit = false; settleAt = -1f; EndCutaway(); return; }
            if (cutShot != null && settleAt < 0f && now - shotStart > maxCutawaySeconds)
            {
                var ch = Registry<ICharacter>.First;
                if (ch == null || !ch.Body) return;
                var p = ch.Body.position;
                if (Vector2.Distance(new Vector2(p.x, p.z),
                        new Vector2(transitTo.x, transitTo.z)) < 1.2f)   // 快到了：别切，过一会儿再看
                { shotStart = now - maxCutawaySeconds + 2f; return; }
                // Clearing cutShot skips the keep-current shortcut in PickCutaway, and lastCut
                // excludes the current cutaway when others qualify.
                var save = cutShot;                                   // PickCutaway 按"正在放的"避重复
                lastCut = cutShot.id; cutShot = null;
                var co2 = PickCutaway(p, transitTo);
                cutShot = save;
                // With no different cutaway available, the check is retried 3 s later.
                if (co2 == null || co2 == save) { shotStart = now - maxCutawaySeconds + 3f; return; }
                pendingShot = co2; fadeDir = 1f;
            }
        }

        void EndCutaway()
        {
            if (cutShot == null && pendingShot == null) return;
            pendingShot = null;
            // After a transit, AutoPick gives no penalty to the current Index. In manual mode a
            // far Cut may queue a fade, and cutShot then stays until that fade's instant cut
            // clears it.
            if (Auto) AutoPick(true);
            else Cut(Index, false);
            if (cutShot != null && fadeDir == 0f) Cut(Index, true);   // AutoPick 没切成也得摘掉空镜
        }

        /// <summary>开始动画 / 手动按键：取消正在进行的转场空镜。</summary>
        void CancelTransit()
        {
            transit = false; settleAt = -1f; pendingShot = null;
            // cutShot is left alone here, so hiding stays on while a cutaway is still on screen.
            if (cutShot == null) CameraView.Hiding = false;
        }

        /// <summary>挑一个空镜：她走的这条路不能出现在画面里。</summary>
        Shot PickCutaway(Vector3 from, Vector3 to)
        {
            if (cutaways == null || cutaways.Count == 0) return null;
            // A cutaway other than the window is kept while it still cannot see the new path.
            if (cutShot != null && cutShot.id != "cut_window" && !Sees(cutShot, from, to)) return cutShot;
            var ok = new List<Shot>();
            var clock = Services.Get<IDayClock>();
            // Between hour 18.5 and 6.5 the window cutaway is excluded.
            bool dark = clock != null && (clock.Hour < 6.5f || clock.Hour > 18.5f);
            foreach (var s in cutaways)
            {
                if (dark && s.id == "cut_window") continue;   // 窗外是黑的（NO 切到黑色）
                if (!Sees(s, from, to)) ok.Add(s);
            }
            if (ok.Count == 0) return null;                               // 没有一个空镜避得开她：不切
            if (ok.Count > 1) ok.RemoveAll(s => s.id == lastCut);         // 别接连两次拍同一处
            return ok[rng.Next(ok.Count)];
        }

        /// <summary>她走的这条线会不会被机位拍到：离镜头太近，或者在镜头前面、落在画框里。</summary>
        bool Sees(Shot s, Vector3 from, Vector3 to)
        {
            // Checks 11 points along the path at three heights in camera space. It returns true
            // for any point within 0.75 m of the lens, or inside a frame widened by 20% plus a 0.3
            // m margin.
            var inv = Quaternion.Inverse(Quaternion.LookRotation(s.lookAt - s.position));
            float aspect = cam ? cam.aspect : 16f / 9f;
            float th = Mathf.Tan(FitFov(s.fov, aspect) * 0.5f * Mathf.Deg2Rad) * 1.2f;   // 画框略放宽
            float tw = th * aspect;
            const int steps = 10;
            for (int i = 0; i <= steps; i++)
            {
                var p = Vector3.Lerp(from, to, i / (float)steps);
                for (int h = 0; h < 3; h++)   // 三块高度：脚 / 腰 / 头
                {
                    var pt = new Vector3(p.x, h == 0 ? 0.15f : h == 1 ? 0.9f : 1.6f, p.z);
                    var rel = inv * (pt - s.position);
                    if (rel.magnitude < 0.75f) return true;   // 紧贴镜头
                    if (rel.z <= 0.05f) continue;             // 在镜头后头
                    // At FOV 40 and 16:9, th is about 0.44 and tw about 0.78. A point 2 m ahead
                    // and 1.5 m to the side passes, because 1.2 is less than 1.55.
                    if (Mathf.Abs(rel.x) - 0.30f < rel.z * tw && Mathf.Abs(rel.y) - 0.30f < rel.z * th) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each shot's score is weight times a random 0.4..1.4, plus its adjustments. Because best
        /// starts at -1 with besti at Index, a recut of Index happens when no shot scores above -1.
        /// </summary>
        void AutoPick(bool afterTransit = false)
        {
            var ch = Registry<ICharacter>.First;
            var pom = Services.Get<IPomodoro>();
            bool focus = pom != null && pom.Phase == PomodoroPhase.Focus;
            // With no character, the origin is used as her position.
            var charPos = ch != null && ch.Body ? ch.Body.position : Vector3.zero;
            float best = -1f; int besti = Index;
            for (int i = 0; i < shots.Count; i++)
            {
                var s = shots[i];
                if (s.weight <= 0f) continue;
                float v = s.weight * (0.4f + (float)rng.NextDouble());
                if (s.zoneRadius > 0f && s.zoneRadius < 5f)
                {
                    float d = Vector2.Distance(new Vector2(charPos.x, charPos.z), new Vector2(s.zoneCenter.x, s.zoneCenter.z));
                    if (s.onlyInZone && d >= s.zoneRadius) continue;
                    // Example: window with weight 1 and a draw of 0.5 scores 0.9, and being in its
                    // zone adds 1.6 for 2.5.
                    v += d < s.zoneRadius ? 1.6f : -0.6f;
                }
                if (focus && s.focusShot) v += 1.5f;
                // Non-track, non-close shots whose lens is within 0.9 m of her head lose 3.
                if (ch != null && ch.Head && !s.track && !s.close && Vector3.Distance(s.position, ch.Head.position) < 0.9f) v -= 3.0f;
                // 当前机位扣分，免得连着挑到同一个
                if (i == Index && !afterTransit) v -= 2.0f;
                // 她不在机位朝向附近时扣分
                if (ch != null && ch.Head && !s.track)
                {
                    var fwd = (s.lookAt - s.position).normalized;
                    var toHead = s.position - ch.Head.position;
                    // She counts as off-axis when the angle to her head exceeds 0.75 of the shot's
                    // FOV, which is 33 degrees for "window".
                    if (Vector3.Angle(fwd, -toHead) > s.fov * 0.75f) v -= 1.2f;
                }
                if (v > best) { best = v; besti = i; }
            }
            Cut(besti, false);
        }
    }
}
