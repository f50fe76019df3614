/*
 * Drives a face mesh's blend shapes every frame from a chosen expression, with separate blink,
 * talking-mouth and gaze layers laid on top. Awake finds the mesh, caches shape indices, adds any
 * missing default expressions and records which shapes cover the eyes. Each LateUpdate, Choose
 * picks an expression id from a timed override, then the playing motion clip's name, then the
 * current life activity and energy. The expression's shapes are eased toward their weights,
 * eye-covering shapes are scaled so they and the blink never close the eye past 1, and mouth and
 * gaze weights are written last. Show, Blink, HoldOpen and CharacterSaid events only set timers
 * that the next LateUpdate reads.
 */
using System;
using System.Collections.Generic;
using Game.Contracts;
using Game.Core;
using Game.Characters.Life;
using Game.Characters.Motion;
using UnityEngine;

namespace Game.Characters.Body
{
    /// <summary>
    /// 表情脑 —— 平时在想自己的表情
    ///
    ///   · 一份表情 = 一组混合形变（比如「困 = 眼皮 0.35 + 眉头往下」、「专注 = 目光往下」）
    ///   · 表情自己有持续时间、自己消退，不用等下一次被触发
    ///   · 眨眼 / 口型 / 视线是独立的层（不会每次换表情都把眨眼打断）
    ///
    /// 平时选哪个表情：
    ///   1) 正在播的动作：「睡觉」那段 → 睡着（刚躺下 / 快起来时 → 困）；「打哈欠」→ 打哈欠
    ///   2) 这一刻在做的事 → 「做事的表情」表（读书的样子、说话的样子…）
    ///   3) 其它时候看精力：剩得少 → 困
    ///
    /// 说话：CharacterSaid 到了、或者正在出声时就张嘴。
    /// </summary>
    [DefaultExecutionOrder(950)]
    public sealed class CharacterFace : MonoBehaviour
    {
        /// <summary>
        /// Weight is read as 0..1; LateUpdate clamps it and writes it to the mesh times 100.
        /// </summary>
        [Serializable]
        public struct Shape
        {
            public string name;
            public float  weight;

            public Shape(string n, float w)
            {
                name   = n;
                weight = w;
            }
        }

        [Serializable]
        public sealed class Expression
        {
            public string id;
            public string label;

            [Tooltip("闭眼程度 0..1（叠在眨眼下面的底）")]
            public float lid;
            [Tooltip("眼神往下看（读写时）")]
            public float lookDown;
            /// <summary>
            /// Floored at 0.1 in LateUpdate and divides the random 2–6 s gap between blinks, so 0.5
            /// gives 4–12 s.
            /// </summary>
            [Tooltip("眨眼频率倍数（困 < 1、专注 < 1）")]
            public float blinkRate = 1f;
            /// <summary>
            /// Floored at 0.2; the closed hold is 0.03 s times this, and values above 1 also
            /// stretch the reopening, up to 1.6x at 2.
            /// </summary>
            [Tooltip("眨眼时闭住的时间倍数")]
            public float blinkHold = 1f;

            /// <summary>
            /// A name the mesh lacks resolves to index -1 and is skipped, with one warning per
            /// name.
            /// </summary>
            public Shape[] shapes = new Shape[0];
        }

        /// <summary>
        /// Maps a life activity id to an expression id; Choose uses the first row whose activity
        /// matches exactly.
        /// </summary>
        [Serializable]
        public struct ActivityFace
        {
            public string activity;
            public string expression;
        }

        [Tooltip("脸部网格（空 = 自动找带 blink 形变的那个）")]
        public SkinnedMeshRenderer face;

        /// <summary>
        /// Find returns the first entry for any unknown id, and Awake appends each built-in id that
        /// is missing, so a list edited in the inspector still has every default id.
        /// </summary>
        [Tooltip("表情（第一个是默认）")]
        public List<Expression> expressions = Defaults();

        [Tooltip("做某件事时的表情")]
        public List<ActivityFace> activityFaces = DefaultActivityFaces();

        /// <summary>
        /// Compared against the "energy" need, and only when the chosen id is neutral, relaxed,
        /// focused or none.
        /// </summary>
        [Tooltip("精力低于这个值时，平时的表情换成「困」")]
        public float sleepyBelow = 25f;

