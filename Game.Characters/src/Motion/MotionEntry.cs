/*
 * Describes one motion-library clip with its analysed root displacement, hip heights and tags, and
 * answers time queries against the sampled body path and hip track. Each query turns a time into a
 * fraction of length, scales it to a sample index and interpolates between the two neighbouring
 * samples. PathLengthFrom lazily builds a cumulative distance table over rootPath and reuses it
 * until the sample count changes.
 */
using System;
using UnityEngine;

namespace Game.Characters.Motion
{
    /// <summary>
    /// 动作库里的一条：一个动作文件 + 播放信息 + 分析出来的身体位移、臀部高度和标签。
    /// </summary>
    [Serializable]
    public class MotionEntry
    {
        public string id;
        public AnimationClip clip;
        [Tooltip("来源：KA（KAWAII 100）、MC（MoCap Central 坐姿包）、MX（Mixamo）")]
        public string source;
        [Tooltip("分组，例如 SitChairTable / Sleep / Locomotion")]
        public string group;
        public MotionRole role;
        public float length;
        public bool loop;

        public MotionPose startPose;
        public MotionPose endPose;

        // 根运动
        [Tooltip("身体（根）在这段动作里的位移，米，相对开始时的朝向：x 右 / z 前")]
        public Vector3 rootDelta;
        [Tooltip("身体转了多少度（正 = 向右）")]
        public float yawDelta;
        [Tooltip("开始 / 结束时臀部离脚底的高度 ÷ 站立时的高度")]
        public float startHips, endHips;
        [Tooltip("开始 / 结束时躯干偏离竖直的角度（度）")]
        public float startTorso, endTorso;
        [Tooltip("水平位移烘在姿势里（原地播放，不产生根运动）。停留类循环动作是 true，走路循环和过渡是 false")]
        public bool inPlace;
        [Tooltip("坐好 / 躺好时的臀部高度（米，比例 1）；0 = 站着的动作")]
        public float restHips;

        [Tooltip("人工标签：eat、study、phone、sleep、cook …")]
        public string[] tags = new string[0];
        [Tooltip("分析时发现的问题（空 = 正常）")]
        public string issues = "";

        /// <summary>
        /// Filled lazily by PathLengthFrom and rebuilt whenever its length no longer matches
        /// rootPath.
        /// </summary>
        [NonSerialized] private float[] cumLen;   // 轨迹各采样点的累计里程
        [Tooltip("身体轨迹采样（均匀时间，含首尾）：x 右 / y 前（米，比例 1，开始朝向坐标系）/ z 累计转向（度）")]
        public Vector3[] rootPath = new Vector3[0];
        [Tooltip("臀部高度采样（米，比例 1，30 Hz，只有含坐 / 躺姿势的动作才有）")]
        public float[] hipsPath = new float[0];

        /// <summary>t 秒时的臀部高度（循环动作按循环取；没有采样 = -1）</summary>
        public float HipsAt(float t)
        {
            if (hipsPath == null || hipsPath.Length < 2) return -1;
            // Looping clips wrap t by length plus a tiny margin, so t equal to length maps to
            // fraction 1 rather than back to 0.
            float f = length > 0.0001f ? Mathf.Repeat(t, length + 0.0001f) / length : 0f;
            // Non-looping clips clamp t into the clip instead; a near-zero length reads the last
            // sample.
            if (!loop) f = length > 0.0001f ? Mathf.Clamp01(t / length) : 1f;
            float rel = Mathf.Clamp01(f) * (hipsPath.Length - 1);
            // Capping the index at Length-2 keeps i+1 in range when the fraction is exactly 1;
            // e.g. 31 samples at f=1 gives rel 30, i 29, weight 1, which is the last sample.
            int i = Mathf.Min((int)rel, hipsPath.Length - 2);
            return Mathf.Lerp(hipsPath[i], hipsPath[i + 1], rel - i);
        }

        /// <summary>t 秒时身体在轨迹上的位置（x 右 / y 前 / z 累计转向）；
        /// 没有轨迹采样就按总位移线性插值。</summary>
        public Vector3 PathAt(float t)
        {
            float f = length > 0.0001f ? Mathf.Clamp01(t / length) : 1f;
            // Without samples the path is a scaled straight rootDelta; rootDelta.z (forward) goes
            // into y to match rootPath's x/y/turn layout.
            if (rootPath == null || rootPath.Length < 2)
                return new Vector3(rootDelta.x * f, rootDelta.z * f, yawDelta * f);
            float rel = f * (rootPath.Length - 1);
            int i = Mathf.Min((int)rel, rootPath.Length - 2);
            return Vector3.Lerp(rootPath[i], rootPath[i + 1], rel - i);
        }

        /// <summary>从 t 秒到结束，身体沿轨迹还要走多远（米）</summary>
        public float PathLengthFrom(float t)
        {
            if (rootPath == null || rootPath.Length < 2)
                return new Vector2(rootDelta.x, rootDelta.z).magnitude * Mathf.Clamp01(1f - t / Mathf.Max(0.0001f, length));
            // Distances use only x and y, the horizontal right/forward components, ignoring the
            // accumulated turn stored in z.
            if (cumLen == null || cumLen.Length != rootPath.Length)
            {
                cumLen = new float[rootPath.Length];
                for (int i = 1; i < rootPath.Length; i++)
                    cumLen[i] = cumLen[i - 1] + new Vector2(
                        rootPath[i].x - rootPath[i - 1].x,
                        rootPath[i].y - rootPath[i - 1].y).magnitude;
            }
            float f = length > 0.0001f ? Mathf.Clamp01(t / length) : 1f;
            float rel = f * (rootPath.Length - 1);
            int j = Mathf.Min((int)rel, rootPath.Length - 2);
            float at = Mathf.Lerp(cumLen[j], cumLen[j + 1], rel - j);
            // Remaining distance is the total length minus the interpolated distance already
            // covered at t.
            return cumLen[cumLen.Length - 1] - at;
        }
    }
}
