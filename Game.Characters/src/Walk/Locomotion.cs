/*
 * Walks the character along a route to a target by playing a gait's start, loop and stop clips
 * through MotionPlayer, while adjusting each frame's root motion as the player's ISteer. WalkTo
 * builds the route from the INavigation service, or a straight segment, and prepares cumulative
 * lengths. It then scores every gait with Plan, plays the start clip, switches into the loop when
 * needed, and plays a stop clip that lands on the target. Turn is used before or after when the
 * angle is large. While steering is set, Steer scales the animation's displacement by stride,
 * turns toward a point lookahead metres ahead and pulls the body back toward the route. path, cum,
 * stride and the steering flags are shared by the coroutine and Steer; Cancel or the end of WalkTo
 * resets them and detaches from the player.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;
using Game.Characters.Motion;
using Game.Contracts;
using Game.Core;

namespace Game.Characters.Walk
{
    /// <summary>
    /// 让角色真的走到一个点上。
    /// 没有导航器时退回直线段。
    /// </summary>
    [RequireComponent(typeof(MotionPlayer))]
    public sealed class Locomotion : MonoBehaviour, MotionPlayer.ISteer
    {
        /// <summary>
        /// The first id found here only decides whether walking is possible at all. The gait
        /// actually used is the one with the lowest Plan cost across all ids.
        /// </summary>
        [Tooltip("可用的走法；每次按距离挑最合适的一种")]
        public string[] gaits = { "Walk01", "Walk02" };
        [Tooltip("看路线前方多远的点来转向（米）")]
        public float lookahead = .45f;
        [Tooltip("走路时最快转向速度（度/秒）")]
        public float maxTurnRate = 140f;
        [Tooltip("偏离路线时往回拉的速度（米/秒）")]
        public float lateralSpeed = .15f;
        [Tooltip("起步前方向差超过这个角度就先原地转身")]
        public float inPlaceTurnAbove = 35f;
        [Tooltip("到达后和目标朝向差超过这个角度就原地转身，否则在停步里顺带转过去")]
        public float finalTurnAbove = 35f;
        [Tooltip("步幅最多放大到")]
        public float maxStride = 1.22f;
        [Tooltip("步幅最多缩小到（短距离用小碎步：步子变短、节奏稍慢）")]
        public float minStride = .55f;
        public string turnLeft90 = "KA_TurnLeft_90", turnRight90 = "KA_TurnRight_90";
        public string turnLeft180 = "KA_TurnLeft_180", turnRight180 = "KA_TurnRight_180";

        private MotionPlayer player;
        private readonly List<Vector3> path = new List<Vector3>();
        /// <summary>
        /// cum[i] is the flat distance from path[0] to path[i]. BuildCum must run after every
        /// change to path so that both lists keep the same length.
        /// </summary>
        private readonly List<float> cum = new List<float>();
        /// <summary>
        /// Multiplier on the animation's displacement, applied in Steer. A value of 1 leaves the
        /// motion unchanged.
        /// </summary>
        private float stride = 1f;
        /// <summary>
        /// Steer does nothing unless steering is set. steerYaw switches off the heading and lateral
        /// correction near the end of the route.
        /// </summary>
        private bool steering, steerYaw = true;

        public bool Busy { get; private set; }
        /// <summary>最近一次怎么走到的（诊断信息用；不参与逻辑）。</summary>
        public string Status { get; private set; } = "";
        public string LastPlan { get; private set; } = "";
        /// <summary>这次要走的路线（世界坐标的折线，含起点；只读）。</summary>
        public IReadOnlyList<Vector3> Path => path;

        private void Awake() { player = GetComponent<MotionPlayer>(); }
        // 停用时放弃"还在接管我"的承诺。
        private void OnDisable() => Cancel();

        /// <summary>放弃承诺：把 Busy/steer/stride 一起退回。</summary>
        public void Cancel()
        {
            steering = false;
            stride = 1f;
            // Detaches only if this component is still the player's steer, so a steer set by
            // something else is left in place.
            if (player && player.steer == (MotionPlayer.ISteer)this) player.steer = null;
            Busy = false;
        }

        /// <summary>走到 target（世界坐标，y 被忽略——一直站在地板上）并面向 finalYaw；
        /// alignFinalYaw = false 时到达后留在自然朝向上（交互/动作自己的进场动作管朝向）。</summary>
        public IEnumerator WalkTo(Vector3 target, float finalYaw, bool alignFinalYaw = true)
        {
            Busy = true;
            // 路程按角色的缩放换算到模型空间。
            float s = transform.lossyScale.y;
            Vector3 start = transform.position; target.y = start.y;
            path.Clear();
            var nav = Services.Get<INavigation>();
            // With no navigation service, or a failed route, the path is just the start and the
            // target.
            if (nav == null || !nav.Route(start, target, path)) { path.Clear(); path.Add(start); path.Add(target); }
            BuildCum();
            float total = cum[cum.Count - 1];
            // 先找一种能用的走法。
            Gait gait = null;
            if (player.library)
                foreach (var c in gaits) { gait = player.library.FindGait(c); if (gait != null) break; }

            // 真的迈不动（目标离得太近）就不播走路动作，只在原地调整朝向。
            if (total < .08f || gait == null)
            {
                Status = "原地调整";
                if (alignFinalYaw) yield return Turn(finalYaw, target);
                Busy = false;
                yield break;
            }
            // 方向差大时先原地转身（不播走法的起步动作）。
            float startYaw = YawTo(PointAlong(Mathf.Min(lookahead, total)) - transform.position);
            if (Mathf.Abs(Mathf.DeltaAngle(transform.eulerAngles.y, startYaw)) > inPlaceTurnAbove)
            {
                Status = "转身对准路线";
                yield return Turn(startYaw, transform.position);
                path.Clear();
                // The route is rebuilt from the position after the turn, and cum and total are
                // rebuilt with it.
                if (nav == null || !nav.Route(transform.position, target, path)) { path.Clear(); path.Add(transform.position); path.Add(target); }
                BuildCum();
                total = cum[cum.Count - 1];
            }

            // 金标把迈第一步的时刻放在 0.30s。
            float tau = .3f;
            float distance = total / s;            // 模型空间里要跨的米数
            int li = 0;
            MotionEntry st = null, lp = null, sp = null;
            // 所有走法里选总代价最小的。
            float best = float.MaxValue;
            // A gait is skipped unless its start, loop and stop clips all exist.
            foreach (var c in gaits)
            {
                Gait g = player.library.FindGait(c);
                if (g == null) continue;
                MotionEntry e0 = player.Find(g.start), el = player.Find(g.loop), es = player.Find(g.stop);
                if (e0 == null || el == null || es == null) continue;
                float cost = Plan(g, e0, el, es, total / s, out float t, out int k, out float total2);
                if (cost >= best) continue;
                best = cost; gait = g; st = e0; lp = el; sp = es; tau = t; li = k; distance = total2;
            }
            // Also reached when every Plan returned float.MaxValue, meaning no candidate was
            // found.
            if (st == null)
            {
                Status = "原地调整";
                if (alignFinalYaw) yield return Turn(finalYaw, target);
                Busy = false;
                yield break;
            }
            // 步幅按路线米数和动作里走出的米数之比算，再做夹持。
            stride = Mathf.Clamp(total / s / Mathf.Max(.05f, distance), minStride, maxStride);
            // 短距离用小步子（缩步）：步幅小于 1 时动作片段跟着放慢——
            // 否则同一枚动作帧里脚却被硬顶到更近的落点，看着就像平地滑步。
            float rate = stride < 1f ? Mathf.Lerp(1f, .8f, Mathf.InverseLerp(1f, minStride, stride)) : 1f;
            LastPlan = $"路线 {total:F2} m（{path.Count - 1} 段），{gait.id} 起步/循环走到 {tau:F2}s，停步第 {li} 圈，步幅 ×{stride:F2}，节奏 ×{rate:F2}，代价 {best:F2}";
            // 到达时沿路线最后一段的朝向。
            float arriveYaw = YawTo(path[path.Count - 1] - path[Mathf.Max(0, path.Count - 2)]);
            bool turnAfter = alignFinalYaw && Mathf.Abs(Mathf.DeltaAngle(arriveYaw, finalYaw)) > finalTurnAbove;
            // If the final angle is within finalTurnAbove, the stop clip lands facing finalYaw.
            // Otherwise it lands along the route and Turn handles the rest afterward.
            float stopYaw = alignFinalYaw && !turnAfter ? finalYaw : arriveYaw;

            // Steer is attached before the first clip, so the start clip's root motion is already
            // scaled and steered.
            steering = true; steerYaw = true; player.steer = this;
            Status = "起步";
            MotionPlayer.Track startTrack = player.Play(st, .25f, false, rate);
            MotionPlayer.Track walkTrack = startTrack;
            // 下一个动作从走法的"迈第一步"那一刻切进。
            if (tau <= st.length - .15f)
            {
                while (startTrack.playable.IsValid() && startTrack.ClipTime < tau) yield return null;
            }
            else
            {
                while (startTrack.playable.IsValid() && startTrack.ClipTime < st.length - .15f) yield return null;
                // For example, with a start length of 1.0 and tau 1.4, the switch happens at 0.85
                // and the loop then runs for 0.55 s.
                float tSwitch = startTrack.ClipTime;
                float loopStart = gait.StartToLoopTime(tSwitch);
                Status = "走";
                MotionPlayer.Track loopTrack = player.Play(lp, .15f, true, rate, loopStart);
                walkTrack = loopTrack;
                // 在循环里走到规划的时刻。
                float need = tau - tSwitch;
                while (loopTrack.playable.IsValid() && (loopTrack.ClipTime - loopStart) < need) yield return null;
            }

            // 停步从当前走法时刻对应的位置接上，再多走规划的圈数。
            float lt = walkTrack == startTrack ? gait.StartToLoopTime(startTrack.ClipTime)
                                               : walkTrack.ClipTime % gait.cycle;
            // For example, LoopToStopTime 0.4 with li 1 and cycle 1.1 gives 1.5, capped 0.1 s
            // before the stop clip ends.
            float tStop = gait.LoopToStopTime(lt) + li * gait.cycle;
            tStop = Mathf.Min(tStop, sp.length - .1f);
            Status = "停步";
            // 停步不放大步幅。
            if (stride > 1f) stride = 1f;
            MotionPlayer.Track stopTrack = player.PlayTo(sp.id, target, stopYaw, .25f, true, rate, tStop);
            // 停步播完为止；离终点不远时不再沿路线转向。
            while (stopTrack != null && stopTrack.playable.IsValid() && stopTrack.Remaining > .02f)
            {
                // Heading and lateral correction stop in the route's last 0.4 m.
                steerYaw = RemainingAlong(transform.position) > .4f;
                yield return null;
            }
            steering = false;
            if (player.steer == (MotionPlayer.ISteer)this) player.steer = null;
            if (turnAfter) { Status = "转向目标"; yield return Turn(finalYaw, target); }
            Status = ""; Busy = false;
        }

        /// <summary>
        /// 就地转身：按方向差选 90 或 180 度的转身动作，转到 yaw 并落到 pos。
        /// 差得很少就不转。
        /// </summary>
        public IEnumerator Turn(float yaw, Vector3 pos)
        {
            float delta = Mathf.DeltaAngle(transform.eulerAngles.y, yaw);
            if (Mathf.Abs(delta) < 4f && Vector3.Distance(transform.position, pos) < .02f) yield break;
            string clip = Mathf.Abs(delta) > 135f
                ? (delta < 0f ? turnLeft180 : turnRight180)
                : (delta < 0f ? turnLeft90 : turnRight90);
            if (Mathf.Abs(delta) < 4f) clip = null;
            if (clip == null) yield break;
            // Waits only until 0.25 s remain, leaving that tail to overlap whatever plays next.
            MotionPlayer.Track t = player.PlayTo(clip, new Vector3(pos.x, transform.position.y, pos.z), yaw, .25f);
            while (t != null && t.playable.IsValid() && t.Remaining > .25f) yield return null;
        }

        /// <summary>
        /// 在一种走法里挑从起步切进循环的时刻和停步前多走的圈数，返回代价（越小越好）。
        /// </summary>
        private float Plan(Gait g, MotionEntry st, MotionEntry lp, MotionEntry sp, float distance,
            out float bestTau, out int bestK, out float bestTotal)
        {
            // These defaults are returned with cost float.MaxValue when no candidate qualifies.
            bestTau = .3f; bestK = 0; bestTotal = distance;
            float best = float.MaxValue;
            // loopPer is the loop clip's path length over one cycle, so it is a speed in metres
            // per second.
            float startLen = st.length, pathLast = st.PathLengthFrom(0), loopPer =
                lp.PathLengthFrom(0) / Mathf.Max(.001f, g.cycle);
            // tau is scanned in 1/60 s steps, from 0.2 s up to the start length plus 8 loop
            // cycles.
            for (float t = startLen + 8 * g.cycle, tau = .2f; tau <= t; tau += 1f / 60f)
            {
                float startDist, startSpeed, loopStart;
                if (tau <= startLen - .15f) { startDist = pathLast - st.PathLengthFrom(tau); startSpeed = Speed(st, tau); loopStart = g.StartToLoopTime(tau); }
                else
                {
                    // Past the start clip's last 0.15 s, distance grows at the loop speed for the
                    // extra time.
                    startDist = pathLast - st.PathLengthFrom(startLen - .15f) + (tau - (startLen - .15f)) * loopPer;
                    startSpeed = loopPer; loopStart = g.StartToLoopTime(tau);
                }
                // For a 2 m walk, the scan ends once the start distance exceeds 2.8 m.
                if (startDist > distance * 1.3f + .2f) break;
                // Tries 0 to 3 extra loop cycles before the stop, and stops early once the stop
                // time enters the stop clip's last 0.15 s.
                for (int k = 0; k < 4; k++)
                {
                    float tStop = g.LoopToStopTime(loopStart) + k * g.cycle;
                    if (tStop > sp.length - .15f) break;
                    float total = startDist + sp.PathLengthFrom(tStop);
                    if (total < .02f) continue;
                    float ratio = distance / total, stopSpeed = Speed(sp, tStop);
                    // The log term weighs stretching and shrinking alike: ratio 2 and ratio 0.5
                    // both cost 2.77. Ratio 1.1 costs 0.38. A speed jump between leaving the walk
                    // and entering the stop is weighted by 6.
                    float cost = Mathf.Abs(Mathf.Log(ratio)) * 4f + Mathf.Abs(startSpeed - stopSpeed) * 6f;
                    // A ratio outside the stride limits adds at least 10.
                    if (ratio < minStride || ratio > maxStride) cost += 10f + Mathf.Abs(Mathf.Log(ratio)) * 10f;
                    if (cost >= best) continue;
                    best = cost; bestTau = tau; bestK = k; bestTotal = total;
                }
            }
            return best;
        }
        private static float Speed(MotionEntry e, float t)
        {
            // Average speed over a ±0.1 s window clipped to the clip, using the x and y of PathAt.
            // Returns 0 if the window is under 1 ms.
            float t0 = Mathf.Max(0, t - .1f), t1 = Mathf.Min(e.length, t + .1f);
            if (t1 - t0 < .001f) return 0;
            Vector3 a = e.PathAt(t0), b = e.PathAt(t1);
            return new Vector2(b.x - a.x, b.y - a.y).magnitude / (t1 - t0);
        }

        public void Steer(MotionPlayer p, ref Vector3 newPos, ref float newYaw, Vector3 dp, float dyaw, float dt)
        {
            if (!steering || path.Count < 2 || dt <= 0) return;
            // 动画本身几乎不动（原地转身那一截、停步那一截）就少转、少往回拉。
            float baseRun = Mathf.Clamp01(dp.magnitude / dt / .35f);
            // 步幅不是 1 时把动画位移按比例放大/缩小。
            if (Mathf.Abs(stride - 1f) > .001f) newPos += dp * (stride - 1f);
            Project(newPos, out float along, out Vector3 closest);
            float remaining = cum[cum.Count - 1] - along;
            if (steerYaw && remaining > .15f)
            {
                Vector3 want = PointAlong(along + lookahead) - newPos; want.y = 0;
                if (want.sqrMagnitude > .01f)
                    newYaw += Mathf.Clamp(Mathf.DeltaAngle(newYaw, YawTo(want)) * Mathf.Clamp01(dt * 5f),
                                          -maxTurnRate * dt, maxTurnRate * dt) * Mathf.Max(baseRun, .2f);
                Vector3 err = closest - newPos; err.y = 0;
                // The pull toward the closest route point is capped at lateralSpeed × dt ×
                // baseRun.
                newPos += Vector3.ClampMagnitude(err, lateralSpeed * dt * baseRun);
            }
        }

        // ---------- 路线 ----------

        private void BuildCum()
        {
            cum.Clear(); cum.Add(0);
            for (int i = 1; i < path.Count; i++) cum.Add(cum[i - 1] + Flat(path[i] - path[i - 1]).magnitude);
        }
        private Vector3 PointAlong(float d)
        {
            // Distances before the start or past the end are clamped to the route's ends. A
            // zero-length segment returns its end point.
            if (path.Count == 0) return transform.position;
            if (d <= 0) return path[0];
            for (int i = 1; i < path.Count; i++)
                if (d <= cum[i])
                {
                    float seg = cum[i] - cum[i - 1];
                    return Vector3.Lerp(path[i - 1], path[i], seg > 1e-5f ? (d - cum[i - 1]) / seg : 1);
                }
            return path[path.Count - 1];
        }
        /// <summary>
        /// Finds the closest point on the polyline in the xz plane, keeping the earlier segment on
        /// a tie. It needs a non-empty path because it reads path[0] first.
        /// </summary>
        private void Project(Vector3 p, out float along, out Vector3 closest)
        {
            along = 0; closest = path[0]; float best = float.MaxValue;
            for (int i = 1; i < path.Count; i++)
            {
                Vector3 a = path[i - 1], b = path[i]; Vector3 ab = Flat(b - a);
                float l2 = ab.sqrMagnitude;
                float u = l2 > 1e-8f ? Mathf.Clamp01(Vector3.Dot(Flat(p - a), ab) / l2) : 0;
                Vector3 q = a + (b - a) * u;
                float d = Flat(p - q).sqrMagnitude;
                if (d < best) { best = d; closest = q; along = cum[i - 1] + Mathf.Sqrt(l2) * u; }
            }
        }
        private float RemainingAlong(Vector3 p)
        {
            if (path.Count < 2) return 0;
            Project(p, out float along, out _);
            return cum[cum.Count - 1] - along;
        }
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);
        /// <summary>
        /// +z is 0°, and +x is 90°.
        /// </summary>
        private static float YawTo(Vector3 v) => Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;
    }
}