        /// <summary>
        /// Gaze targets stay within ±saccade horizontally and ±saccade/2 vertically.
        /// </summary>
        [Tooltip("眼神小动作的幅度（0 = 关）")]
        [Range(0f, 0.5f)]
        public float saccade = 0.18f;

        /// <summary>
        /// Holds the id Find resolved to, so an unknown override or table id shows up here as the
        /// first expression's id.
        /// </summary>
        public string Current { get; private set; } = "neutral";

        /// <summary>
        /// Also caches -1 for missing names, so each name is looked up on the mesh only once.
        /// </summary>
        readonly Dictionary<string, int>   index   = new();
        /// <summary>
        /// Smoothed weight per shape index, 0..1; entries stay after their shape leaves the target
        /// and decay toward 0.
        /// </summary>
        readonly Dictionary<int, float>    current = new();
        /// <summary>
        /// Rebuilt every frame from the current expression's shapes.
        /// </summary>
        readonly Dictionary<int, float>    target  = new();
        /// <summary>
        /// Filled only in Awake, from the expressions present then; only these indices are scaled
        /// by keyOpen.
        /// </summary>
        readonly HashSet<int>              lidIdx  = new();
        readonly HashSet<string>           warned  = new();

        /// <summary>会遮住眼睛的形变 —— 和眨眼加起来不能超过 1</summary>
        static readonly HashSet<string> LidShapes = new()
        {
            "jitome", "LowerEyelid_up_1", "LowerEyelid_up_2", "grinning", "smile",
            "><", "==", "wink_R", "wink_L",
        };

        /// <summary>
        /// Cached indices of the fixed layer shapes; -1 means the mesh lacks it and Set ignores it.
        /// </summary>
        int iBlink = -1, iLookL = -1, iLookR = -1, iLookU = -1, iLookD = -1;
        int iA = -1, iO = -1, iI = -1;

        /// <summary>
        /// lid is the eased base eye closure under the blink; lookDown is the eased extra downward
        /// gaze.
        /// </summary>
        float lid, lidTarget, lookDown;
        float blinkRate = 1f, blinkHold = 1f;
        /// <summary>
        /// blinkStart begins far in the past so BlinkCurve returns 0 before the first blink.
        /// </summary>
        float nextBlink, blinkStart = -10f, blinkDur, holdDur;
        bool  doubleBlink;

        /// <summary>
        /// Positive x drives LookLeft, negative x LookRight, positive y LookUp, negative y
        /// LookDown.
        /// </summary>
        Vector2 gaze, gazeTarget;
        float   nextGaze;

        /// <summary>
        /// talkUntil ends the text-driven mouth motion; talkPhase advances 9.5 per second while
        /// talking.
        /// </summary>
        float talkUntil, talkPhase;

        string overrideId;
        float  overrideUntil;
        /// <summary>
        /// Until this time no blink starts and the blink curve is not applied.
        /// </summary>
        float  holdOpenUntil;

        /// <summary>
        /// Looked up lazily by FindParts each frame until found.
        /// </summary>
        LifeDirector life;
        MotionPlayer motion;

        /// <summary>
        /// Drives blink gaps, the double-blink chance and gaze targets.
        /// </summary>
        readonly System.Random rng = new();

        void Awake()
        {
            if (!face)
            {
                // Includes inactive children and takes the first mesh that has a "blink" shape.
                foreach (var s in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (s.sharedMesh && s.sharedMesh.GetBlendShapeIndex("blink") >= 0) { face = s; break; }
                }
            }
            if (!face)
            {
                Debug.LogWarning("[Face] 没找到带 blink 形变的脸部网格");
                // Idx needs a face mesh, so without one the component turns itself off before any
                // lookups.
                enabled = false;
                return;
            }

            iBlink = Idx("blink");
            iLookL = Idx("LookLeft"); iLookR = Idx("LookRight");
            iLookU = Idx("LookUp");   iLookD = Idx("LookDown");
            iA = Idx("kuchi_A"); iO = Idx("kuchi_O"); iI = Idx("kuchi_I");

            // Adds only ids missing from the list; existing entries with a default id are kept as
            // they are.
            foreach (var def in Defaults())
            {
                bool has = false;
                foreach (var e in expressions) if (e.id == def.id) { has = true; break; }
                if (!has) expressions.Add(def);
            }

            foreach (var e in expressions)
                foreach (var s in e.shapes)
                {
                    int i = Idx(s.name);
                    if (i >= 0 && LidShapes.Contains(s.name)) lidIdx.Add(i);
                }

            // The first blink lands 2–6 s after Awake, since blinkRate still starts at 1.
            ScheduleBlink();
        }

