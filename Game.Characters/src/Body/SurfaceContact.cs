/*
 * Each late frame, this finds the lowest point of the character's body while they lie or sit on a
 * listed interaction point, and nudges a height offset until that point rests on the surface. The
 * lying and sitting cases measure different bones. Each bone position is lowered by a radius that
 * scales with the character's height. The offset is eased toward the target while measuring, and
 * decays toward zero otherwise. It is written to actor.Motion.extraHeight every frame, and
 * DefaultExecutionOrder(970) places this LateUpdate after scripts with a lower order.
 */
using UnityEngine;

namespace Game.Characters.Body
{
    /// <summary>
    /// 身体最低点贴着场所点的面。
    ///
    /// 躺在 lieOn 的场所点上时，量躯干、大腿、小腿和上臂的最低点；
    /// 坐在 sitOn 的场所点上时，只量臀部和大腿（小腿从床边垂下去，不算）。
    /// 最低点和面（场所点高度 + seatHeight - sink）的差平滑地加到 extraHeight 上，
    /// 最多修正 maxFix；不在这些场所点上或正在走动时，修正慢慢归零。
    /// </summary>
    [DefaultExecutionOrder(970)]
    public sealed class SurfaceContact : MonoBehaviour
    {
        [Tooltip("在这些场所点上躺着时贴床垫")] public string[] lieOn = { "Bed_Lie" };
        [Tooltip("在这些场所点上坐着时，臀部和大腿压在床垫上（小腿从床边垂下去，不算）")]
        public string[] sitOn = { "Bed_SitEdge" };
        [Tooltip("床垫被压下去一点（米）：身体最低点比床垫面低这么多算刚好贴着")]
        public float sink = 0.01f;
        [Tooltip("最多修正多少（米）")] public float maxFix = 0.35f;
        [Tooltip("跟上的快慢（秒）")] public float smooth = 0.20f;

        /// <summary>
        /// Read-only view of the offset that was last written to extraHeight.
        /// </summary>
        public float Extra => extra;
        /// <summary>
        /// Missing bones are skipped by the null check in Lowest, so rigs without UpperChest still
        /// work.
        /// </summary>
        static readonly HumanBodyBones[] Torso =
        {
            HumanBodyBones.Hips, HumanBodyBones.Chest, HumanBodyBones.UpperChest, HumanBodyBones.Spine
        };

        /// <summary>
        /// Half-thicknesses in metres at a lossy scale of 1.26, which gives s = 1; Lowest and
        /// LowestSitting multiply them by s.
        /// </summary>
        const float TorsoR = 0.075f;
        const float ThighR = 0.055f;
        const float ShinR = 0.04f;
        const float ShoulderR = 0.05f;

        CharacterActor actor;
        Animator anim;
        float extra;

        void Awake() { actor = GetComponent<CharacterActor>(); }

        void LateUpdate()
        {
            if (!actor) return;
            // The Animator is fetched from the actor lazily and kept once found; until then the
            // frame is skipped without touching extraHeight.
            if (!anim) anim = actor.Animator;
            if (!anim || actor.Motion == null) return;
            float dt = Time.deltaTime;
            float target = 0f;
            bool measured = false;
            bool lying = System.Array.IndexOf(lieOn, actor.Place) >= 0;
            // Lying wins: a place listed in both arrays is treated as lying and uses the full-body
            // measurement.
            bool seated = !lying && System.Array.IndexOf(sitOn, actor.Place) >= 0;
            // While walking or not seated, nothing is measured, so the offset falls through to the
            // decay branch below.
            if (actor.Seated && (lying || seated) && !actor.Walk.Busy)
            {
                var ip = Game.Contracts.InteractionPoint.Find(actor.Place);
                // A seatHeight of zero or less means there is no surface to press on, so the
                // offset decays.
                if (ip && ip.seatHeight > 0f)
                {
                    float contact = ip.Position.y + ip.seatHeight;
                    float low = lying ? Lowest() : LowestSitting();
                    if (!float.IsNaN(low))
                    {
                        measured = true;
                        // The bones already carry the current offset, so the gap is added to it.
                        // Example: extra 0.05, contact 0.50, sink 0.01, low 0.46 gives a gap of
                        // 0.03 and a target of 0.08, then a clamp to ±maxFix.
                        target = Mathf.Clamp(extra + (contact - sink - low), -maxFix, maxFix);
                    }
                }
            }
            // The Lerp factor depends only on elapsed time, so the result is frame-rate
            // independent; at 60 fps with smooth 0.2 it is about 0.08 per frame. The decay speed
            // is |extra|/0.4 m/s with a floor of 0.125 m/s, so 0.2 starts falling at 0.5 m/s.
            extra = measured ? Mathf.Lerp(extra, target, 1f - Mathf.Exp(-dt / Mathf.Max(0.01f, smooth)))
                             : Mathf.MoveTowards(extra, 0f, dt / 0.4f * Mathf.Max(0.05f, Mathf.Abs(extra)));
            actor.Motion.extraHeight = extra;
        }

