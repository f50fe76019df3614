/*
 * Plays one clip through MotionPlayer and, while it plays, moves the fixtures linked to it from
 * the pose's hand or body position, optionally reaching a hand toward the fixture's handle with
 * IK. Run starts the track, Begin resolves each link into an Active entry, and Drive advances
 * those entries from the track's clip time, handling BodyIK.BeforeIK while the component is
 * enabled. The track field and the active list are shared by the coroutine and that callback; End
 * releases held IK goals and clears both, after which Drive does nothing. Settle is a separate
 * static step that puts touched fixtures back to Rest.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using Game.Characters.Body;
using Game.Characters.Motion;
using Game.Contracts;

namespace Game.Characters.Walk
{
    /// <summary>
    /// 播放一段动作，并在动作进行中（不是开始之前）按每帧的手位置带动家具和施加手 IK。
    /// 只有骨架能驱动家具；我们不去"读"家具的状态，也不提前知道手会走到哪——
    /// 手在第几秒碰到家具，那时家具才动。
    /// </summary>
    [RequireComponent(typeof(MotionPlayer), typeof(BodyIK))]
    public sealed class ActionRunner : MonoBehaviour
    {
        private MotionPlayer player;
        private BodyIK ik;
        /// <summary>
        /// Track being followed. It is null between runs, which makes Drive return at once.
        /// </summary>
        private MotionPlayer.Track track;
        private void Awake()
        {
            player = GetComponent<MotionPlayer>();
            ik = GetComponent<BodyIK>();
        }

        private void OnEnable()
        {
            // Fetches BodyIK again if the reference is unset, so the subscription below always has
            // a target.
            if (!ik) ik = GetComponent<BodyIK>();
            // Drive receives the Animator from this event, which lets it read the current pose's
            // hand IK positions each frame.
            ik.BeforeIK += Drive;
        }
        private void OnDisable() { if (ik) ik.BeforeIK -= Drive; }

        /// <summary>
        /// 播一段动作，期间带动家具。<paramref name="warp"/> = 先把角色送到它脚下（交互的进去/回来动作自带位移）。
        /// </summary>
        public IEnumerator Run(string clipId, List<FixtureLink> links, bool warp = false, Vector3 pos = default,
                               float yaw = 0f, float fade = .3f, float endEarly = 0.3f)
        {
            // With warp, PlayTo carries the clip to pos and yaw. Otherwise the clip plays from
            // where the character stands.
            MotionPlayer.Track t = warp ? player.PlayTo(clipId, pos, yaw, fade) : player.Play(clipId, fade, false);
            // A null track means the clip could not be started, so no fixture is linked or moved.
            if (t == null) yield break;
            Begin(t, links);
            // 相机看不见的时候把剩下的动作加速播完：藏住的时候再动画就白算了。
            float fast = 3f;
            // Returns endEarly seconds before the clip ends. With the default 0.3, a clip with
            // 0.29 s left already counts as finished.
            while (t.playable.IsValid() && t.Remaining > endEarly)
            {
                // The speed is raised once to 3x. The t.speed check keeps SetSpeed from being
                // called again on every later frame.
                if (Game.Contracts.CameraView.Hidden && t.speed < fast)
                {
                    t.speed = fast;
                    t.playable.SetSpeed(fast);
                }
                yield return null;
            }
            End();
        }

        private void Begin(MotionPlayer.Track t, List<FixtureLink> links)
        {
            // Clears any earlier run first, so links from a previous action can never keep driving
            // fixtures or keep a hand held.
            End();
            track = t;
            if (links == null) return;
            foreach (FixtureLink l in links)
            {
                IFixture f = Fixtures.Find(l.fixture);
                // An unknown fixture id is logged and skipped, and the remaining links still run.
                if (f == null) { Debug.LogWarning("[Action] no fixture " + l.fixture); continue; }
                active.Add(new Active { link = l, fixture = f });
            }
        }

        private void End()
        {
            foreach (Active a in active)
                if (a.reaching) ik.Release(Goal(a.link.source), 0.3f);
            active.Clear(); track = null;
        }

        /// <summary>
        /// 把轨道上动过的家具复位到 Rest（关上柜门、推回椅子）。
        /// 每件东西只复位一次。
        /// </summary>
        public static void Settle(IEnumerable<FixtureLink> links)
        {
            if (links == null) return;
            // Holds the fixture ids already reset. Desk_Sit links Chair three times, but the chair
            // is still moved to Rest only once.
            var done = new HashSet<string>();
            foreach (FixtureLink l in links)
                if (done.Add(l.fixture))
                    Fixtures.Find(l.fixture)?.MoveTo(Fixtures.Find(l.fixture).Rest);
        }

        /// <summary>
        /// Any source other than LeftHand, Body included, maps to the right hand. Drive therefore
        /// chooses its own goal for Body.
        /// </summary>
        private static AvatarIKGoal Goal(FixtureLink.Source s) =>
            s == FixtureLink.Source.LeftHand ? AvatarIKGoal.LeftHand : AvatarIKGoal.RightHand;

        private void Drive(Animator anim)
        {
            if (track == null || active.Count == 0) return;
            // If the playable was destroyed, End runs here at once instead of waiting for Run's
            // loop to notice.
            if (!track.playable.IsValid()) { End(); return; }
            float time = track.ClipTime;
            foreach (Active a in active)
            {
                FixtureLink l = a.link;
                if (a.done) continue;
                // 手在碰到它之前先伸过去（0.3 秒慢入），否则家具动起来、手还停在半空。
                // 没有手可伸（身体推）就不伸。
                if (l.handIK && !a.reaching && time >= l.start - 0.30f
                    && a.fixture.Handle && l.source != FixtureLink.Source.Body)
                {
                    // Reaching starts 0.3 s before the link's start. For OpenFridge, with start
                    // 1.1, the hand begins moving at clip time 0.8, so it arrives as the door
                    // starts to turn.
                    ik.Reach(Goal(l.source), a.fixture.Handle, 1f, 0.3f);
                    a.reaching = true;
                }
                if (time < l.start) continue;
                var goal = l.source == FixtureLink.Source.Body
                    ? AvatarIKGoal.LeftHand : Goal(l.source);
                // Body links read the animator's body position. Hand links read that hand's
                // current IK position.
                Vector3 src = l.source == FixtureLink.Source.Body
                    ? anim.bodyPosition : anim.GetIKPosition(goal);
                float cur = a.fixture.AmountAt(src);
                // The first frame inside the window only records a baseline. The fixture then
                // follows changes in the amount rather than jumping to the absolute value under
                // the hand.
                if (!a.inside) { a.inside = true; a.prev = cur; continue; }
                // 角度差折叠到 ±180，撞角度边界时家具不会突然转一圈。
                float d = Mathf.DeltaAngle(a.prev, cur) * l.gain;
                a.prev = cur;
                a.fixture.Drive(a.fixture.Amount + d);
                if (time >= l.end)
                {
                    // Once past end, the entry is skipped on every later frame and its hand IK is
                    // let go.
                    a.done = true;
                    if (a.reaching) { ik.Release(Goal(l.source), 0.3f); a.reaching = false; }
                }
            }
        }

        /// <summary>
        /// Per-link run state: inside means a baseline is recorded, reaching means hand IK is held,
        /// done means the window has passed, and prev is the last amount read.
        /// </summary>
        private sealed class Active
        {
            public FixtureLink link;
            public IFixture fixture;
            public bool inside, reaching, done;
            public float prev;
        }
        private readonly List<Active> active = new List<Active>();
    }
}
