using System;
using UnityEngine;

namespace Game.Characters.Body
{
    /// <summary>
    /// 身体 IK：别的组件设下的手 / 脚目标和视线，在 Animator 的 IK 阶段按权重淡入淡出。
    /// BeforeIK 在同一个 IK 阶段、目标生效之前触发：订阅者在里面设的目标当帧就用上。
    /// </summary>
    [RequireComponent(typeof(Animator))]
    public sealed class BodyIK : MonoBehaviour
    {
        /// <summary>IK 阶段开始、目标写进 Animator 之前（可以读 GetIKPosition / bodyPosition）。</summary>
        public event Action<Animator> BeforeIK;

        [Tooltip("视线：身体 / 头 / 眼睛各跟多少")]
        public float lookBody = 0.15f, lookHead = 0.7f, lookEyes = 1f;
        [Tooltip("视线转角的限制（0 = 不限，1 = 不转）")]
        [Range(0f, 1f)] public float lookClamp = 0.6f;
        [Tooltip("视线淡入 / 淡出（秒）")]
        public float lookFade = 0.5f;

        /// <summary>
        /// One goal per AvatarIKGoal. A Transform target is followed in position and rotation; a
        /// point goal only in position. Weight moves toward goalWeight at speed per second.
        /// </summary>
        private sealed class Goal
        {
            public Transform target;
            public Vector3 point;
            public float weight, goalWeight, speed = 1e6f;
        }

        private readonly Goal[] goals = { new Goal(), new Goal(), new Goal(), new Goal() };
        private Animator anim;
        private Transform lookTarget;
        private Vector3 lookPoint;
        private float lookWeight, lookGoal;

        private void Awake() => anim = GetComponent<Animator>();

        /// <summary>手 / 脚跟着一个物体（位置和朝向），fade 秒淡到 weight。</summary>
        public void Reach(AvatarIKGoal goal, Transform target, float weight, float fade)
        {
            Goal g = goals[(int)goal];
            g.target = target;
            if (target) g.point = target.position;
            Aim(g, weight, fade);
        }

        /// <summary>手 / 脚伸到一个世界坐标点（只管位置），fade 秒淡到 weight。</summary>
        public void ReachPoint(AvatarIKGoal goal, Vector3 pos, float weight, float fade)
        {
            Goal g = goals[(int)goal];
            g.target = null;
            g.point = pos;
            Aim(g, weight, fade);
        }

        /// <summary>放开：fade 秒淡回动画本来的姿势。</summary>
        public void Release(AvatarIKGoal goal, float fade) => Aim(goals[(int)goal], 0f, fade);

        /// <summary>这只手 / 脚正被 Reach 拉着一个物体（别的系统别去抢）。</summary>
        public bool HandOnTarget(AvatarIKGoal goal)
        {
            Goal g = goals[(int)goal];
            return g.target && g.goalWeight > 0f;
        }

        public void LookAt(Transform target) { lookTarget = target; if (target) lookPoint = target.position; lookGoal = 1f; }
        public void LookAt(Vector3 point) { lookTarget = null; lookPoint = point; lookGoal = 1f; }
        public void LookOff() => lookGoal = 0f;

        /// <summary>
        /// After a teleport: weights jump to where they are heading and the feet drop their goals,
        /// so nothing is dragged over from the old place.
        /// </summary>
        public void Replant()
        {
            goals[(int)AvatarIKGoal.LeftFoot].goalWeight = goals[(int)AvatarIKGoal.LeftFoot].weight = 0f;
            goals[(int)AvatarIKGoal.RightFoot].goalWeight = goals[(int)AvatarIKGoal.RightFoot].weight = 0f;
            foreach (Goal g in goals) g.weight = g.goalWeight;
            lookWeight = lookGoal;
        }

        /// <summary>HUD 用：哪些目标在用、权重多少。</summary>
        public string Describe()
        {
            string s = "";
            for (int i = 0; i < goals.Length; i++)
                if (goals[i].weight > 0.001f || goals[i].goalWeight > 0f)
                    s += $" {(AvatarIKGoal)i} {goals[i].weight:0.0}";
            if (lookWeight > 0.001f || lookGoal > 0f) s += $" 看 {lookWeight:0.0}";
            return s.Length > 0 ? "IK" + s : "IK -";
        }

        private static void Aim(Goal g, float weight, float fade)
        {
            g.goalWeight = Mathf.Clamp01(weight);
            // A fade of 0.0001 (the per-frame callers) snaps at once.
            g.speed = fade <= 0.0001f ? 1e6f : 1f / fade;
        }

        private void OnAnimatorIK(int layerIndex)
        {
            // Goals are the same for every layer; they are written on the base layer only.
            if (layerIndex != 0 || !anim) return;
            BeforeIK?.Invoke(anim);
            float dt = Time.deltaTime;
            for (int i = 0; i < goals.Length; i++)
            {
                Goal g = goals[i];
                var goal = (AvatarIKGoal)i;
                g.weight = Mathf.MoveTowards(g.weight, g.goalWeight, g.speed * dt);
                // A destroyed target leaves the goal at its last position.
                if (g.target) g.point = g.target.position;
                if (g.weight <= 0f)
                {
                    anim.SetIKPositionWeight(goal, 0f);
                    anim.SetIKRotationWeight(goal, 0f);
                    continue;
                }
                anim.SetIKPosition(goal, g.point);
                anim.SetIKPositionWeight(goal, g.weight);
                if (g.target) anim.SetIKRotation(goal, g.target.rotation);
                anim.SetIKRotationWeight(goal, g.target ? g.weight : 0f);
            }

            lookWeight = Mathf.MoveTowards(lookWeight, lookGoal, dt / Mathf.Max(0.0001f, lookFade));
            if (lookTarget) lookPoint = lookTarget.position;
            anim.SetLookAtWeight(lookWeight, lookBody, lookHead, lookEyes, lookClamp);
            if (lookWeight > 0f) anim.SetLookAtPosition(lookPoint);
        }
    }
}
