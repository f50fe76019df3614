/*
 * Drives a humanoid Animator through its own PlayableGraph: a two-input layer mixer with a
 * full-body base mixer and an upper-body mixer masked to torso, head, arms and fingers. Play and
 * PlayUpper each add a fresh clip track and retarget the weights, and Update fades those weights,
 * normalises them, removes tracks that have faded out and holds finished one-shot clips on their
 * last frame. OnAnimatorMove moves the transform itself. It builds the root step from each entry's
 * authored path (PathAt: x and y are planar offsets, z is yaw in degrees), weighted by the applied
 * track weights. Height is pinned to FloorY plus a surface lift, then an optional ISteer adjusts
 * the result, and then an active warp bends the predicted end toward a PlayTo target.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Game.Characters.Motion
{
    /// <summary>
    /// 游戏运行时的动作播放器：Playables 双层图 + Avatar Mask。
    /// PlayTo：动作演完时落到指定的位置与朝向。
    /// </summary>
    [RequireComponent(typeof(Animator))]
    [DefaultExecutionOrder(-20)]
    public sealed class MotionPlayer : MonoBehaviour
    {
        /// <summary>移动更新的柔化控制器</summary>
        public interface ISteer
        {
            /// <summary>
            /// Called on every OnAnimatorMove, after root motion and height are set and before any
            /// warp correction. It may rewrite newPos and newYaw, where dp is the world-space step
            /// after rootMotionWeight and dyaw is in degrees.
            /// </summary>
            void Steer(MotionPlayer player, ref Vector3 newPos, ref float newYaw, Vector3 dp, float dyaw, float dt);
        }

        /// <summary>
        /// When null, the root-motion result is used unchanged.
        /// </summary>
        [NonSerialized] public ISteer steer;

        [Tooltip("动作库")]
        public MotionLibrary library;

        [Tooltip("默认过渡时间（秒）")]
        public float defaultFade = 0.35f;

        /// <summary>
        /// Scales both the world translation and the yaw step. Warp correction is added afterwards
        /// and is not scaled, so a weight of 0 still lets PlayTo move the character toward its
        /// target.
        /// </summary>
        [Tooltip("根运动倍率（0 = 原地播放，不移动角色）")]
        public float rootMotionWeight = 1f;

        /// <summary>家具 / 矮桌面的世界高度（NaN = 没有）：躺着、坐下、保持动作的臀部贴着它走。Motion_Controller 一进入就设，离开就清。</summary>
        [NonSerialized] public float surfaceHeight = float.NaN;

        /// <summary>坐 / 躺时臀部骨骼离家具表面多高（米，比例 1）。</summary>
        [Tooltip("坐 / 躺时臀部骨骼离家具表面多高（米，比例 1）")]
        public float hipsAboveSurface = 0.0635f;

        /// <summary>额外的离地高度（米，比例 1）：Motion_Controller 单手取物时设，与 surfaceHeight 同款 ——Finished 事件一来就让它归零、而上半身后直的回位才刚开始。</summary>
        [NonSerialized] public float extraHeight;

        /// <summary>
        /// Static, so the missing-method warning is logged at most once for all players together.
        /// </summary>
        static bool warnedOffset;

        /// <summary>文件里录好的动画开头偏移可能比较大，这层把它去掉，保持 Clip 开头在原点</summary>
        static readonly MethodInfo setRemoveStartOffset = typeof(AnimationClipPlayable)
            .GetMethod("SetRemoveStartOffset", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// One AnimationClipPlayable connected to one mixer input, together with its fade and
        /// playback bookkeeping.
        /// </summary>
        public sealed class Track
        {
            // 攥着剪辑
            public MotionEntry entry;
            /// <summary>
            /// Done and Remaining use this clip's length.
            /// </summary>
            public AnimationClip clip;

            // 播放状态
            public AnimationClipPlayable playable;
            /// <summary>
            /// The mixer input slot. Fade disconnects it when the track is removed, and AddTrack
            /// then reuses the empty slot.
            /// </summary>
            public int input;
            /// <summary>
            /// Raw fade progress from 0 to 1, moved toward target at fadeSpeed per second. The
            /// weight the mixer actually receives is applied.
            /// </summary>
            public float weight;
            public float target;
            public float fadeSpeed;
            /// <summary>
            /// Fixed at Play time, from the caller's value or else the entry's own. Non-looping
            /// tracks are frozen at their end by Hold.
            /// </summary>
            public bool loop;
            public float speed = 1f;
            /// <summary>
            /// Set once by Hold, so Finished fires at most once for each track.
            /// </summary>
            public bool finished;

            /// <summary>
            /// The normalised weight written to the mixer. Root motion and SurfaceOffset are
            /// weighted by this value, not by weight.
            /// </summary>
            public float applied;
            /// <summary>
            /// The clip time seen in the previous OnAnimatorMove, starting at startTime so the
            /// first step measures from there.
            /// </summary>
            public float lastTime;

            /// <summary>
            /// Reads 0 once the playable has been destroyed by Fade.
            /// </summary>
            public float ClipTime => playable.IsValid() ? (float)playable.GetTime() : 0f;
            /// <summary>
            /// A 1 ms tolerance: with a clip length of 2.0, a time of 1.9995 already counts as
            /// done.
            /// </summary>
            public bool Done => !loop && ClipTime >= clip.length - 0.001f;
            /// <summary>还得等几秒才演完（比例 1）；循环动作永远演不完。</summary>
            public float Remaining => loop ? float.PositiveInfinity
                : Mathf.Max(0f, (clip.length - ClipTime) / Mathf.Max(0.001f, speed));
        }

        /// <summary>
        /// Every base track still fading in or out, in order of creation; several overlap during a
        /// crossfade.
        /// </summary>
        private readonly List<Track> baseTracks = new List<Track>();
        private readonly List<Track> upperTracks = new List<Track>();

        /// <summary>
        /// The track most recently started by Play. Its target stays at 1, so Fade never removes it
        /// while it is current.
        /// </summary>
        public Track Current { get; private set; }
        public Track CurrentUpper { get; private set; }

        /// <summary>有一条动作还没让到位</summary>
        public bool Warping => warp.on;
        /// <summary>上一段 PlayTo 的对准幅度</summary>
        public Vector2 LastWarpCorrection { get; private set; }
        /// <summary>地砖铺装高度</summary>
        public float FloorY { get; private set; }
        /// <summary>当前动作相对地砖高出多少</summary>
        public float HeightOffset { get; private set; }
        /// <summary>上一帧角色走了多少</summary>
        public Vector3 LastDelta { get; private set; }

        /// <summary>
        /// Raised from Update by Hold, only for the track that is Current or CurrentUpper when it
        /// reaches its end.
        /// </summary>
        public event Action<Track> Finished;

        private Animator anim;
        private PlayableGraph graph;
        private AnimationLayerMixerPlayable layers;
        private AnimationMixerPlayable baseMixer;
        private AnimationMixerPlayable upperMixer;
        /// <summary>
        /// Upper-layer blend progress, faded separately from the per-track weights. Update writes
        /// its SmoothStep value into layer input 1.
        /// </summary>
        private float upperWeight;
        private float upperTarget;
        private float upperFadeSpeed;

        // 对准期间（幅度上限、Remaining≤dt 落定）
        private Warp warp;
        /// <summary>
        /// Running totals for the active warp, in world metres and degrees of absolute correction.
        /// EndWarp publishes them as LastWarpCorrection.
        /// </summary>
        private float warpCorrPos;
        private float warpCorrYaw;

        /// <summary>
        /// With applyRootMotion set, Unity calls OnAnimatorMove and this script moves the
        /// transform. Clearing the controller leaves the graph output as the only source of
        /// animation. AlwaysAnimate keeps the character evaluated and moving while off screen.
        /// </summary>
        void Awake()
        {
            anim = GetComponent<Animator>();
            anim.applyRootMotion = true;
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            anim.runtimeAnimatorController = null;
            // The spawn height becomes the floor, and only Teleport changes it later.
            FloorY = transform.position.y;
            Build();
        }

        private void Build()
        {
            graph = PlayableGraph.Create(name + ".Motion");
            // GameTime mode, so Time.timeScale also scales playback of the graph.
            graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            var output = AnimationPlayableOutput.Create(graph, "Animation", anim);

            // Input 0 is the full-body base layer at weight 1. Input 1 is the masked upper layer,
            // which starts at 0 and is reset every Update.
            layers = AnimationLayerMixerPlayable.Create(graph, 2);
            // Both mixers start with no inputs, and AddTrack grows them as needed.
            baseMixer = AnimationMixerPlayable.Create(graph, 0);
            upperMixer = AnimationMixerPlayable.Create(graph, 0);
            graph.Connect(baseMixer, 0, layers, 0);
            graph.Connect(upperMixer, 0, layers, 1);
            layers.SetInputWeight(0, 1f);
            layers.SetInputWeight(1, 0f);
            layers.SetLayerMaskFromAvatarMask(1, MakeUpperMask());
            output.SetSourcePlayable(layers);
            graph.Play();
        }

        // 上半身遮罩：躯干、头、双臂、手指
        private static AvatarMask MakeUpperMask()
        {
            var m = new AvatarMask();
            // Every body-part index from 0 to 12 is cleared first, so the root and legs stay off
            // and only the parts enabled below are driven.
            for (int i = 0; i < 13; i++) m.SetHumanoidBodyPartActive((AvatarMaskBodyPart)i, false);
            m.SetHumanoidBodyPartActive(AvatarMaskBodyPart.Body, true);
            m.SetHumanoidBodyPartActive(AvatarMaskBodyPart.Head, true);
            m.SetHumanoidBodyPartActive(AvatarMaskBodyPart.LeftArm, true);
            m.SetHumanoidBodyPartActive(AvatarMaskBodyPart.RightArm, true);
            m.SetHumanoidBodyPartActive(AvatarMaskBodyPart.LeftFingers, true);
            m.SetHumanoidBodyPartActive(AvatarMaskBodyPart.RightFingers, true);
            return m;
        }

        void OnDestroy()
        {
            // Destroying the graph also releases every clip playable still connected to it.
            if (graph.IsValid()) graph.Destroy();
        }

        #region 接口

        /// <summary>
        /// A missing library and an unknown id both log a warning and return null.
        /// </summary>
        public MotionEntry Find(string id)
        {
            var e = library ? library.Find(id) : null;
            if (e == null) Debug.LogWarning($"[Motion] {name}: no motion '{id}'");
            return e;
        }

        public Track Play(string id, float fade = -1f, bool? loop = null, float speed = 1f, float startTime = 0f)
        {
            var e = Find(id);
            return e != null ? Play(e, fade, loop, speed, startTime) : null;
        }

        /// <summary>
        /// Requires a non-null entry. Each call creates a new playable even for an id that is
        /// already playing, so replaying a motion crossfades from the old instance. With a fade of
        /// 0.35, fadeSpeed is about 2.857 per second and the old track reaches 0 in 0.35 s.
        /// </summary>
        public Track Play(MotionEntry e, float fade = -1f, bool? loop = null, float speed = 1f, float startTime = 0f)
        {
            if (fade < 0) fade = defaultFade;

            var track = AddTrack(baseMixer, baseTracks, e, loop ?? e.loop, speed, startTime);

            // A fade of 0.0001 s or less counts as instant: the speed becomes huge and the weights
            // jump to their targets, so no single frame shows a blend.
            float spd = fade <= 0.0001f ? 1e6f : 1f / fade;
            foreach (var t in baseTracks)
            {
                t.target = t == track ? 1f : 0f;
                t.fadeSpeed = spd;
                if (fade <= 0.0001f) t.weight = t.target;
            }
            Current = track;
            // Any new base motion ends the active warp and records its correction. PlayTo calls
            // this first and then starts its own warp.
            if (warp.on) EndWarp(); // 被顶掉就拆掉
            // Pushes the new weights now instead of waiting for the next Fade in Update.
            ApplyWeights(baseMixer, baseTracks);
            return track;
        }

        /// <summary>播动画、让动作走到 (targetPos, targetYaw) 这儿收尾。</summary>
        public Track PlayTo(string id, Vector3 targetPos, float targetYaw,
                            float fade = -1f, bool alignYaw = true, float speed = 1f, float startTime = 0f)
        {
            // Loop is forced off, because a warp needs a finite end and Remaining is infinite for
            // looping tracks.
            var track = Play(id, fade, false, speed, startTime);
            if (track != null) BeginWarp(track, targetPos, targetYaw, alignYaw);
            return track;
        }

        /// <summary>对准措施。段尾近朝向折弯原地转身，直接 = 目标 - 预测 就够。</summary>
        public void BeginWarp(Track t, Vector3 targetPos, float targetYaw, bool alignYaw = true)
        {
            // Replaces any warp already running without calling EndWarp, so the old warp's
            // correction is not recorded.
            warp = new Warp { on = true, yaw = alignYaw, track = t, targetPos = targetPos, targetYaw = targetYaw };
            warpCorrPos = 0f;
            warpCorrYaw = 0f;
        }

        private void EndWarp()
        {
            warp.on = false;
            // x holds the metres of position correction and y the degrees of yaw correction, each
            // summed as absolute values over the warp.
            LastWarpCorrection = new Vector2(warpCorrPos, warpCorrYaw);
        }

        /// <summary>只拆掉"对准"，继续演动作——立刻执行按钮在手势段就改主意了。</summary>
        public void CancelWarp() { if (warp.on) EndWarp(); }

        /// <summary>这条动作从当前位置往前演完会落到哪儿。</summary>
        public void PredictEnd(Track t, out Vector3 pos, out float yaw)
        {
            // yaw0 is the world yaw that the clip frame had at time 0. For example, a character
            // yaw of 90 with path yaw 30 at the current time gives 60. The remaining path offset
            // is rotated by that yaw and scaled. The result ignores rootMotionWeight, steering and
            // warp, and the height comes from the current position.
            float scale = transform.lossyScale.y;
            var e = t.entry;
            var ph = e.PathAt(t.ClipTime);
            var pe = e.PathAt(e.length);
            float yaw0 = transform.eulerAngles.y - ph.z;
            pos = transform.position
                  + Quaternion.Euler(0f, yaw0, 0f) * new Vector3(pe.x - ph.x, 0f, pe.y - ph.y) * scale;
            yaw = transform.eulerAngles.y + (pe.z - ph.z);
        }

        /// <summary>这条动作演完要落在 (endPos, endYaw) 时，开头该摆在哪。</summary>
        public static void StartFor(MotionEntry e, Vector3 endPos, float endYaw, float scale,
                                    out Vector3 startPos, out float startYaw)
        {
            // Inverse of PredictEnd, measured from the path origin. For example, an end path value
            // of (0, 2, 90°) with endYaw 90 gives startYaw 0 and startPos = endPos − (0, 0, 2) ×
            // scale, with the height copied from endPos.
            var ph = e.PathAt(e.length);
            startYaw = endYaw - ph.z;
            startPos = endPos - Quaternion.Euler(0f, startYaw, 0f) * new Vector3(ph.x, 0f, ph.y) * scale;
            startPos.y = endPos.y;
        }

        /// <summary>上半身叠加，下半身保留</summary>
        public Track PlayUpper(string id, float fade = -1f, bool? loop = null, float speed = 1f)
        {
            // While the upper layer is effectively off (upperWeight ≤ 0.001), the tracks jump
            // straight to their targets. The layer then fades in on the new clip alone instead of
            // a blend with stale tracks, and the layer uses the same fade speed.
            var e = Find(id);
            if (e == null) return null;
            if (fade < 0) fade = defaultFade;
            var track = AddTrack(upperMixer, upperTracks, e, loop ?? e.loop, speed, 0f);
            float spd = fade <= 0.0001f ? 1e6f : 1f / fade;
            foreach (var t in upperTracks) { t.target = t == track ? 1f : 0f; t.fadeSpeed = spd; }
            if (upperWeight <= 0.001f) foreach (var t in upperTracks) t.weight = t.target;
            ApplyWeights(upperMixer, upperTracks);
            CurrentUpper = track;
            upperTarget = 1f;
            upperFadeSpeed = spd;
            return track;
        }

        /// <summary>
        /// Only fades the layer out. Upper tracks keep their targets and stay connected until a
        /// later PlayUpper sets them to 0, and clearing CurrentUpper stops Finished for them.
        /// </summary>
        public void StopUpper(float fade = -1f)
        {
            if (fade < 0) fade = defaultFade;
            upperTarget = 0f;
            upperFadeSpeed = fade <= 0.0001f ? 1e6f : 1f / fade;
            CurrentUpper = null;
        }

        private Track AddTrack(AnimationMixerPlayable mixer, List<Track> list, MotionEntry e, bool loop, float speed, float startTime)
        {
            var clip = e.clip;
            var clipPlayable = AnimationClipPlayable.Create(graph, clip);
            clipPlayable.SetApplyFootIK(true);
            clipPlayable.SetApplyPlayableIK(true);
            RemoveStartOffset(clipPlayable);
            // 两次赋值：让这一帧就是 startTime。
            clipPlayable.SetTime(startTime);
            clipPlayable.SetTime(startTime);
            clipPlayable.SetSpeed(speed);

            // Reuses the first input left empty by Fade, or else grows the mixer by one. The input
            // count therefore follows the peak number of overlapping tracks.
            int slot = -1;
            for (int i = 0; i < mixer.GetInputCount(); i++)
                if (mixer.GetInput(i).IsNull()) { slot = i; break; }
            if (slot < 0)
            {
                slot = mixer.GetInputCount();
                mixer.SetInputCount(slot + 1);
            }
            graph.Connect(clipPlayable, 0, mixer, slot);
            // Starts silent, and the caller sets the targets and applies the weights.
            mixer.SetInputWeight(slot, 0f);

            var track = new Track
            {
                entry = e,
                clip = clip,
                playable = clipPlayable,
                input = slot,
                loop = loop,
                speed = speed,
                lastTime = startTime,
            };
            list.Add(track);
            return track;
        }

        private static void RemoveStartOffset(AnimationClipPlayable p)
        {
            if (setRemoveStartOffset != null) setRemoveStartOffset.Invoke(p, new object[] { true });
            else if (!warnedOffset)
            {
                warnedOffset = true;
                Debug.LogWarning("[Motion] AnimationClipPlayable.SetRemoveStartOffset not found: clips with a start offset will be drawn away from the root");
            }
        }

        #endregion

        #region 驱动

        /// <summary>
        /// Steps run in order: fade both track lists, ease the upper layer, then freeze any clip
        /// that has finished.
        /// </summary>
        void Update()
        {
            float dt = Time.deltaTime;
            Fade(baseMixer, baseTracks, dt);
            Fade(upperMixer, upperTracks, dt);
            upperWeight = Mathf.MoveTowards(upperWeight, upperTarget, upperFadeSpeed * dt);
            layers.SetInputWeight(1, Mathf.SmoothStep(0f, 1f, upperWeight));
            for (int i = 0; i < baseTracks.Count; i++) Hold(baseTracks[i]);
            for (int i = 0; i < upperTracks.Count; i++) Hold(upperTracks[i]);
        }

        private void Hold(Track t)
        {
            // Looping tracks, tracks already frozen and tracks not yet at their end are left
            // alone.
            if (t.loop || t.finished || !t.Done) return;
            t.finished = true;
            // Pins the time exactly to the clip's end and pauses there, so the last pose holds
            // while the track stays in the mixer. Because the time stops changing, OnAnimatorMove
            // adds no more root motion from it.
            t.playable.SetTime(t.clip.length);
            t.playable.SetTime(t.clip.length);
            t.playable.Pause();
            // A track that was already replaced still gets finished set, but it raises no event.
            if (t == Current || t == CurrentUpper) Finished?.Invoke(t);
        }

        // 权重 MoveTowards 目标，淡出完的轨道拆掉。
        private void Fade(AnimationMixerPlayable mixer, List<Track> list, float dt)
        {
            // Iterates backwards so that RemoveAt does not skip the next track.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var t = list[i];
                t.weight = Mathf.MoveTowards(t.weight, t.target, t.fadeSpeed * dt);
                // Only tracks that are fully faded and have a target of 0 are removed, so the
                // current track, with target 1, always survives.
                if (t.weight <= 0f && t.target <= 0f)
                {
                    graph.Disconnect(mixer, t.input);
                    t.playable.Destroy();
                    list.RemoveAt(i);
                }
            }
            ApplyWeights(mixer, list);
        }

        // 归一权重
        private static void ApplyWeights(AnimationMixerPlayable mixer, List<Track> list)
        {
            float sum = 0f;
            // Weights are eased before normalising. Raw weights 0.25 and 0.75 ease to 0.15625 and
            // 0.84375, which already sum to 1. A lone track at 0.2 still gets applied = 1.
            foreach (var t in list) sum += Mathf.SmoothStep(0f, 1f, t.weight);
            foreach (var t in list)
            {
                // /sum 使权重和 = 1
                t.applied = sum > 0.0001f ? Mathf.SmoothStep(0f, 1f, t.weight) / sum : 0f;
                mixer.SetInputWeight(t.input, t.applied);
            }
        }

        /// <summary>
        /// Root motion comes from each entry's authored path, not from the Animator's deltas, and
        /// it is accumulated in the character's frame at the start of this frame.
        /// </summary>
        void OnAnimatorMove()
        {
            float dt = Time.deltaTime;
            Vector3 pos0 = transform.position;
            float yaw0 = transform.eulerAngles.y;

            Vector3 delta = Vector3.zero;
            float dyaw = 0f;
            foreach (var t in baseTracks)
            {
                float now = t.ClipTime;
                float before = t.lastTime;
                t.lastTime = now;
                var e = t.entry;
                // Skips in-place entries, silent tracks, and tracks whose time did not move
                // (paused or held at the end).
                if (e.inPlace || t.applied <= 0f || Mathf.Abs(now - before) < 1e-6f) continue;
                RootStep(e, before, now, t.loop, out var dp, out var dd);
                delta += dp * t.applied;
                dyaw += dd * t.applied;
            }

            // Turns the local step into world space using the yaw at the start of the frame and
            // the vertical lossy scale.
            Vector3 worldDelta = Quaternion.Euler(0f, yaw0, 0f) * delta * transform.lossyScale.y;
            worldDelta *= rootMotionWeight;
            dyaw *= rootMotionWeight;

            Vector3 newPos = pos0 + worldDelta;
            float newYaw = yaw0 + dyaw;
            // Height never comes from the clip. It is the floor plus the furniture lift plus
            // extraHeight, and that sum is also kept as HeightOffset.
            newPos.y = FloorY + (HeightOffset = SurfaceOffset() + extraHeight);

            if (steer != null) steer.Steer(this, ref newPos, ref newYaw, worldDelta, dyaw, dt);

            if (warp.on)
            {
                var pw = warp.track;
                // A warp whose track has faded out and been destroyed simply ends.
                if (pw == null || !pw.playable.IsValid()) { EndWarp(); }
                else
                {
                    float remain = pw.Remaining;
                    float scale = transform.lossyScale.y;
                    var e = pw.entry;
                    // Clamped so that a time past the end reads the path's end point.
                    float clipTime = Mathf.Min(pw.ClipTime, e.length);
                    var ph = e.PathAt(clipTime);
                    var pe = e.PathAt(e.length);
                    float baseYaw = newYaw - ph.z;
                    // Predicts the end of the segment from the already steered newPos and newYaw,
                    // using the same formula as PredictEnd.
                    var end = newPos + Quaternion.Euler(0f, baseYaw, 0f)
                                   * new Vector3(pe.x - ph.x, 0f, pe.y - ph.y) * scale;   // 段尾落点
                    float endYaw = newYaw + (pe.z - ph.z);
                    var toTarget = warp.targetPos - end;
                    toTarget.y = 0f;
                    float turn = warp.yaw ? Mathf.DeltaAngle(endYaw, warp.targetYaw) : 0f;

                    // When the remaining time fits inside this frame, or the clip is done, the
                    // whole residual is applied at once and the warp ends.
                    if (remain <= dt + 0.0001f || pw.Done)
                    {
                        // ④ 最后一帧：段尾直接落到终点（所剩位移极小）
                        newPos += toTarget;       // y 恒为 0
                        newYaw += turn;
                        warpCorrPos += toTarget.magnitude;
                        warpCorrYaw += Mathf.Abs(turn);
                        EndWarp();
                    }
                    else
                    {
                        // ① 距离校正：按本帧位移占剩余路程的比例放进来
                        //    剩余路程太短就按剩余时间摊
                        float left = e.PathLengthFrom(clipTime) * scale;
                        float done = worldDelta.magnitude;
                        // With 1.0 m left and 0.1 m moved this frame, about 0.091 of the residual
                        // is applied. Under 0.08 m, the time share is used instead, e.g. dt 0.02
                        // with 0.2 s left gives 0.1.
                        float alphaPos = left > 0.08f ? Mathf.Clamp01(done / (left + done))
                                                  : Mathf.Clamp01(dt / remain);
                        // ② 转身校正：按本帧转角占剩余转角的比例，剩余转角太小就按剩余时间摊
                        float yawLeft = Mathf.Abs(pe.z - ph.z);
                        float alphaYaw = yawLeft > 8f ? Mathf.Clamp01(Mathf.Abs(dyaw) / (yawLeft + Mathf.Abs(dyaw)))
                                                      : Mathf.Clamp01(dt / remain);
                        // 残差摊薄：比例再小也得走，不然落点差那一点点。
                        alphaPos = Mathf.Max(alphaPos, 0.33f * dt / remain);
                        // The floor is a third of the time share, e.g. dt 0.02 with 0.5 s left
                        // gives at least 0.0132. A nearly motionless clip still converges this
                        // way.
                        alphaYaw = Mathf.Max(alphaYaw, 0.33f * dt / remain);
                        newPos += toTarget * alphaPos;
                        newYaw += turn * alphaYaw;
                        // The applied shares are accumulated toward LastWarpCorrection.
                        warpCorrPos += (toTarget * alphaPos).magnitude;
                        warpCorrYaw += Mathf.Abs(turn * alphaYaw);
                    }
                }
            }

            // Includes the steering, warp correction and height change, not only the clip's root
            // motion.
            LastDelta = newPos - pos0;
            // Only yaw is kept, and pitch and roll are always reset to 0.
            transform.SetPositionAndRotation(newPos, Quaternion.Euler(0f, newYaw, 0f));
        }

        #endregion

        #region 桌面 / 椅面

        /// <summary>当前在播动作因家具表面要抬高多少（见 MotionEntry.HipsAt）。</summary>
        private float SurfaceOffset()
        {
            // Without a surface or a library, no lift is applied.
            if (float.IsNaN(surfaceHeight) || !library) return 0f;
            float scale = transform.lossyScale.y;
            float standHipsWorld = library.standHips * scale;
            // The target hip height for the seat, measured above the floor in world metres.
            float seatHipsWorld = surfaceHeight - FloorY + hipsAboveSurface * scale;
            float offset = 0f;
            foreach (var t in baseTracks)
            {
                var e = t.entry;
                if (t.applied <= 0f || e.restHips <= 0f) continue;   // 没有常规高度就不抬

                float restWorld = e.restHips * scale;
                // Motions whose resting hips sit less than 5 cm below standing are never lifted.
                if (standHipsWorld - restWorld < 0.05f) continue;    // 臀部几乎不降的动作不抬

                float now = t.loop ? t.ClipTime : Mathf.Min(t.ClipTime, e.length);
                float hipsWorld = e.HipsAt(now) * scale;
                // w is how far the hips have dropped from standing toward rest. With standHips
                // 0.714, restHips 0.4 and current hips 0.557, w is 0.5. At scale 1 with a surface
                // at 0.45 and the floor at 0, the seat is 0.5135 and this track adds applied ×
                // 0.05675.
                float w = Mathf.Clamp01((standHipsWorld - hipsWorld) / (standHipsWorld - restWorld));
                offset += t.applied * w * (seatHipsWorld - restWorld);
            }
            return offset;
        }

        #endregion

        #region 根运动

        /// <summary>从 before 推进到 now（剪辑时间秒；now ≥ before；循环动作的 now 可以落在下一轮里）。</summary>
        public static void RootStep(MotionEntry e, float before, float now, bool loop,
                                    out Vector3 local, out float dyaw)
        {
            // A non-looping clip is clamped to its length, so time past the end adds no motion.
            local = Vector3.zero;
            dyaw = 0f;
            float len = Mathf.Max(0.0001f, e.length);
            if (!loop)
            {
                Segment(e, Mathf.Clamp(before, 0f, len), Mathf.Clamp(now, 0f, len), 0f, ref local, ref dyaw);
                return;
            }

            float cur = before;
            int guard = 0;
            // Splits at every cycle boundary, and each piece is rotated by the yaw accumulated so
            // far so the next cycle continues in the turned frame. For example, with a length of
            // 1, a step from 0.9 to 1.2 becomes 0.9–1.0, then 0.0–0.2. guard caps this at 64
            // pieces per call.
            while (cur < now - 1e-6f && guard++ < 64)        // 跨轮时按每轮切段
            {
                float cycle = Mathf.Floor(cur / len) * len;
                float next = Mathf.Min(now, cycle + len);
                Segment(e, cur - cycle, next - cycle, dyaw, ref local, ref dyaw);
                cur = next;
            }
        }

        private static void Segment(MotionEntry e, float t0, float t1, float frameYaw,
                                    ref Vector3 local, ref float dyaw)
        {
            var p0 = e.PathAt(t0);
            var p1 = e.PathAt(t1);
            float localYaw = frameYaw - p0.z;    // 本段开始的朝向减段初朝向
            // Rotating by −p0.z re-expresses the path offset in the facing at the start of the
            // segment.
            var d = Quaternion.Euler(0f, localYaw, 0f) * new Vector3(p1.x - p0.x, 0f, p1.y - p0.y);
            local += d;
            dyaw += p1.z - p0.z;    // 代数，有正有负，不加绝对值
        }

        #endregion

        #region 调试接口

        /// <summary>由调试层（如 Motion_Controller）瞬移角色，并以新位置的高度为地面。</summary>
        public void Teleport(Vector3 pos, float yaw)
        {
            // Ends any warp and makes the new height the floor.
            if (warp.on) EndWarp();
            FloorY = pos.y;
            transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));
        }

        /// <summary>调参用：当前动作 / 对准状态 / 离地增量</summary>
        public string Describe()
        {
            // The base line always shows the Current id and its clip time, even after that clip
            // has finished.
            string s = Current != null ? $"{Current.entry.id} {Current.ClipTime:0.0}/{Current.clip.length:0.0}s" : "-";
            if (CurrentUpper != null) s += $" | 上半身 {CurrentUpper.entry.id}";
            if (warp.on) s += " | 对准中";
            if (Mathf.Abs(HeightOffset) > 0.01f) s += $" | 抬高 {HeightOffset * 100f:0} cm";
            return s;
        }

        #endregion

        #region 对准

        /// <summary>
        /// A value type: EndWarp only clears on, so the track reference and the targets remain
        /// until the next BeginWarp.
        /// </summary>
        private struct Warp
        {
            public bool on;
            /// <summary>
            /// When false, the facing correction (turn) is always 0, and only position is aligned.
            /// </summary>
            public bool yaw;
            public Track track;
            public Vector3 targetPos;
            public float targetYaw;
        }

        #endregion
    }
}