        float Lowest()
        {
            // The 0.1 floor keeps the radii from collapsing on a tiny or zero-scaled character.
            float s = Mathf.Max(0.1f, anim.transform.lossyScale.y / 1.26f);  // 骨骼按身高长粗，半径跟着放
            float low = float.PositiveInfinity;
            foreach (var h in Torso)
            {
                var t = anim.GetBoneTransform(h);
                if (t) low = Mathf.Min(low, t.position.y - TorsoR * s);
            }
            Mid(HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, ThighR * s, ref low);
            Mid(HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, ThighR * s, ref low);
            Mid(HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, ShinR * s, ref low);
            Mid(HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, ShinR * s, ref low);
            var lu = anim.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            if (lu) low = Mathf.Min(low, lu.position.y - ShoulderR * s);
            var ru = anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
            if (ru) low = Mathf.Min(low, ru.position.y - ShoulderR * s);
            // If no bone was found, low stays infinite; NaN tells LateUpdate to skip measuring.
            return float.IsInfinity(low) ? float.NaN : low;
        }

        /// <summary>坐着时只量臀部和大腿（大腿根到膝盖的 0.4 处），小腿从床边垂下去不算。</summary>
        float LowestSitting()
        {
            float s = Mathf.Max(0.1f, anim.transform.lossyScale.y / 1.26f);
            float low = float.PositiveInfinity;
            var hips = anim.GetBoneTransform(HumanBodyBones.Hips);
            if (hips) low = Mathf.Min(low, hips.position.y - TorsoR * s);
            var legs = new (HumanBodyBones root, HumanBodyBones knee)[] {
                (HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg),
                (HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg) };
            foreach (var (root, knee) in legs)
            {
                var r = anim.GetBoneTransform(root);
                var k = anim.GetBoneTransform(knee);
                // Sampling 0.4 of the way from hip to knee keeps the point on the part of the
                // thigh that rests on the mattress edge.
                if (r && k) low = Mathf.Min(low, Mathf.Lerp(r.position.y, k.position.y, 0.4f) - ThighR * s);
            }
            return float.IsInfinity(low) ? float.NaN : low;
        }

        static void Low(Transform t, float r, ref float low)
        {
            if (t) low = Mathf.Min(low, t.position.y - r);
        }

        /// <summary>腿是长圆柱：只点端点会漏掉中段，低着地的姿势里膝盖凸出来反而被抬起来。</summary>
        void Mid(HumanBodyBones a, HumanBodyBones b, float r, ref float low)
        {
            var ta = anim.GetBoneTransform(a);
            var tb = anim.GetBoneTransform(b);
            if (!ta || !tb) return;
            // The midpoint catches a sagging thigh or shin lying lower than either joint.
            low = Mathf.Min(low, Mathf.Lerp(ta.position.y, tb.position.y, 0.5f) - r);
            // Bone b is the lower joint of the segment, so the knee or ankle end is also checked,
            // with a slightly smaller radius.
            low = Mathf.Min(low, tb.position.y - r * 0.9f);   // 膝盖那一头也要留胶囊的余量
        }
    }
}
