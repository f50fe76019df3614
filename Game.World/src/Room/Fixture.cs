/*
 * Moves a furniture part between closed and open, either by turning it about its local vertical
 * axis (hinge, in degrees) or by shifting it along a local axis (slide, in metres), always
 * relative to a captured base pose. A builder calls Setup, the part registers with Fixtures while
 * enabled, and Start drives it to its rest value. Drive jumps at once and cancels any motion.
 * MoveTo only sets a target, which Update approaches at the given speed or the settle speed.
 * AmountAt turns a world point into the same units.
 */
using Game.Contracts;
using UnityEngine;

namespace Game.World.Room
{
    /// <summary>
    /// 可开闭的家具部件（视觉层）：门（铰链）、书架格子（滑轨）、抽屉…
    /// </summary>
    public sealed class Fixture : MonoBehaviour, IFixture
    {
        public enum Kind { Hinge, Slide }

        [SerializeField] string id = "";
        public Kind kind;
        [Tooltip("滑轨方向（本地坐标）")] public Vector3 axis = Vector3.right;
        [Tooltip("允许范围：铰链是度，滑轨是米")] public Vector2 range = new Vector2(0f, 100f);
        [Tooltip("平时的状态")] public float rest;
        [Tooltip("自动回到平时状态的速度（每秒），0 = 不自动回去")] public float settleSpeed;
        [Tooltip("手要抓的地方")] public Transform handle;

        public string Id => id;
        public float Amount => amount;
        public Vector2 Range => range;
        public float Rest => rest;
        public Transform Handle => handle;

        /// <summary>搭建器搭完结构后调一次：把部件接进系统。</summary>
        public void Setup(string fixtureId, Kind k, Vector3 slideAxis, Vector2 r, float restAmount, Transform handleTransform)
        {
            id = fixtureId;
            kind = k;
            axis = slideAxis;
            range = r;
            rest = restAmount;
            handle = handleTransform;
        }

        Vector3 basePos;
        Quaternion baseRot;
        bool captured;
        float amount;       // 度（铰链）/ 米（滑轨）
        float target;
        bool settling;
        float moveSpeed = -1f;   // > 0 时用它，不用平时的回弹速度

        /// <summary>
        /// Runs at most once, so every later Apply offsets from the same baseline. Drive and
        /// AmountAt also call it, which covers use before Awake.
        /// </summary>
        void Capture()        // 取"基线"：当前位置就是开关的零点（第一次用的时候定下来）
        {
            if (captured) return;
            basePos = transform.localPosition;
            baseRot = transform.localRotation;
            captured = true;
        }

        void Awake() => Capture();
        void OnEnable() => Fixtures.Register(this);
        void OnDisable() => Fixtures.Unregister(this);
        void Start() => Drive(rest);

        /// <summary>直接给值（玩家手动时用：松手就停在那儿）。</summary>
        public void Drive(float a)
        {
            Capture();
            settling = false;
            // Clamped to range. With range (0, 100), Drive(130) leaves a hinge at 100 degrees.
            amount = Mathf.Clamp(a, range.x, range.y);
            Apply();
        }

        /// <summary>驱动一步：目标值 + 速度（speed ≤ 0 = 用平时的回弹速度）。</summary>
        public void MoveTo(float a) => MoveTo(a, -1f);
        public void MoveTo(float a, float speed)
        {
            target = Mathf.Clamp(a, range.x, range.y);
            moveSpeed = speed;
            settling = true;
        }

        void Update()
        {
            float speed = moveSpeed > 0f ? moveSpeed : settleSpeed;
            // Nothing moves when no target is pending or when the chosen speed is zero. With
            // settleSpeed 0, a plain MoveTo(a) only records the target.
            if (!settling || speed <= 0f) return;
            // MoveTowards never overshoots. At speed 90 with 0.02 s frames, a hinge gains at most
            // 1.8 degrees per frame.
            amount = Mathf.MoveTowards(amount, target, speed * Time.deltaTime);
            Apply();
            // Settling stops inside a 0.0001 tolerance, so Update stops reapplying the transform.
            if (Mathf.Abs(amount - target) < 0.0001f) settling = false;
        }

        void Apply()
        {
            // Both branches compose with the captured base rotation, so the motion follows the
            // part's first orientation, not its current one.
            if (kind == Kind.Hinge)
                transform.localRotation = baseRot * Quaternion.Euler(0f, amount, 0f);   // 竖直轴转一个角度
            else
                transform.localPosition = basePos + baseRot * axis.normalized * amount; // 基座系里沿 axis 移动
        }

        /// <summary>点 p（世界坐标）落在这个部件活动方向上是哪个值。</summary>
        public float AmountAt(Vector3 p)
        {
            Capture();
            var parent = transform.parent;
            if (kind == Kind.Slide)
            {
                // The slide axis is taken into world space through the parent's rotation. The
                // result is p projected onto that axis from the world origin, not from the base
                // position.
                var dir = (parent ? parent.rotation : Quaternion.identity) * (baseRot * axis.normalized);
                return Vector3.Dot(p, dir);
            }
            var v = p - transform.position; v.y = 0f;          // 铰链绕竖直轴转：角度从 +z 起算
            // Atan2(x, z) gives 0 along +z and 90 toward +x, in the range -180 to 180, measured in
            // world axes.
            return Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;
        }
    }
}