        void OnEnable()  => Events.Subscribe<CharacterSaid>(OnSaid);
        void OnDisable() => Events.Unsubscribe<CharacterSaid>(OnSaid);

        void FindParts()
        {
            // Runs every LateUpdate; once both parts are found it does no further searching. The
            // life director is looked for in children first, then in parents.
            if (life == null) { life = GetComponentInChildren<LifeDirector>(); if (life == null) life = GetComponentInParent<LifeDirector>(); }
            if (motion == null) motion = GetComponentInChildren<MotionPlayer>();
        }

        int Idx(string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            if (index.TryGetValue(name, out int i)) return i;
            i = face.sharedMesh.GetBlendShapeIndex(name);
            // warned.Add returns false for a repeat name, so each missing name is logged once.
            if (i < 0 && warned.Add(name)) Debug.LogWarning("[Face] 没有这个形变：" + name);
            index[name] = i;
            return i;
        }

        // ---------------------------------------------------- 公共接口

        /// <summary>立刻摆出某个表情 N 秒（比如收到礼物时开心一下；之后自己回去）</summary>
        public void Show(string expressionId, float seconds)
        {
            // Lasts at least 0.1 s; an id that matches no expression falls back to the first one
            // through Find.
            overrideId    = expressionId;
            overrideUntil = Time.time + Mathf.Max(0.1f, seconds);
        }

        public void Blink()
        {
            // Only brings the blink forward; LateUpdate starts it when the eye is below 0.95
            // closed, no hold-open is active and the last blink ended over 0.05 s ago.
            nextBlink = Time.time;
        }

        public float OverrideLeft => Mathf.Max(0f, overrideUntil - Time.time);

        /// <summary>一直睁着眼 N 秒（听别人说话时：醒着的人不会中途闭眼）</summary>
        public void HoldOpen(float seconds)
        {
            // Extends the hold but never shortens it, cancels any blink in progress, and puts the
            // next blink at least 0.3 s after the hold ends.
            holdOpenUntil = Mathf.Max(holdOpenUntil, Time.time + seconds);
            blinkStart    = -10f;
            doubleBlink   = false;
            nextBlink     = Mathf.Max(nextBlink, holdOpenUntil + 0.3f);
        }

        void OnSaid(CharacterSaid e)
        {
            if (string.IsNullOrEmpty(e.text)) return;
            // 0.4 s plus 0.11 s per character, capped by the event's own duration: 20 characters
            // gives 2.6 s, or 2 s if e.seconds is 2.
            talkUntil = Time.time + Mathf.Min(e.seconds, 0.4f + e.text.Length * 0.11f);
        }

        // ---------------------------------------------------- 选表情

        Expression Find(string id)
        {
            // Linear search, first match wins; returns null only for an empty list, and LateUpdate
            // then skips the frame.
            foreach (var e in expressions) if (e.id == id) return e;
            return expressions.Count > 0 ? expressions[0] : null;
        }

        string Choose()
        {
            // An expired override is cleared here, so the checks below decide from then on.
            if (overrideId != null && Time.time < overrideUntil) return overrideId;
            overrideId = null;

            // Empty when no motion or clip is playing; the substring tests below are
            // case-sensitive.
            string anim = motion && motion.Current != null && motion.Current.clip ? motion.Current.clip.name : "";
            if (anim.Contains("Sleep"))
            {
                // Start, Stop and End clips are lying-down transitions; any other clip with Sleep
                // in its name is asleep throughout.
                bool lying = anim.Contains("Start") || anim.Contains("Stop") || anim.Contains("End");
                if (!lying) return "asleep";
                // Normalised clip time: a 2 s Start clip at 1.2 s gives 0.6 and so "asleep" (past
                // 0.45), while a Stop clip shows asleep only before 0.4. A zero-length clip counts
                // as 1.
                float tt = motion.Current.clip.length > 0 ? motion.Current.ClipTime / motion.Current.clip.length : 1f;
                return (anim.Contains("Start") ? tt > 0.45f : tt < 0.4f) ? "asleep" : "sleepy";
            }
            if (anim.Contains("Yawn")) return "yawn";

            string expressionId = null;
            string cur = life != null && life.Current != null ? life.Current.id : null;
            if (cur != null)
            {
                // Exact match on the activity id; the first matching row wins.
                foreach (var af in activityFaces) if (af.activity == cur) { expressionId = af.expression; break; }
            }
            // The "focus" kind gives a focused face only when the table had no row for the
            // activity.
            if (life != null && life.Current != null && life.Current.kind == "focus" && expressionId == null) expressionId = "focused";

            if (life != null)
            {
                // Only calm faces give way to low energy; table faces such as smile or happy stay
                // even when tired.
                bool neutralish = expressionId == null || expressionId == "neutral" || expressionId == "relaxed" || expressionId == "focused";
                if (neutralish && life.Needs.Get("energy") < sleepyBelow) expressionId = "sleepy";
            }

            return expressionId ?? "neutral";
        }

