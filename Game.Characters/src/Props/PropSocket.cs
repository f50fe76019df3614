/*
 * Attaches props to a humanoid character's bones and keeps held props posed in the hands. Attach
 * pins a prop rigidly to a bone, while Hold and HoldBoth parent it to a hand bone and let
 * LateUpdate recompute its pose each frame from a palm frame built from the wrist and finger
 * bones, blending in over blendTime. Each prop is tracked by a caller-chosen key whose first
 * registration records the original parent, pose and scale, which Place, Release and Return use to
 * put it back. World scale is kept across reparenting by dividing by the parent's world scale.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Game.Characters.Props
{
    /// <summary>
    /// 挂在角色上、用来拿道具的插座：找到骨骼、把道具挂上去或托在手心里，
    /// 记得住道具原来挂在哪儿，放手时能放回去。
    /// </summary>
    [RequireComponent(typeof(Animator))]
    public sealed class PropSocket : MonoBehaviour
    {
        /// <summary>从上一个位置平滑到新位置用的时间（秒）——刚拿起、换拿法时用，不会生硬地"啪"一下跳过去。
        /// 0 = 立刻。</summary>
        [Tooltip("刚拿起 / 换拿法时，道具平滑过去用的时间（秒）")]
        public float blendTime = 0.25f;
        readonly Dictionary<string, Held> held = new Dictionary<string, Held>();
        Animator anim;

        /// <summary>拿在手里的东西：它从哪儿来（放回用），以及现在按什么方式拿（每件自己带着，各拿各的）。</summary>
        sealed class Held
        {
            public Transform prop, homeParent;
            public Vector3 homePos, homeScale;
            public Quaternion homeRot;
            /// <summary>
            /// right picks the hand, both marks a two-hand carry, and gripped makes LateUpdate
            /// re-pose the prop each frame.
            /// </summary>
            public bool right, both, gripped, upright;
            public Vector3 gripPos, gripEuler, grasp;   // 手心帧里的偏移 + 物体局部空间里的着力点
            public Vector3 fromPos;                      // 平滑用：从哪儿过来
            public Quaternion fromRot;
            public float since = -1f;                    // 平滑开始的时刻；负数 = 不平滑
        }

        void Awake() => anim = GetComponent<Animator>();

        public Transform Bone(HumanBodyBones b) => anim ? anim.GetBoneTransform(b) : null;

        // localPos 按骨骼的世界缩放换成局部坐标。
        public void Attach(string key, Transform prop, HumanBodyBones bone, Vector3 localPos, Vector3 localEuler)
        {
            Transform b = Bone(bone);
            if (!b || !prop) return;
            // gripped false keeps LateUpdate from posing it, so only the bone's animation moves
            // the prop.
            Remember(key, prop, bone == HumanBodyBones.RightHand).gripped = false;
            // 挂上骨骼后世界缩放会被父链缩放叠乘，挂载前记住，
            // 局部缩放按骨骼当前世界缩放反算回来。
            Vector3 wantScale = prop.lossyScale;
            prop.SetParent(b, false);
            // Only the x component of the bone's world scale converts localPos into bone-local
            // units.
            prop.localPosition = localPos / Mathf.Max(0.0001f, b.lossyScale.x);
            prop.localRotation = Quaternion.Euler(localEuler);
            KeepScale(prop, b, wantScale);
        }

        /// <summary>这只手此刻的手心姿态：origin = 手腕和中指根的中点（大致掌心），
        /// rot 的前方 = 手腕→中指根，上方 = 掌心法向（由食指根→小指根这条横线叉乘得出，左手取反）。</summary>
        public bool HandFrame(bool right, out Vector3 origin, out Quaternion rot)
        {
            origin = Vector3.zero; rot = Quaternion.identity;
            Transform wr = Bone(right ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand);
            Transform ic = Bone(right ? HumanBodyBones.RightIndexProximal : HumanBodyBones.LeftIndexProximal);
            Transform mc = Bone(right ? HumanBodyBones.RightMiddleProximal : HumanBodyBones.LeftMiddleProximal);
            Transform lc = Bone(right ? HumanBodyBones.RightLittleProximal : HumanBodyBones.LeftLittleProximal);
            if (!wr || !ic || !mc || !lc) return false;
            // LateRotation's forward comes from 'up' (wrist toward middle knuckle), and the palm
            // normal fn becomes its up axis.
            Vector3 up = (mc.position - wr.position).normalized;
            Vector3 lat = (ic.position - lc.position).normalized;
            // The cross order flips for the left hand so fn points out of the palm on both hands.
            Vector3 fn = right ? Vector3.Cross(up, lat) : Vector3.Cross(lat, up);
            // A finger line parallel to the wrist line gives no normal; the frame is refused and
            // callers skip posing for this frame.
            if (fn.sqrMagnitude < 0.000001f) return false;
            origin = (wr.position + mc.position) * 0.5f;
            rot = Quaternion.LookRotation(up, fn.normalized);
            return true;
        }

        /// <summary>单手拿着。gripPos / gripEuler：手心帧里的偏移和朝向；
        /// grasp：物体哪一点该落到那里（物体局部坐标）；
        /// upright = true 时把朝向压平到水平面，物体保持竖直。</summary>
        public void Hold(string key, Transform prop, bool right, Vector3 gripPos, Vector3 gripEuler,
                          Vector3 grasp, bool upright = false)
        {
            if (!prop) return;
            Transform b = Bone(right ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand);
            if (!b) return;
            Held h = Remember(key, prop, right);
            h.both = false;
            h.gripPos = gripPos; h.gripEuler = gripEuler; h.grasp = grasp; h.upright = upright;
            Begin(h, b);
        }

        /// <summary>双手托着，挂在右手骨上，位置取两个手心的中点。
        /// offset：在双手朝向里相对中点的偏移；upright：两手连线压到水平面上、物体保持竖直。</summary>
        public void HoldBoth(string key, Transform prop, Vector3 offset, bool upright = true)
        {
            if (!prop) return;
            Transform b = Bone(HumanBodyBones.RightHand);
            if (!b) return;
            Held h = Remember(key, prop, true);
            h.both = true; h.gripPos = offset; h.upright = upright;   // 只有这两个用：中点偏移 / 竖直
            Begin(h, b);
        }

        void Begin(Held h, Transform bone)
        {
            // Blending starts from the prop's current world pose, so holding an already held prop
            // again blends from the old grip to the new one.
            h.fromPos = h.prop.position; h.fromRot = h.prop.rotation;   // 从现在站的地方过去，不"啪"一下跳
            h.since = Time.time; h.gripped = true;
            // 挂到手骨时世界缩放会被骨骼链叠乘，改回原始
            Vector3 wantScale = h.prop.lossyScale;
            // worldPositionStays keeps the prop from jumping before Pose runs.
            h.prop.SetParent(bone, true);
            KeepScale(h.prop, bone, wantScale);
            // Posed at once; since was just set, k is 0 and the prop stays at its starting pose
            // this frame.
            Pose(h);
        }

        /// <summary>动画之后每帧把拿着的东西摆到手上。</summary>
        void LateUpdate()
        {
            // Runs after the Animator has written the bones, so the hand frames match this frame's
            // animation.
            foreach (Held h in held.Values)
                if (h.gripped && h.prop) Pose(h);
        }

        /// <summary>按现在的托法算这件东西应当到哪儿（双手/单手/竖直）</summary>
        bool Target(Held h, out Vector3 pos, out Quaternion rot)
        {
            pos = Vector3.zero; rot = Quaternion.identity;
            if (h.both)   // 双手：位置取两个手心的中点，
            {             // 朝向由两手连线撑开。
                if (!HandFrame(true, out Vector3 rightPalm, out _)
                    || !HandFrame(false, out Vector3 leftPalm, out _)) return false;
                // The axis runs from the left palm to the right palm; upright flattens it so
                // uneven hands do not tilt the prop.
                Vector3 axis = rightPalm - leftPalm;
                if (h.upright) axis.y = 0f;
                // Falls back to the character's right direction when the palms coincide or, when
                // upright, line up vertically.
                if (axis.sqrMagnitude < 0.000001f) axis = base.transform.right;
                // x is horizontal and perpendicular to the hand line, and becomes the prop's
                // forward.
                Vector3 x = Vector3.Cross(axis.normalized, Vector3.up);
                rot = Quaternion.LookRotation(x.normalized,
                    h.upright ? Vector3.up : Vector3.Cross(x, axis).normalized);
                pos = (rightPalm + leftPalm) * 0.5f + rot * h.gripPos;
                return true;
            }
            if (!HandFrame(h.right, out Vector3 o, out Quaternion r)) return false;
            Vector3 point = o + r * h.gripPos;
            rot = r * Quaternion.Euler(h.gripEuler);
            if (h.upright)
            {
                // Upright keeps only the heading: forward is flattened, and if it is nearly
                // vertical (flat length under 0.2) the up axis is tried, then the character's
                // forward.
                Vector3 f = Flat(rot * Vector3.forward);
                if (f.sqrMagnitude < 0.04f) f = Flat(rot * Vector3.up);
                if (f.sqrMagnitude < 0.04f) f = Flat(base.transform.forward);
                rot = Quaternion.LookRotation(f.normalized, Vector3.up);
            }
            // Subtracting the rotated grasp puts the object's grasp point, not its pivot, on the
            // grip point.
            pos = point - rot * h.grasp;
            return true;
        }

        void Pose(Held h)
        {
            if (!Target(h, out Vector3 pos, out Quaternion rot)) return;
            if (h.since >= 0)   // 刚换了拿法 / 刚拿起：朝这个定位平滑过去
            {
                // SmoothStep eases in and out; with blendTime 0.25, 0.125 s after the start the
                // raw and eased values are both 0.5.
                float k = blendTime > 0 ? Mathf.Clamp01((Time.time - h.since) / blendTime) : 1f;
                k = Mathf.SmoothStep(0f, 1f, k);
                pos = Vector3.Lerp(h.fromPos, pos, k);
                rot = Quaternion.Slerp(h.fromRot, rot, k);
                // Once the blend completes, since returns to -1 and later frames skip blending.
                if (k >= 1f) h.since = -1f;
            }
            h.prop.SetPositionAndRotation(pos, rot);
        }

        /// <summary>这只手此刻手心帧里某个偏移点的世界位置</summary>
        public bool GripPoint(bool right, Vector3 gripPos, out Vector3 world)
        {
            world = Vector3.zero;
            if (!HandFrame(right, out Vector3 o, out Quaternion r)) return false;
            world = o + r * gripPos;
            return true;
        }

        /// <summary>放到世界里的一个位置，不再拿着（回到原来的父节点，缩放还原）。</summary>
        public void Place(string key, Vector3 pos, Quaternion rot)
        {
            if (!held.TryGetValue(key, out Held h) || !h.prop) return;
            // Goes back to the parent recorded at first pickup; dropping the key means a later
            // Hold records fresh home data.
            h.prop.SetParent(h.homeParent, true);
            h.prop.SetPositionAndRotation(pos, rot);
            h.prop.localScale = h.homeScale;
            held.Remove(key);
        }

        /// <summary>从手上取下，但不摆回原位——留在原地交给别人接着拿。</summary>
        public Transform Release(string key)
        {
            if (!held.TryGetValue(key, out Held h)) return null;
            held.Remove(key);
            // The entry is removed first, so a destroyed prop only drops its entry.
            if (h.prop) { h.prop.SetParent(h.homeParent, true); h.prop.localScale = h.homeScale; }
            return h.prop;
        }

        /// <summary>取下并放回拿起前的位置（要落在别处就用 Place）。</summary>
        public void Return(string key)
        {
            if (!held.TryGetValue(key, out Held h)) return;
            if (h.prop) { h.prop.SetParent(h.homeParent, true); h.prop.SetPositionAndRotation(h.homePos, h.homeRot); h.prop.localScale = h.homeScale; }
            held.Remove(key);
        }

        public bool Holds(string key) => held.ContainsKey(key);
        public bool InRight(string key) => held.TryGetValue(key, out Held h) && (h.right || h.both);
        /// <summary>这只手此刻有没有拿着东西</summary>
        public bool HandBusy(bool right)
        {
            foreach (Held h in held.Values)
                if ((h.right == right || h.both) && h.prop) return true;
            return false;
        }
        /// <summary>是不是双手托着的那件东西</summary>
        public bool InBoth(string key) => held.TryGetValue(key, out Held h) && h.both;
        /// <summary>拿着的那些东西的 key</summary>
        public IEnumerable<string> HeldKeys => held.Keys;
        /// <summary>拿着的那些东西本身</summary>
        public IEnumerable<Transform> HeldTransforms
        {
            get { foreach (Held h in held.Values) if (h.prop) yield return h.prop; }
        }

        Held Remember(string key, Transform prop, bool right)
        {
            // Home data is captured only when the key is new, so re-gripping keeps the original
            // home rather than the hand pose.
            if (!held.TryGetValue(key, out Held h))
                held[key] = h = new Held
                {
                    prop = prop, homeParent = prop.parent,
                    homePos = prop.position, homeRot = prop.rotation, homeScale = prop.localScale
                };
            // The hand flag is refreshed on every call, even for an existing key.
            h.right = right;
            return h;
        }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>按父节点的世界缩放改 prop.localScale，让它的世界缩放等于 worldScale</summary>
        static void KeepScale(Transform prop, Transform parent, Vector3 worldScale)
        {
            Vector3 ps = parent.lossyScale;
            // Per-axis division; e.g. world scale 1 under a bone with world scale 0.01 gives local
            // scale 100.
            prop.localScale = new Vector3(worldScale.x / ps.x, worldScale.y / ps.y, worldScale.z / ps.z);
        }
    }
}
