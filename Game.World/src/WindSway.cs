using UnityEngine;

namespace Game.World
{
    /// <summary>
    /// 挂在风铃的摆饰上（分叉底座 / 扇贝 / 小叶子），RoomWind 会给它下面所有的网格都套上风的摆动。
    /// 给植物用的摆动在 RoomWind.Scan 里自动套，不用挂这个。
    /// </summary>
    public sealed class WindSway : MonoBehaviour
    {
        /// <summary>
        /// When set, the mesh is anchored at its top instead of its bottom.
        /// </summary>
        public bool hanging;
        /// <summary>
        /// Share of the height, from the anchored end, that stays still.
        /// </summary>
        [Range(0f, 1f)] public float baseFraction = 0.4f;
        [Tooltip("最上面晃多少（米）")] public float strength = 0.012f;
        [Tooltip("叶子 / 花瓣的小抖动（米）")] public float flutter = 0.0015f;
    }
}