        // ---------------------------------------------------- 每帧

        void LateUpdate()
        {
            if (!face) return;
            FindParts();
            float t = Time.time;
            float dt = Time.deltaTime;

            // Current is set after Find resolves, so it shows the id actually applied.
            var e = Find(Choose());
            if (e == null) return;
            Current = e.id;

            target.Clear();
            foreach (var s in e.shapes)
            {
                int i = Idx(s.name);
                if (i >= 0) target[i] = Mathf.Clamp01(s.weight);
            }
            lidTarget = e.lid;
            blinkRate = Mathf.Max(0.1f, e.blinkRate);
            blinkHold = Mathf.Max(0.2f, e.blinkHold);

            // Exponential smoothing with a 0.12 s time constant that does not depend on frame
            // rate: at 60 fps dt≈0.0167 gives k≈0.13 per frame.
            float k = 1f - Mathf.Exp(-dt / 0.12f);
            lid      = Mathf.Lerp(lid, lidTarget, k);
            lookDown = Mathf.Lerp(lookDown, e.lookDown, k);

            float blink = 0f;
            // A lid of 1 (asleep) or an active hold-open stops blinking; the blink value then
            // stays 0.
            if (lid < 0.95f && t >= holdOpenUntil)
            {
                if (t >= nextBlink && t > blinkStart + blinkDur + 0.05f) StartBlink(t);
                blink = BlinkCurve(t - blinkStart);
                // A pending double blink starts 0.06 s after the first ends; blinkStart is then in
                // the future, so the curve stays 0 until it arrives.
                if (blink <= 0f && doubleBlink && t - blinkStart > blinkDur)
                {
                    doubleBlink = false;
                    StartBlink(t + 0.06f);
                }
            }

            // The blink closes the part the lid leaves open: lid 0.35 and blink 0.5 give 0.35 +
            // 0.65×0.5 = 0.675.
            float closeness = Mathf.Max(lid, 0f) + (1f - Mathf.Max(lid, 0f)) * blink;

            // 遮眼的形变先过一遍，加起来不能超过眼睛还睁着的那部分
            float lidSum = 0f;
            foreach (int i in lidIdx)
            {
                // Eye-covering shapes that are not in the target still ease toward 0.
                float goal = target.TryGetValue(i, out float w) ? w : 0f;
                current[i] = Mathf.Lerp(Cur(i), goal, k);
                lidSum += current[i];
            }

            float rem     = 1f - closeness;
            // Scales eye-covering shapes so their sum fits the open part: closeness 0.675 leaves
            // 0.325, and a sum of 0.6 gives a factor of about 0.54. Stored weights are left
            // unscaled; only the output is scaled.
            float keyOpen = lidSum > rem ? rem / Mathf.Max(lidSum, 0.0001f) : 1f;

            foreach (var kv in target)
                if (!lidIdx.Contains(kv.Key)) current[kv.Key] = Mathf.Lerp(Cur(kv.Key), kv.Value, k);
            // Loops over a copy of the keys so the loop can write into current while it runs.
            foreach (int i in new List<int>(current.Keys))
                if (!target.ContainsKey(i) && !lidIdx.Contains(i)) current[i] = Mathf.Lerp(current[i], 0f, k);

            // 说话：有声音就跟着音量，没有就按字数动嘴；A / O / I 轮着来
            float talkA = 0f, talkO = 0f, talkI = 0f;
            bool speaking = VoiceActivity.Speaking;
            if (speaking || t < talkUntil)
            {
                talkPhase += dt * 9.5f;
                float noise = Mathf.PerlinNoise(talkPhase * 0.7f, 0.3f);
                // With voice input the mouth follows the level times 1.3, clamped, with 0.75–1
                // noise; otherwise it follows |sin| of the phase with 0.55–1 noise.
                float open = speaking
                    ? Mathf.Clamp01(VoiceActivity.Level * 1.3f) * (0.75f + 0.25f * noise)
                    : Mathf.Abs(Mathf.Sin(talkPhase)) * (0.55f + 0.45f * noise);
                // The vowel changes every π of phase, about 0.33 s at 9.5 per second; A keeps 15%
                // of the opening during O and I.
                int vowel = (int)(talkPhase / Mathf.PI) % 3;
                talkA = vowel == 0 ? open * 0.45f : open * 0.15f;
                talkO = vowel == 1 ? open * 0.35f : 0f;
                talkI = vowel == 2 ? open * 0.3f : 0f;
            }

            if (t >= nextGaze)
            {
                // A new target every 1.2–4.4 s; 45% of the time the eyes return to centre.
                nextGaze = t + 1.2f + (float)rng.NextDouble() * 3.2f;
                gazeTarget = rng.NextDouble() < 0.45
                    ? Vector2.zero
                    : new Vector2((float)(rng.NextDouble() * 2 - 1), (float)(rng.NextDouble() * 2 - 1) * 0.5f) * saccade;
            }
            // A 0.05 s time constant, so the eyes reach a new target within a few frames.
            gaze = Vector2.Lerp(gaze, gazeTarget, 1f - Mathf.Exp(-dt / 0.05f));

            // Gaze shapes shrink as the eye closes and vanish when it is fully shut.
            float reach = 1f - closeness;
            foreach (var kv in current)
            {
                float w = kv.Value * (lidIdx.Contains(kv.Key) ? keyOpen : 1f);
                // Writes every smoothed shape; the Set calls below then overwrite the blink, mouth
                // and gaze indices.
                face.SetBlendShapeWeight(kv.Key, Mathf.Clamp01(w) * 100f);
            }

            // Overwrites any weight an expression gave the blink shape.
            Set(iBlink, closeness);
            Set(iA, Mathf.Max(Cur(iA), talkA));          // 说话的嘴形叠在表情上（取大的）
            Set(iO, Mathf.Max(Cur(iO), talkO));
            Set(iI, Mathf.Max(Cur(iI), talkI));
            Set(iLookL, Mathf.Max(0f, gaze.x) * reach);
            Set(iLookR, Mathf.Max(0f, -gaze.x) * reach);
            Set(iLookU, Mathf.Max(0f, gaze.y) * reach);
            // Adds the expression's lookDown to the downward saccade, clamped to 1 in Set.
            Set(iLookD, (Mathf.Max(0f, -gaze.y) + lookDown) * reach);
        }

