/*
 * Poses a motion clip can belong to, and the role a clip plays, such as loop, one-shot or
 * transition.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace Game.Characters.Motion
{
    public enum MotionPose
    {
        Unknown,
        Stand,
        SitChair,
        SitFloor,
        Lie
    }

    public enum MotionRole
    {
        Loop,
        OneShot,
        Enter,
        Exit,
        Transition,
        Locomotion
    }
}
