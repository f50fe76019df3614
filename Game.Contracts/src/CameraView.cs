using UnityEngine;

namespace Game.Contracts
{
    // Cross-cutting camera rules, read by Presentation.CameraFollow. The rule: don't block Entity,
    // but don't flatten the 3D Room; the player can still override by orbiting.
    public static class CameraView
    {
        // Walking between points concludes behind the wall: the area that would be blocked backs off,
        // not by orbiting but by slowly easing it behind while Entity walks. Hidden ends when she arrives.
        public static bool Hiding;
        /// <summary>
        /// Hiding and Hidden are plain static fields, so a write from any system is seen by every
        /// reader at once.
        /// </summary>
        public static bool Hidden;
        /// <summary>
        /// Starts as an empty string rather than null, so readers can compare it without a null
        /// check.
        /// </summary>
        public static string ShotId = "";   // Contemplation: each rest spot has angles, number keys and wheel are 预设视角
    }

    // 人物走位：start 为起步或结束，from → to
    public struct CharacterTransit
    {
        public bool start;
        public Vector3 from;
        public Vector3 to;
        public bool more;
    }
}
