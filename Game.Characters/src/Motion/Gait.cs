/*
 * Holds one walking gait's start, loop and stop clip names, the loop cycle length and the time
 * offsets that map a moment in one clip to the matching pose in the next, wrapping by the cycle.
 */
using System;
using UnityEngine;

namespace Game.Characters.Motion
{
    /// <summary>
    /// 一套走路的起步 + 循环 + 停步动作，以及它们之间的时间对应。
    /// </summary>
    [Serializable]
    public class Gait
    {
        public string id;
        public string start;
        public string loop;
        public string stop;
        [Tooltip("循环一圈的时长（秒）")]
        public float cycle;
        [Tooltip("起步 t 秒时，姿势和循环的 (t + startToLoop) mod cycle 秒相同")]
        public float startToLoop;
        [Tooltip("循环 l 秒时，姿势和停步的 (l + loopToStop) mod cycle 秒相同")]
        public float loopToStop;
        [Tooltip("起步里从这一秒开始是匀速走（之前在加速）")]
        public float startSteady;
        [Tooltip("停步里到这一秒为止是匀速走（之后在减速）")]
        public float stopSteady;
        [Tooltip("姿势匹配的平均误差（米，诊断用）")]
        public float matchError;

        /// <summary>
        /// Wraps into [0, m) even for negative a, e.g. Mod(-0.5, 2) = 1.5; with a cycle of zero or
        /// less, a is returned unchanged.
        /// </summary>
        static float Mod(float a, float m) => m > 0 ? ((a % m) + m) % m : a;
        public float StartToLoopTime(float t) => Mod(t + startToLoop, cycle);
        public float LoopToStopTime(float l) => Mod(l + loopToStop, cycle);
    }
}
