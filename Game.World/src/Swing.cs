/*
 * Rocks an object around its rest rotation using RoomWind's static wind values. Two sine waves
 * plus a gust bias tilt it about the horizontal axis perpendicular to the wind, and a slower wave
 * tilts it along the wind. Both tilts grow near an active fan. The rest pose is captured in Start
 * and restored on disable.
 */
using UnityEngine;

namespace Game.World
{
    /// <summary>
    /// 风铃图标轻轻摆。跟着 RoomWind 的大小走；电扇近了摆得更猛。
    /// </summary>
    public sealed class Swing : MonoBehaviour
    {
        [Tooltip("平时摆多少度")] public float degrees = 2.5f;
        [Tooltip("摆的快慢（越大越快；长绳慢、短绳快）")] public float speed = 1.6f;
        Quaternion rest;
        float phase;

        void Start()
        {
            rest = transform.localRotation;
            // A random phase keeps several swinging objects out of step.
            phase = Random.value * 10f;
        }

        void Update()
        {
            float t = RoomWind.Clock;
            // near is 1 at the fan and falls linearly to 0 at FanRadius. At 0.9 m from a fan with
            // radius 1.8, near is 0.5 and w = Strength * 2.25.
            float near = RoomWind.FanRadius > 0f ? Mathf.Clamp01(1f - Vector3.Distance(transform.position, RoomWind.FanPos) / RoomWind.FanRadius) : 0f;
            float w = RoomWind.Strength * (1f + 2.5f * near);   // 电扇近了就摆得更猛
            // With weights 0.7 and 0.3, the oscillation is at most degrees * w. The gust term
            // pushes the same way without oscillating.
            float a = (Mathf.Sin(t * speed + phase) * 0.7f + Mathf.Sin(t * speed * 1.63f + phase * 2f) * 0.3f) * degrees * w
                    + RoomWind.Gust * degrees * 0.8f;
            float c = Mathf.Sin(t * speed * 0.71f + phase * 1.3f) * degrees * 0.45f * w;
            Vector3 dir = RoomWind.Direction;
            // The wind direction turned 90 degrees in the horizontal plane, converted into the
            // parent's space because localRotation is expressed there.
            Vector3 axisZ = transform.parent ? transform.parent.InverseTransformDirection(new Vector3(-dir.z, 0f, dir.x)) : new Vector3(-dir.z, 0f, dir.x);
            Vector3 axisX = transform.parent ? transform.parent.InverseTransformDirection(dir) : dir;
            transform.localRotation = Quaternion.AngleAxis(a, axisZ) * Quaternion.AngleAxis(c, axisX) * rest;
        }

        void OnDisable()
        {
            // rest is still default if Start has not run, so nothing is restored in that case.
            if (rest != default) transform.localRotation = rest;
        }
    }
}
