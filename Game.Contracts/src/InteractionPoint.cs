/*
 * A scene component marking a spot where the character stands, sits or lies, with an approach
 * offset and a seat height given in its local space. Enabled points join a static list and leave
 * it when disabled, so Find and FindByTag only see live points and search newest first. The list
 * is cleared at startup, and editor gizmos colour each point by its kind.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Game.Contracts
{
    // 交互点：挂在通道下的一个子 Frame 上，用来描述「这个点是做什么的」。
    [DisallowMultipleComponent]
    public sealed class InteractionPoint : MonoBehaviour
    {
        [Tooltip("稳定的 id，活动数据用它找点（例如 Desk_Sit、Fridge、Bed_Lie）")]
        public string id = "";
        [Tooltip("显示名")]
        public string label = "";
        [Tooltip("用途标签，活动按标签找点（例如 desk、eat、cook、fridge、bed、window、door）")]
        public string[] tags = new string[0];

        public PointKind kind;

        [Tooltip("她先走到这里（相对本点的局部位置），再开始坐 / 躺")]
        public Vector3 approach;
        [Tooltip("坐 / 躺时臀部或身体应落在的高度（相对本点，米）。站立点为 0")]
        public float seatHeight = 0f;

        // 本点所在的通道（父物体）
        public Transform Anchor => transform.parent;

        // 本体的世界位置 / 朝向。
        public Vector3 Position => transform.position;
        public float Yaw => transform.eulerAngles.y;
        /// <summary>
        /// approach is local, so it turns and scales with the point; for example, an unscaled (0,
        /// 0, -0.5) sits half a metre behind the point along its own forward axis.
        /// </summary>
        public Vector3 ApproachPosition => transform.TransformPoint(approach);

        // 把一个相对本点的局部坐标转成世界坐标（坐 / 躺在这里）。
        public Vector3 ToWorld(Vector3 local) => transform.TransformPoint(local);

        public bool HasTag(string tag)
        {
            if (tags == null) return false;
            // Uses an exact, case-sensitive match; a null tags array counts as having no tags.
            foreach (var t in tags) if (t == tag) return true;
            return false;
        }

        // 注册表随 Domain Reload 清空；活动数据（activities.json）在别处，这里只管点本身。
        static readonly List<InteractionPoint> all = new List<InteractionPoint>();
        public static IReadOnlyList<InteractionPoint> All => all;

        public static InteractionPoint Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Scanning from the end returns the most recently enabled point when two points share
            // an id.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var p = all[i];
                // The bool check skips points that were destroyed but are still listed, and
                // isActiveAndEnabled also rejects points sitting under an inactive object.
                if (p && p.id == id && p.isActiveAndEnabled) return p;
            }
            return null;
        }

        public static InteractionPoint FindByTag(string tag)
        {
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var p = all[i];
                if (p && p.isActiveAndEnabled && p.HasTag(tag)) return p;
            }
            return null;
        }

        void OnEnable() { if (!all.Contains(this)) all.Add(this); }
        void OnDisable() { all.Remove(this); }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => all.Clear();

        void OnDrawGizmos()
        {
            Gizmos.color = kind == PointKind.Sit ? new Color(1f, 0.6f, 0.2f)
                         : kind == PointKind.Lie ? new Color(0.4f, 0.6f, 1f)
                         : new Color(0.4f, 1f, 0.5f);
            Vector3 p = transform.position + Vector3.up * 0.02f;
            Gizmos.DrawWireSphere(p, 0.12f);
            Gizmos.DrawLine(p, p + transform.forward * 0.4f);              // 朝向
            Gizmos.DrawLine(p, p + Vector3.up * 1.5f);
            // The approach line is drawn only when the offset is non-zero, because a zero offset
            // is the point itself.
            if (approach != Vector3.zero) Gizmos.DrawLine(p, ApproachPosition);   // 走位
        }

        [Tooltip("接触（坐垫凹陷、接触阴影）作用在这些渲染器上：坐垫、靠背、床垫")]
        public Renderer[] surfaces = new Renderer[0];
    }
}