        /// <summary>
        /// Returns 0 for a missing index or a shape that has never been written.
        /// </summary>
        float Cur(int i) => i >= 0 && current.TryGetValue(i, out float v) ? v : 0f;

        /// <summary>
        /// Clamps to 0..1 and writes it on the mesh's 0..100 weight scale.
        /// </summary>
        void Set(int i, float v) { if (i >= 0) face.SetBlendShapeWeight(i, Mathf.Clamp01(v) * 100f); }

        // ---------------------------------------------------- 眨眼

        void StartBlink(float at)
        {
            blinkStart = at;
            holdDur    = 0.03f * blinkHold;
            // 0.07 s to close, then the hold, then a reopen of 0.15 s scaled by 1 to 1.6. Neutral:
            // 0.07 + 0.03 + 0.15 = 0.25 s. Sleepy (hold 3.5): 0.07 + 0.105 + 0.24 = 0.415 s.
            blinkDur   = 0.07f + holdDur + 0.15f * Mathf.Lerp(1f, 1.6f, Mathf.Clamp01(blinkHold - 1f));
            // A 14% chance, not rolled again while a double blink is pending.
            if (!doubleBlink && rng.NextDouble() < 0.14) doubleBlink = true;
            ScheduleBlink();
        }

        void ScheduleBlink()
        {
            // 2–6 s divided by the rate; sleepy's 0.55 gives about 3.6–10.9 s.
            float gap = (2f + (float)rng.NextDouble() * 4f) / blinkRate;
            // Adds the gap to the later of now and the time already set, so a time pushed back by
            // HoldOpen is kept.
            nextBlink = Mathf.Max(nextBlink, Time.time) + gap;
        }

