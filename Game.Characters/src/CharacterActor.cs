/*
 * Drives one humanoid character. On Awake it collects its sibling components and adds any missing
 * body and clothing helpers, then exposes them, with seat and place state, through ICharacter.
 * GoTo is the main path: Leave plays the old place's exit clips, then a fixture may be pre-moved,
 * and the character walks (or teleports under a camera cover) to the start pose of the place's
 * first enter clip. The enter clips then run through ActionRunner, the place idle plays, and the
 * arrival error is recorded. Seated changes only in PlaceAt, GoTo and Leave, while Do and PlayIdle
 * read Place to find the current place's motions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Game.Characters.Body;
using Game.Characters.Motion;
using Game.Characters.Props;
using Game.Characters.Walk;
using Game.Contracts;
using Game.Core;

namespace Game.Characters
{
    /// <summary>
    /// 角色本体：自身逻辑 + 门面。行走只解“走到点”；坐 / 站 / 互动 / 拿取走动作库
    /// （KA_ 脚本 HIK 动画，卡通角色改这里，游戏逻辑不动）。
    /// </summary>
    [RequireComponent(typeof(MotionPlayer), typeof(BodyIK), typeof(PropSocket))]
    [RequireComponent(typeof(Locomotion), typeof(ActionRunner))]
    public sealed class CharacterActor : MonoBehaviour, ICharacter
    {
        /// <summary>
        /// Defaults to "Rusk" until Setup overwrites it; it also keys this character's HUD line.
        /// </summary>
        [SerializeField] private string id = "Rusk";

        public string Id => id;
        public Transform Body => transform;
        public Transform Head { get; private set; }
        public Animator Animator { get; private set; }
        // 进入 / 离场由动作链负责；外部读状态。
        public bool Seated { get; private set; }
        /// <summary>
        /// Holds the point id last reached by GoTo or given to PlaceAt, with an empty string
        /// meaning no place; GoTo returns early when it equals the requested id.
        /// </summary>
        public string Place { get; set; } = "";
        // 转场结束事件里带上：后面还有下一次移动。
        public bool MoreMovesAfter { get; set; }
        // 到达误差：x = 水平距离，y = 朝向角差（度）。
        public Vector2 LastArrivalError { get; private set; }
        public MotionPlayer Motion { get; private set; }
        public BodyIK IK { get; private set; }
        public PropSocket Props { get; private set; }
        public Locomotion Walk { get; private set; }
        public ActionRunner Actions { get; private set; }
        /// <summary>
        /// Assigned by the installer; when null, idle falls back to "KA_Idle01_breathing" and Do
        /// finds no action.
        /// </summary>
        public PlaceMotions Places { get; set; }

        /// <summary>
        /// Holds only the renderers that SetVisible itself switched off, so showing again leaves
        /// renderers that were already disabled alone.
        /// </summary>
        private readonly List<Renderer> hiddenRenderers = new List<Renderer>();
        public bool Visible { get; private set; } = true;

        private void Awake()
        {
            // Head comes from the humanoid bone map, so this Animator must be humanoid; the
            // installer adds this component only after checking isHuman.
            Animator = GetComponent<Animator>();
            Motion = GetComponent<MotionPlayer>();
            IK = GetComponent<BodyIK>();
            Props = GetComponent<PropSocket>();
            Walk = GetComponent<Locomotion>();
            Actions = GetComponent<ActionRunner>();
            Head = Animator.GetBoneTransform(HumanBodyBones.Head);
            // 运行时补上身体 / 衣物 / 手部辅助组件。
            if (!GetComponent<LegDensify>()) gameObject.AddComponent<LegDensify>();
            if (!GetComponent<StockingMesh>()) gameObject.AddComponent<StockingMesh>();
            if (!GetComponent<SurfaceContact>()) gameObject.AddComponent<SurfaceContact>();
            if (!GetComponent<HeldHandPose>()) gameObject.AddComponent<HeldHandPose>();
            if (!GetComponent<OutfitPhysics>()) gameObject.AddComponent<OutfitPhysics>();
            if (!GetComponent<StockingPull>()) gameObject.AddComponent<StockingPull>();
        }

        /// <summary>
        /// Pairing Add here with Remove in OnDisable keeps the registry limited to enabled
        /// characters.
        /// </summary>
        private void OnEnable() => Registry<ICharacter>.Add(this);
        private void OnDisable()
        {
            Registry<ICharacter>.Remove(this);
            // Passes null under the same "20 " + id key that Update writes to.
            Hud.SetLine("20 " + id, null);
        }

        // 20 号 HUD 行：她现在在干什么（动作、IK、行走、所在场所）。
        private float hudAt;

        private void Update()
        {
            // With hudAt pushed 0.25 s ahead, the line is rebuilt at most about four times a
            // second, on unscaled time so a zero time scale does not freeze it.
            if (Time.unscaledTime < hudAt) return; hudAt = Time.unscaledTime + 0.25f;
            string walk = Walk.Busy ? "  " + Walk.Status : "";
            Hud.SetLine("20 " + id, $"{id}：{Motion.Describe()}  {IK.Describe()}{walk}"
                + (string.IsNullOrEmpty(Place) ? "" : $"  @{Place}"));
        }

        public void Setup(string characterId)
        {
            // Only the id changes; the HUD key picks up the new id from the next Update on.
            id = characterId;
        }

        /// <summary>瞬间放到一个点（开局 / 切档用，不播转场）。</summary>
        public void PlaceAt(Vector3 pos, float yaw, string place = "")
        {
            // Order matters: the walk is cancelled, the body is teleported and IK is replanted at
            // the new pose; seat state and surface height are reset because no enter clip ran.
            Walk.Cancel();
            Motion.Teleport(pos, yaw);
            IK.Replant();
            // A null place becomes an empty string, so Place is never left null here.
            Place = place ?? "";
            Seated = false;
            Motion.surfaceHeight = float.NaN; // 清掉坐面高度
        }

        /// <summary>
        /// 走到一个有位置朝向的点，停下并摆好姿势；进入 / 离开动作按场所点配（PlaceMotions）。
        /// </summary>
        public IEnumerator GoTo(string pointId)
        {
            // GoTo is a coroutine and must be yielded or started by the caller; an unknown point
            // logs a warning and nothing moves.
            InteractionPoint point = InteractionPoint.Find(pointId);
            if (!point) { Debug.LogWarning($"[Actor] no point {pointId}"); yield break; }
            // Null when there is no Places asset or no entry for this point; the character then
            // just walks there and plays the default idle.
            PlaceMotions.Place target = Places ? Places.Find(pointId) : null;
            string defaultIdle = Places ? Places.defaultIdle : "KA_Idle01_breathing";
            // This check runs before any event or Leave, so asking for the current point publishes
            // nothing and keeps the seat.
            if (Place == pointId) yield break; // 已在目标点，什么都不动

            Vector3 dest = point.Position;
            // 转场判定：已入座、目标有进入动作，或路比一步长；场所内挪一步 = 常规挪动。
            bool transit = Seated
                || (target != null && target.EnterClips.Length > 0)
                || Vector2.Distance(new Vector2(transform.position.x, transform.position.z),
                                    new Vector2(dest.x, dest.z)) > 0.8f;
            // Start and end transit events come in pairs, published only when transit is true:
            // standing 0.5 m from a point that has no enter clips gives a plain walk with no
            // events, while 2 m away counts as a transit.
            if (transit) Events.Publish(new CharacterTransit { start = true, from = transform.position, to = dest });
            // Leave runs first, so the previous place's exit clips play and Seated and Place are
            // cleared before any walking.
            yield return Leave();
            // 配了固定道具：先挪到就绪位置
            IFixture ready = null;
            float readyAmount = 0f;
            // NaN in fixtureReady means no ready position; a fixture name that is not found leaves
            // ready null, which also skips the wait below.
            if (target != null && !float.IsNaN(target.fixtureReady)
                && !string.IsNullOrEmpty(target.settleFixture))
            {
                ready = Fixtures.Find(target.settleFixture);
                readyAmount = target.fixtureReady;
                if (ready != null) ready.MoveTo(readyAmount);
            }
            // Passed to StartFor so the computed start pose matches the scale the installer
            // applied.
            float scale = transform.lossyScale.y; // 角色缩放

            // Only x and z come from the point and the character keeps its own height; seat height
            // is applied separately through surfaceHeight.
            Vector3 pos = new Vector3(point.Position.x, transform.position.y, point.Position.z);
            float yaw = point.Yaw;
            string[] enterClips = target != null ? target.EnterClips : new string[0];
            // Only the first enter clip is anchored to the point's pose; later clips run with no
            // pose and follow on from it.
            MotionEntry enter = enterClips.Length > 0 ? Motion.Find(enterClips[0]) : null;
            if (enter != null)
            {
                // 起点是“入场动画开始时在哪儿”：动画由头帧起播，到达点不漂。
                MotionPlayer.StartFor(enter, pos, yaw, scale, out Vector3 start, out float startYaw);
                // Walks to where the enter clip begins, not to the point itself.
                yield return WalkOrSkip(start, startYaw, transit);
                // Polls each frame until the fixture is within 0.005 of readyAmount or 1.2 s of
                // scaled time have passed.
                if (ready != null)
                {
                    float t0 = Time.time; // 有上限等：固定道具到位就进，超时照样进
                    while (Mathf.Abs(ready.Amount - readyAmount) > 0.005f && Time.time - t0 < 1.2f) yield return null;
                }
                // Example: a point at y 0 with seatHeight 0.45 gives a surface at 0.45; a
                // seatHeight of 0 or less gives NaN. It is set before the enter clip runs.
                Motion.surfaceHeight = point.seatHeight > 0f ? point.Position.y + point.seatHeight : float.NaN;
                yield return Actions.Run(enter.id, target.enterLinks, true, pos, yaw);
                for (int i = 1; i < enterClips.Length; ++i) yield return Actions.Run(enterClips[i], null); // 入场后续
                // Set after any enter chain, even at places that are not seats; Leave depends on
                // it to play the exit clips.
                Seated = true;
                // 入场结束：固定道具再挪一个偏移
                if (!string.IsNullOrEmpty(target.settleFixture) && target.fixtureSeatedOffset != 0f)
                {
                    IFixture fx = Fixtures.Find(target.settleFixture);
                    // The offset is added to the fixture's current Amount, not to readyAmount.
                    if (fx != null) fx.MoveTo(fx.Amount + target.fixtureSeatedOffset, 0.12f);
                }
            }
            else yield return WalkOrSkip(pos, yaw, transit);

            // 待机 = 当前场所的待机，没有就用默认
            Motion.Play(target != null && !string.IsNullOrEmpty(target.idle) ? target.idle : defaultIdle);
            // Set only after the idle starts, so a GoTo cut short leaves the empty Place that
            // Leave wrote.
            Place = pointId;
            // The end event reports the actual final position and whatever MoreMovesAfter the
            // caller set beforehand.
            if (transit) Events.Publish(new CharacterTransit { start = false, from = transform.position, to = dest, more = MoreMovesAfter });
            // Example: ending 0.03 m off with a heading of 358° for a yaw of 2° gives (0.03, 4).
            LastArrivalError = new Vector2(
                Vector3.Distance(new Vector3(transform.position.x, 0, transform.position.z), new Vector3(pos.x, 0, pos.z)),
                Mathf.Abs(Mathf.DeltaAngle(transform.eulerAngles.y, yaw)));
        }

        /// <summary>
        /// Teleports only during a transit while the camera cover is up; in every other case it
        /// walks.
        /// </summary>
        private IEnumerator WalkOrSkip(Vector3 p, float yaw, bool transit)
        {
            // 转场有遮罩：正在遮挡就等到全黑（最多 1 秒）；已黑就直接落点
            if (transit && CameraView.Hiding)
            {
                // Waits up to 1 s of unscaled time; if the cover stops hiding or the time runs out
                // before Hidden, it falls through to walking.
                float t0 = Time.unscaledTime;
                while (CameraView.Hiding && !CameraView.Hidden && Time.unscaledTime - t0 < 1f) yield return null;
                if (CameraView.Hidden) { Walk.Cancel(); Motion.Teleport(p, yaw); IK.Replant(); yield break; }
            }
            yield return Walk.WalkTo(p, yaw);
        }

        /// <summary>离开当前姿势：退出动画先跑，再清高度。</summary>
        public IEnumerator Leave()
        {
            // Exit clips play only when seated with a Places asset; otherwise Leave just clears
            // state.
            if (Seated && Places)
            {
                PlaceMotions.Place cur = Places.Find(Place);
                if (cur != null)
                {
                    // Only the first exit clip gets the place's exit links.
                    string[] clips = cur.ExitClips;
                    for (int i = 0; i < clips.Length; ++i)
                        yield return Actions.Run(clips[i], i == 0 ? cur.exitLinks : null);
                    // 固定道具回到静止位置
                    if (!string.IsNullOrEmpty(cur.settleFixture))
                    {
                        IFixture fx = Fixtures.Find(cur.settleFixture);
                        if (fx != null) fx.MoveTo(fx.Rest);
                    }
                }
            }
            // Cleared after the exit clips so they still run against the seat height.
            Motion.surfaceHeight = float.NaN;
            Seated = false; Place = "";
        }

        /// <summary>当前场所里的一个动作（按 id；在这个点才找得到）。</summary>
        public IEnumerator Do(string actionId)
        {
            // Actions belong to the place entry, so an id is found only while Place is the point
            // that defines it.
            PlaceMotions.Place cur = Places ? Places.Find(Place) : null;
            PlaceAction act = cur?.Action(actionId);
            if (act == null) { Debug.LogWarning($"[Actor] no action {actionId} at {Place}"); yield break; }
            yield return Actions.Run(act.clip, act.links);
            // cur is non-null here because act was found through it; the optional settle comes
            // before the idle restarts.
            if (act.settle) ActionRunner.Settle(act.links);
            Motion.Play(!string.IsNullOrEmpty(cur.idle) ? cur.idle : Places.defaultIdle);
        }

        /// <summary>回当前场所的待机（没有就用默认待机）。</summary>
        public void PlayIdle(float fade = 0.4f)
        {
            // An empty Place skips the lookup and uses the default idle.
            var cur = Places && !string.IsNullOrEmpty(Place) ? Places.Find(Place) : null;
            string clip = cur != null && !string.IsNullOrEmpty(cur.idle)
                ? cur.idle
                : (Places ? Places.defaultIdle : "KA_Idle01_breathing");
            Motion.Play(clip, fade);
        }

        // —— 隐藏（只关渲染，行走 / 坐姿照常算）——
        public void SetVisible(bool on)
        {
            // Repeating the current value returns at once, so a second hide cannot overwrite the
            // saved list.
            if (on == Visible) return;
            Visible = on;
            if (!on)
            {
                hiddenRenderers.Clear();
                // Includes inactive children, so renderers under disabled objects are recorded
                // too.
                foreach (var r in GetComponentsInChildren<Renderer>(true))
                    if (r.enabled) { r.enabled = false; hiddenRenderers.Add(r); }
            }
            else
            {
                // Renderers destroyed while hidden are skipped.
                foreach (var r in hiddenRenderers) if (r) r.enabled = true;
                hiddenRenderers.Clear();
            }
        }
    }
}
