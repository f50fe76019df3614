/*
 * Keeps a route of scenery stops, saves which stop is current and which have been visited, and
 * runs the warp between stops. Awake loads the saved state and Start shows the current stop. Each
 * Update then eases the room light, advances any running warp, checks whether a booked departure
 * is due, and announces the new view once the character is awake. A warp is timed by warpT in two
 * phases: the scene recedes while the warp renderer fades in, then Apply swaps stops under the HUD
 * flash and the new scenery settles. Camera shake is added before rendering and removed after it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Game.Contracts;
using Game.Core;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;

namespace Game.World
{
    /// <summary>
    /// 航线：地球、月球、火星……每站一套自成一体的外景（所有物体都是这一站自己的根节点
    /// 下的子节点），也各有自己的太阳方向和曝光。同一时刻只激活当前这一站，其余都关掉。
    /// <para/>
    /// 跃迁：出发几秒 → 切换到新站（闪光盖住切换）→ 新景色从远处靠近、平息。
    /// 着色器参数 <c>_EpsilonRecede</c> 控制景色的远近。
    /// <see cref="warp"/> 是跃迁时窗外的光线，只在跃迁期间显示，两枚参数：<c>_Warp</c>
    /// （淡入淡出）和 <c>_WarpPhase</c>（卷绕相位，按速度对时间积分，半路换速度也不跳）。
    /// 跃迁时相机会抖：<c>Application.onBeforeRender</c> 里平移/旋转相机，
    /// <c>RenderPipelineManager.endContextRendering</c> 里还原，<c>OnDisable</c> 时也还原。
    /// 噪声是 <c>PerlinNoise</c> 取样映到 [−1,1]，一层高频的抖加一层低频的漂。
    /// </summary>
    [DefaultExecutionOrder(120)]   // 在 Awake 里读 SaveGame，须排在它之后
    public sealed class Destinations : MonoBehaviour, IDestinations
    {
        /// <summary>
        /// These ids are looked up once. The Epsilon ids are set as shader globals, while _Warp and
        /// _WarpPhase go only into the warp renderer's property block.
        /// </summary>
        static readonly int SunDirId = Shader.PropertyToID("_EpsilonSunDir");
        static readonly int ExposureId = Shader.PropertyToID("_EpsilonExposure");
        static readonly int ClockId = Shader.PropertyToID("_EpsilonClock");
        static readonly int RecedeId = Shader.PropertyToID("_EpsilonRecede");
        static readonly int WarpId = Shader.PropertyToID("_Warp");
        static readonly int PhaseId = Shader.PropertyToID("_WarpPhase");
        /// <summary>
        /// State is stored in SaveGame under this key; Store writes it and flushes after every
        /// change.
        /// </summary>
        const string Key = "dest";

        [Serializable] public class Dest
        {
            public GameObject root;                      // 这一站的外景根节点
            public string id = "";
            public string label = "";
            public string blurb = "";
            public Vector3 sunDir = Vector3.up;          // 各站的太阳都可以不一样
            public float exposure = 7e-5f;               // 这一站的曝光
            /// <summary>
            /// Cost reports this only while the stop is unvisited, so a stop already visited reads
            /// as free.
            /// </summary>
            public int cost = 300;
        }

        [Serializable] class State
        {
            /// <summary>
            /// visited and current hold ids, not indexes, so reordering list keeps saves valid;
            /// IndexOf maps an unknown id to -1.
            /// </summary>
            public string current; public List<string> visited;
            public string planned; public string plannedOn;   // "YYYYMMDD"
            public bool lookPending;                          // 醒来发现身处新地方 → 说一声
            /// <summary>
            /// A fresh state starts at "earth", with only earth visited and nothing planned.
            /// </summary>
            public State() { current = "earth"; visited = new List<string> { "earth" }; planned = ""; plannedOn = ""; }
        }

        // 航线上的几站；场景里加上这个组件时就是这几站（外景根节点另外拖进来）
        public Dest[] list =
        {
            new Dest { id = "earth", label = "地球" }, new Dest { id = "moon", label = "月球" },
            new Dest { id = "redplanet", label = "火星" }, new Dest { id = "gasgiant", label = "气态巨行星" },
            new Dest { id = "nebula", label = "星云" }, new Dest { id = "blackhole", label = "黑洞" },
        };
        [Tooltip("跃迁：出发几秒、到达后几秒平息、新景色从多远靠过来")]
        public float departSeconds = 2.6f, settleSeconds = 4f, settleOffset = 0.12f;
        public Color RoomLight { get; private set; } = Color.white;
        Color roomLightTarget = Color.white;
        [Tooltip("地球轨道的外景（OrbitView 那一组）")] public GameObject earth;
        [Tooltip("跃迁时窗外的光线（SpaceSky 模式 3）")] public Renderer warp;
        [Header("跃迁时镜头抖动（只动相机）")]
        public float shakeMetres = 0.03f;
        public float shakeDegrees = 0.8f;

        int current;
        State s;
        float warpT = -1f;     // <0 没在跃迁
        float warpPhase;       // 卷绕相位；按速度积分（见 TickWarp）——只增不跳
        float shake;           // 镜头抖动（0..1）
        Camera shakeCam;
        Vector3 shakePos;
        Quaternion shakeRot;
        bool shaken;
        void Awake()
        {
            // s must be loaded here before anything reads it, which is why this component runs
            // after SaveGame.
            s = SaveGame.Get<State>(Key);
            // An empty or missing visited list is rebuilt so that earth counts as visited again.
            if (s.visited == null || s.visited.Count == 0) s.visited = new List<string> { "earth" };
            // A saved id that no longer appears in list gives -1, and that falls back to index 0.
            current = Mathf.Max(0, IndexOf(s.current));
            mpb = new MaterialPropertyBlock();
        }
        public int Count => list.Length;
        public int Current => current;
        public string Id(int i) => Ok(i) ? list[i].id : "";
        public string Label(int i) => Ok(i) ? list[i].label : "";
        public string Blurb(int i) => Ok(i) ? list[i].blurb : "";
        public bool Visited(int i) => Ok(i) && s.visited.Contains(list[i].id);
        /// <summary>
        /// For example, an unvisited stop priced 300 returns 300, the same stop once visited
        /// returns 0, and a bad index returns 0.
        /// </summary>
        public int Cost(int i) => (Ok(i) && !Visited(i)) ? list[i].cost : 0;
        /// <summary>
        /// This is -1 when nothing is planned (an empty string) or the id is unknown. CancelPlan,
        /// CheckDeparture and the HUD line all read -1 as "no plan".
        /// </summary>
        public int Planned => IndexOf(s.planned);          // 是哪一站
        public bool Warping => warpT >= 0f;

        /// <summary>每一站窗外环境光的目标色。</summary>
        public static Color RoomLightFor(string id) => id switch
        {
            "moon" => new Color(1.00f, 0.99f, 0.97f, 1.15f),
            "redplanet" => new Color(1.00f, 0.82f, 0.68f, 0.85f),
            "gasgiant" => new Color(1.00f, 0.92f, 0.80f, 0.60f),
            "nebula" => new Color(0.92f, 0.78f, 1.00f, 0.70f),
            "blackhole" => new Color(1.00f, 0.66f, 0.42f, 0.50f),
            _ => Color.white,
        };

        bool Ok(int i) => i >= 0 && i < list.Length;
        int IndexOf(string id)
        {
            if (string.IsNullOrEmpty(id)) return -1;
            for (int a = 0; a < list.Length; a++) if (list[a].id == id) return a;
            return -1;
        }

        /// <summary>立刻跃迁到目的地（去过的才行）。</summary>
        public bool Go(int i)
        {
            // Only a visited stop other than the current one can be chosen, and only while no warp
            // runs; otherwise the call returns false and changes nothing.
            if (!Ok(i) || !Visited(i) || Warping || i == current) return false;
            // current still points at the old stop; TickWarp applies warpTo only after
            // departSeconds have passed.
            warpTo = i;
            warpT = 0f;
            swapped = false;
            warpPhase = 0f;          // 卷绕相位从头起转
            if (warp) warp.gameObject.SetActive(true);   // 跃迁时才把窗外的光线打亮
            return true;
        }

        /// <summary>买下一站：花积分，记为去过，立刻出发。</summary>
        public bool Plan(int i)
        {
            if (!Ok(i) || Visited(i) || Warping) return false;
            ISupplyCredits c = Services.Get<ISupplyCredits>();
            // The purchase is refused if there is no credits service or the spend fails, and in
            // that case nothing is recorded.
            if (c == null || !c.TrySpend(list[i].cost, "航线：" + list[i].label)) return false;

            // The stop has to be marked visited before Go, because Go refuses stops that have not
            // been visited.
            s.visited.Add(list[i].id);       // 票买到手
            s.lookPending = true;            // 到站后醒着时说一声
            Store();
            Go(i);
            // This is published at departure, but the scene swaps only after departSeconds. A
            // second event with arrived true follows when the warp settles.
            Events.Publish(new DestinationChanged { id = list[i].id, arrived = false });
            return true;
        }

        /// <summary>取消预约：退回积分，清掉约定。</summary>
        public void CancelPlan()
        {
            int p = Planned;
            // With no plan there is nothing to refund.
            if (p < 0) return;
            // If there is no credits service, no refund is made, but the plan is still cleared
            // below.
            Services.Get<ISupplyCredits>()?.Earn(list[p].cost, "取消航线：" + list[p].label);
            s.planned = ""; s.plannedOn = "";
            Store();
        }

        void Start()
        {
            // The warp renderer stays hidden until Go turns it on.
            if (warp) warp.gameObject.SetActive(false);
            // Apply runs while Time.frameCount is still small, so the room light snaps straight to
            // its target instead of fading.
            Apply(current);
        }
        void OnEnable()
        {
            Services.Register<IDestinations>(this);
            // 相机抖：渲染前挂上，渲染完还原
            Application.onBeforeRender += ApplyShake;
            // ApplyShake saves and offsets the main camera before rendering; UndoShake puts it
            // back once the render context ends.
            RenderPipelineManager.endContextRendering += UndoShake;
        }
        void OnDisable()
        {
            Services.Unregister<IDestinations>(this);
            Hud.SetLine("12 窗外", null);
            Application.onBeforeRender -= ApplyShake;
            RenderPipelineManager.endContextRendering -= UndoShake;
            // This puts the camera back if the component is disabled between a shake and its undo.
            // UndoShake does not use its arguments.
            UndoShake(default, null);      // 摘掉时把相机还原
        }
        /// <summary>
        /// Without a calendar service, this falls back to the system's local date.
        /// </summary>
        DateTime Today => Services.Get<ICalendar>()?.Today ?? DateTime.Now.Date;
        MaterialPropertyBlock mpb;

        void Update()
        {
            Shader.SetGlobalFloat(ClockId, Time.time);
            // 环境光向这一站的目标色平滑过渡
            RoomLight = Color.Lerp(RoomLight, roomLightTarget, 1f - Mathf.Exp(-Time.deltaTime / 1.2f));
            // 闪光逐帧衰减；用 unscaledDeltaTime，暂停时也会回零
            if (Hud.Flash > 0f) Hud.Flash = Mathf.Max(0f, Hud.Flash - Time.unscaledDeltaTime * 1.2f);
            // TickWarp may run Apply during this frame, so the HUD line below already shows the
            // new stop.
            if (Warping) TickWarp();
            CheckDeparture();
            // The announcement waits until the warp is over, and LookOut also waits until the
            // character is awake.
            if (s.lookPending && !Warping) LookOut();
            Hud.SetLine("12 窗外", "窗外：" + Label(current) + (Planned >= 0 ? "（航线：" + Label(Planned) + "，今晚出发）" : ""));
        }

        /// <summary>
        /// warpTo is the target stop. swapped makes sure Apply(warpTo) runs only once per warp.
        /// </summary>
        int warpTo;
        bool swapped;
        void TickWarp()
        {
            float dt = Time.deltaTime;
            warpT += dt;
            float alpha, speed, recede;
            if (warpT < departSeconds)
            {
                // 出发阶段：淡入，卷绕越来越快，景色往远处退
                float x = warpT / departSeconds;
                // This is smoothstep multiplied by a ramp from 0.35 to 1. At x = 0.5 it gives 0.5
                // × 0.675 ≈ 0.34, and at x = 1 it gives 1.
                recede = x * x * (3f - 2f * x) * (0.35f + 0.65f * x);
                // The fade-in finishes at x = 0.75; after that alpha stays at 1 until departure
                // ends.
                alpha = Ease(x / 0.75f);                       // 75% 时淡入完毕
                // For example, at x = 0.5 the speed is 0.3 + 3.3 × 0.25 ≈ 1.13.
                speed = Mathf.Lerp(0.3f, 3.6f, x * x);         // 到出发终点上到 3.6
                // The shake starts at 0.15 and grows to 0.9 by the end of departure.
                shake = Mathf.Clamp01(0.15f + 0.75f * x * x);  // 出发段一进场就摇
            }
            else
            {
                if (!swapped) { swapped = true; Apply(warpTo); }   // 新地方在闪光的遮罩下就位
                float u = warpT - departSeconds;
                // The warp light fades out and slows down over 0.3 s after the swap. At u = 0.15,
                // alpha is 0.5 and speed is 1.9.
                alpha = Mathf.Clamp01(1f - u / 0.3f);          // 整体出场 0.3 秒
                speed = Mathf.Lerp(3.6f, 0.2f, Mathf.Clamp01(u / 0.3f));
                // 接触那一瞬就摇，之后按 A·e^(−t/τ)（+ 一点更久的尾）衰减
                float pulse = Mathf.Exp(-u / 0.22f), slow = 0.25f * Mathf.Exp(-u / 1.2f);
                // At u = 0 the pulse is 1 plus a tail of 0.25, clamped to 1. At u = 0.5 it is
                // about 0.10 + 0.17 ≈ 0.27.
                shake = Mathf.Clamp01(pulse + slow);
                // 新站从远处靠近：recede 从 settleOffset 平滑归零
                float s2 = Mathf.Clamp01(u / settleSeconds);
                // This is a cubic ease-out. With settleOffset 0.12, halfway through settling the
                // recede value is 0.12 / 8 = 0.015. The jump from 1 at the end of departure down
                // to settleOffset happens under the flash.
                recede = settleOffset * (1f - s2) * (1f - s2) * (1f - s2);   // 先快后慢
                // 接通那一下的闪光，~50ms 衰减
                Hud.Flash = Mathf.Max(Hud.Flash, 0.35f * Mathf.Exp(-u / 0.05f));
                // By now Apply has run at the swap, so current is the new stop and this arrival
                // event carries its id.
                if (u >= settleSeconds) { warpT = -1f; shake = 0f; recede = 0f; Events.Publish(new DestinationChanged { id = list[current].id, arrived = true }); }
            }
            // Because the phase is the integral of speed, changing the speed changes only how fast
            // it advances and never makes it jump. Go resets it to 0.
            warpPhase += speed * dt;
            // Recede is a global value, so every shader that reads _EpsilonRecede moves together.
            Shader.SetGlobalFloat(RecedeId, recede);
            // 两个参数走属性块
            if (warp)
            { warp.GetPropertyBlock(mpb);
                // GetPropertyBlock reloads the block first, so other values already on the
                // renderer are kept.
                mpb.SetFloat(WarpId, alpha); mpb.SetFloat(PhaseId, warpPhase);
                warp.SetPropertyBlock(mpb);
                // After the swap, once alpha reaches 0 at u ≥ 0.3, the warp light is hidden for
                // the rest of the settle.
                if (!Warping || (swapped && alpha <= 0f)) warp.gameObject.SetActive(false); }   // 跃迁结束或淡出后关掉
        }
        /// <summary>
        /// This is smoothstep with its input clamped to 0..1.
        /// </summary>
        static float Ease(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }

        // 相机抖：渲染前平移/旋转相机，渲染完立即还原。
        void ApplyShake()
        {
            // Nothing happens in edit mode or when the shake is negligible. shaken then stays
            // false, so UndoShake does nothing.
            if (!Application.isPlaying || shake <= 0.001f) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            // Unscaled time keeps the noise moving even when timeScale is 0.
            float t = Time.unscaledTime;
            // PerlinNoise 取样映到 [−1,1]：一层高频的抖加一层低频的漂
            float Hi(float o)  => (Mathf.PerlinNoise(t * 22f, o) - 0.5f) * 2f;   // "抖"
            float Lo(float o) => (Mathf.PerlinNoise(t * 3.5f, o + 50f) - 0.5f) * 2f;  // "漂"
            // Squaring the shake weakens small values: a shake of 0.5 gives 0.25 of the full
            // amplitude.
            float env = shake * shake;           // 平方包络（非线性）
            // The z axis gets only the fast jitter, at a lower weight. The offset is scaled by
            // shakeMetres and is applied in the camera's own frame below.
            Vector3 dp = new Vector3(Hi(1) * 0.6f + Lo(2), Hi(3) * 0.6f + Lo(4), Hi(5) * 0.3f) * shakeMetres * env;
            // Roll gets an extra factor of 1.5. All angles are scaled by shakeDegrees.
            Quaternion dr = Quaternion.Euler(new Vector3(Hi(7) * 0.5f + Lo(8), Hi(9) * 0.5f + Lo(10), (Hi(11) * 0.4f + Lo(12)) * 1.5f) * shakeDegrees * env);
            // The pose before the shake is saved so UndoShake can put it back exactly.
            shakeCam = cam; shakePos = cam.transform.position; shakeRot = cam.transform.rotation; shaken = true;
            cam.transform.SetPositionAndRotation(shakePos + shakeRot * dp, shakeRot * dr);
        }
        void UndoShake(ScriptableRenderContext c, System.Collections.Generic.List<Camera> cs)
        {
            // If the camera was destroyed, the flag is simply cleared.
            if (!shaken || shakeCam == null) { shaken = false; return; }
            shakeCam.transform.SetPositionAndRotation(shakePos, shakeRot);
            shaken = false;
        }

        void CheckDeparture()
        {
            // 预约的航线：睡着且不到 6 点，或预约日之后醒着时，直接换到新地方
            int p = Planned;
            // A booked departure is never handled while a warp is running.
            if (p < 0 || Warping) return;
            ILifeStatus life = Services.Get<ILifeStatus>();
            IDayClock dc = Services.Get<IDayClock>();
            float hour;
            // Without a day clock, the hour comes from the system's local time.
            if (dc != null) hour = dc.Hour; else hour = (float)System.DateTime.Now.TimeOfDay.TotalHours;
            // Case one: asleep before 06:00.
            bool sleptInto = life != null && life.Asleep && hour < 6f;
            // Case two: a later day than plannedOn, and either 06:00 or later or not asleep.
            // Strings in yyyyMMdd form sort the same way as the dates they hold.
            bool later = string.CompareOrdinal(Today.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture), s.plannedOn) > 0
                         && (hour >= 6f || life == null || !life.Asleep);
            if (!sleptInto && !later) return;

            // There is no warp animation here: Apply switches the scenery at once, and the arrival
            // event goes out straight away with arrived set to true.
            s.visited.Add(list[p].id);
            s.planned = ""; s.plannedOn = "";
            Apply(p);                 // 新地方的外景直接在那里等你
            s.lookPending = true;
            Store();
            Events.Publish(new DestinationChanged { id = list[p].id, arrived = true });
        }
        void LookOut()
        {
            ILifeStatus life = Services.Get<ILifeStatus>();
            // If the character is asleep, lookPending stays set and the check runs again on a
            // later frame.
            if (life == null || life.Asleep) return;     // 睡着了 → 等醒来再说
            s.lookPending = false;
            Store();
            // The character is asked to go to the window, and the exclamation is published as a
            // line of speech.
            life.Request("Window", "窗外到了新地方：" + list[current].label);
            Say("窗外……是" + list[current].label + "！", 5f);
        }

        /// <summary>
        /// This is the one place that changes current. It saves the change, shows only this stop's
        /// scenery and sets the stop's sun, exposure and target room light.
        /// </summary>
        void Apply(int i)
        {
            if (!Ok(i)) return;
            current = i;
            s.current = list[i].id; Store();
            Dest d = list[i];
            // 地球外景只有没有自己外景的那一站看得见
            if (earth) earth.SetActive(d.root == null);
            // Every root is turned on or off, so at most one stop's scenery stays active.
            foreach (Dest other in list) if (other.root) other.root.SetActive(other == d);   // 只留一套
            Vector3 sun = d.sunDir.normalized;
            // The w component is always 1, and only the normalized direction is sent.
            Shader.SetGlobalVector(SunDirId, new Vector4(sun.x, sun.y, sun.z, 1f));
            Shader.SetGlobalFloat(ExposureId, d.exposure);
            roomLightTarget = RoomLightFor(d.id);          // 窗外的环境光
            // In edit mode and for the first few frames the light snaps to the target; later,
            // Update fades toward it.
            if (!Application.isPlaying || Time.frameCount < 5) RoomLight = roomLightTarget;   // 编辑模式/冷启动：硬切
        }
        void Store() { SaveGame.Set(Key, s); SaveGame.Flush(); }
        static void Say(string text, float seconds) =>
            Events.Publish(new CharacterSaid { text = text, seconds = seconds });

        // 运行时自检：立刻兑现预约的航线
        public void DebugDepartNow() { int p = Planned; if (p < 0) return; s.visited.Add(list[p].id); s.planned = ""; s.plannedOn = ""; Go(p); s.lookPending = true; Store(); Events.Publish(new DestinationChanged { id = list[p].id, arrived = true }); }

        /// <summary>
        /// Only ids not already present are added, so no duplicates appear.
        /// </summary>
        internal void DevVisitAll()
        {
            foreach (Dest d in list) if (!s.visited.Contains(d.id)) s.visited.Add(d.id);
            Store();
        }

        internal void DevReset()
        {
            // Starts again from a fresh state. Apply(0) then shows the first entry in list, which
            // is earth in the default list.
            s = new State();
            Store();
            Apply(0);
        }
    }
}