        float BlinkCurve(float t)
        {
            if (t < 0f) return 0f;
            // The phases run closing, hold and reopen, and end at blinkDur, which StartBlink set
            // from the same parts.
            float reopenDur = blinkDur - 0.07f - holdDur;
            if (t < 0.07f) return Mathf.SmoothStep(0f, 1f, t / 0.07f);
            if (t < 0.07f + holdDur) return 1f;
            if (t < blinkDur) return 1f - Mathf.SmoothStep(0f, 1f, (t - 0.07f - holdDur) / Mathf.Max(reopenDur, 0.001f));
            return 0f;
        }

        // ---------------------------------------------------- 默认表情表

        static List<Expression> Defaults() => new()
        {
            new Expression { id = "neutral", label = "平常" },
            new Expression
            {
                id = "relaxed", label = "放松", blinkRate = 0.8f, shapes = new[] {
                    new Shape("jitome", 0.4f), new Shape("LowerEyelid_up_1", 0.2f), new Shape("tareme", 0.3f), new Shape("kuchi_smile_1", 0.6f) } },
            new Expression
            {
                id = "smile", label = "微笑", shapes = new[] {
                    new Shape("grinning", 0.45f), new Shape("LowerEyelid_up_1", 0.2f), new Shape("mayu_smile", 0.6f), new Shape("kuchi_smile_2", 0.75f) } },
            new Expression
            {
                id = "happy", label = "开心", blinkRate = 1.2f, shapes = new[] {
                    new Shape("smile", 0.85f), new Shape("mayu_smile", 0.7f), new Shape("kuchi_smile_2", 0.55f), new Shape("kuchi_A", 0.25f), new Shape("cheek", 0.35f) } },
            new Expression
            {
                id = "focused", label = "专注", blinkRate = 0.6f, lookDown = 0.22f, shapes = new[] {
                    new Shape("jitome", 0.18f), new Shape("mayu_serious", 0.4f) } },
            new Expression
            {
                id = "troubled", label = "卡住了", blinkRate = 1.4f, lookDown = 0.1f, shapes = new[] {
                    new Shape("mayu_sad_1", 0.9f), new Shape("tareme", 0.55f), new Shape("jitome", 0.15f), new Shape("kuchi_Λ_1", 0.85f) } },
            new Expression
            {
                id = "proud", label = "想通了", shapes = new[] {
                    new Shape("grinning", 0.55f), new Shape("tsurime", 0.25f), new Shape("mayu_up", 0.6f),
                    new Shape("kuchi_smile_2", 0.9f), new Shape("kuchi_A", 0.18f), new Shape("cheek", 0.4f) } },
            new Expression
            {
                id = "surprised", label = "惊讶", blinkRate = 0.5f, shapes = new[] {
                    new Shape("surprise", 0.7f), new Shape("mayu_up", 0.7f), new Shape("kuchi_O", 0.3f) } },
            new Expression
            {
                id = "shy", label = "害羞", lookDown = 0.2f, shapes = new[] {
                    new Shape("shy", 1f), new Shape("cheek", 0.8f), new Shape("tareme", 0.35f), new Shape("mayu_sad_2", 0.4f), new Shape("kuchi_smile_1", 0.5f), new Shape("LowerEyelid_up_1", 0.25f) } },
            new Expression
            {
                id = "sleepy", label = "困", lid = 0.35f, blinkRate = 0.55f, blinkHold = 3.5f, shapes = new[] {
                    new Shape("jitome", 0.35f), new Shape("mayu_down", 0.25f) } },
            new Expression
            {
                id = "yawn", label = "打哈欠", lid = 0.55f, shapes = new[] {
                    new Shape("tareme", 0.4f), new Shape("kuchi_O", 0.9f), new Shape("mayu_sad_1", 0.4f) } },
            new Expression { id = "asleep", label = "睡着", lid = 1f, shapes = new[] { new Shape("mayu_down", 0.2f) } },
            new Expression
            {
                id = "wink", label = "眨一只眼", blinkRate = 0.2f, shapes = new[] {
                    new Shape("wink_R", 1f), new Shape("mayu_smile_R", 0.6f), new Shape("kuchi_smile_2", 0.8f), new Shape("cheek", 0.3f) } },
            new Expression
            {
                id = "tehe", label = "吐舌头", blinkRate = 0.2f, shapes = new[] {
                    new Shape("wink_R", 1f), new Shape("bero_tehe_1", 1f), new Shape("mayu_smile", 0.45f), new Shape("cheek", 0.35f) } },
            new Expression
            {
                id = "kiss", label = "嘟嘴", blinkRate = 0.2f, shapes = new[] {
                    new Shape("wink_R", 0.95f), new Shape("kuchi_U", 0.75f), new Shape("kuchi_narrow", 0.45f), new Shape("mayu_smile", 0.35f), new Shape("cheek", 0.55f) } },
            new Expression
            {
                id = "kissclosed", label = "闭眼嘟嘴", blinkRate = 0.2f, shapes = new[] {
                    new Shape("smile", 0.9f), new Shape("kuchi_U", 0.8f), new Shape("kuchi_narrow", 0.5f), new Shape("mayu_smile", 0.4f), new Shape("cheek", 0.6f) } },
            new Expression
            {
                id = "tease", label = "坏笑", blinkRate = 0.3f, shapes = new[] {
                    new Shape("jitome", 0.3f), new Shape("LowerEyelid_up_1", 0.3f), new Shape("tsurime", 0.15f),
                    new Shape("kuchi_smile_1_L", 0.9f), new Shape("kuchi_smile_1", 0.35f), new Shape("mayu_up_R", 0.35f), new Shape("cheek", 0.3f) } },
            new Expression
            {
                id = "sultry", label = "眯眼浅笑", blinkRate = 0.3f, shapes = new[] {
                    new Shape("jitome", 0.38f), new Shape("LowerEyelid_up_1", 0.22f), new Shape("tareme", 0.3f),
                    new Shape("kuchi_smile_1", 0.6f), new Shape("mayu_sad_2", 0.25f), new Shape("cheek", 0.6f) } },
            new Expression
            {
                id = "heart", label = "心形眼", blinkRate = 0.2f, shapes = new[] {
                    new Shape("heart", 1f), new Shape("kuchi_smile_2", 0.8f), new Shape("kuchi_A", 0.15f),
                    new Shape("mayu_smile", 0.5f), new Shape("cheek", 0.6f) } },
            new Expression
            {
                id = "pout", label = "鼓脸", blinkRate = 0.3f, shapes = new[] {
                    new Shape("hoppe", 1f), new Shape("mayu_angry_1", 0.35f), new Shape("jitome", 0.15f), new Shape("cheek", 0.3f) } },
            new Expression
            {
                id = "beam", label = "大笑", blinkRate = 0.2f, shapes = new[] {
                    new Shape("smile", 1f), new Shape("mayu_smile", 0.7f), new Shape("kuchi_wa", 0.7f), new Shape("cheek", 0.45f) } },
        };

