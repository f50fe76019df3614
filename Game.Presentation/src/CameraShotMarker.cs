/*
 * Marks a scene position as a candidate camera shot and converts it into a CameraDirector.Shot
 * that carries its current transform and auto-selection settings. In the editor it draws the view
 * frustum and, when zoneRadius is positive, the zone circle.
 */
using UnityEngine;

namespace Game.Presentation
{
    /// <summary>一个机位 = 自动运镜时候选的一个角色视角。
    /// 挂了 Camera 组件就直接用它的视野角；自动挑选时看 weight、focusShot、zone。
    /// 在场景里能看到它的视野范围（金色线框）。</summary>
    [DisallowMultipleComponent]
    public sealed class CameraShotMarker : MonoBehaviour
    {
        public string id = "desktop";
        public string label = "桌上";
        [Tooltip("没有 Camera 组件时用的视角大小")] public float fov = 55;
        [Tooltip("景深光圈（越小越虚）")] public float aperture = 2;
        [Tooltip("对焦 / 看向的距离（米）：镜头看向 前方 × 这个距离 的点")] public float lookDistance = 0.8f;
        [Tooltip("自动模式挑中的权重（0 = 只能手动选）")] public float weight = 1.6f;
        [Tooltip("番茄钟专注时优先")] public bool focusShot = true;
        [Tooltip("她在这个范围里时自动模式优先选（中心，米）")] public Vector3 zoneCenter = new(0.55f, 0, 0.77f);
        [Tooltip("范围半径（米，0 = 不限）")] public float zoneRadius = 0.45f;
        [Tooltip("只在她在范围里时才会被自动选中（比如只在她坐在书桌前时）")] public bool onlyInZone = true;
        [Tooltip("近景：推近和手持晃动减弱")] public bool close = true;
        [Tooltip("排在第几个（-1 = 放在最后）")] public int order = 3;

        /// <summary>
        /// An attached Camera's field of view overrides the fov field for both the shot and the
        /// gizmo.
        /// </summary>
        public float Fov => TryGetComponent<Camera>(out var c) ? c.fieldOfView : fov;

        /// <summary>转成一个 Shot（带上这个机位对象的当前位置）。</summary>
        public CameraDirector.Shot ToShot() => new()
        {
            id = id,
            label = label,
            position = transform.position,
            lookAt = transform.position + transform.forward * Mathf.Max(0.2f, lookDistance),
            fov = Fov,
            aperture = aperture,
            weight = weight,
            focusShot = focusShot,
            zoneCenter = zoneCenter,
            zoneRadius = zoneRadius,
            onlyInZone = onlyInZone,
            close = close,
        };

        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(1f, 0.75f, 0.4f, 0.9f);
            Gizmos.matrix = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);
            // The matrix puts the frustum in the marker's local space. Its far plane sits at the
            // look distance, with the same 0.2 m floor the shot uses for its look-at point.
            Gizmos.DrawFrustum(Vector3.zero, Fov, Mathf.Max(0.2f, lookDistance), 0.05f, 16f / 9f);
            Gizmos.matrix = Matrix4x4.identity;
            if (zoneRadius > 0)
            {
                Gizmos.color = new Color(1f, 0.75f, 0.4f, 0.35f);
                // The matrix was reset first, so the zone is drawn in world coordinates, flattened
                // just above the floor at y = 0.02.
                Gizmos.DrawWireSphere(new Vector3(zoneCenter.x, 0.02f, zoneCenter.z), zoneRadius);
            }
        }
    }
}