        /// <summary>
        /// Activity ids are matched exactly against the life director's current id. Motion clips
        /// are checked before this table, so during a clip named with Sleep the face follows that
        /// clip rather than this Sleep row.
        /// </summary>
        static List<ActivityFace> DefaultActivityFaces() => new()
        {
            new ActivityFace { activity = "Study", expression = "focused" },
            new ActivityFace { activity = "Computer", expression = "focused" },
            new ActivityFace { activity = "StudyStuck", expression = "troubled" },
            new ActivityFace { activity = "ComputerStuck", expression = "troubled" },
            new ActivityFace { activity = "Cook", expression = "relaxed" },
            new ActivityFace { activity = "Eat", expression = "smile" },
            new ActivityFace { activity = "Drink", expression = "relaxed" },
            new ActivityFace { activity = "Window", expression = "relaxed" },
            new ActivityFace { activity = "FloorRelax", expression = "relaxed" },
            new ActivityFace { activity = "Stretch", expression = "relaxed" },
            new ActivityFace { activity = "PhoneBed", expression = "smile" },
            new ActivityFace { activity = "PhoneCall", expression = "smile" },
            new ActivityFace { activity = "Game", expression = "smile" },
            new ActivityFace { activity = "Sing", expression = "happy" },
            new ActivityFace { activity = "Cheer", expression = "happy" },
            new ActivityFace { activity = "WakeUp", expression = "sleepy" },
            new ActivityFace { activity = "DeskNap", expression = "sleepy" },
            new ActivityFace { activity = "Sleep", expression = "sleepy" },
        };
    }
}
