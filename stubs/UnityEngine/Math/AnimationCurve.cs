// Stand-in for UnityEngine (not Unity's code): only what the project calls.
using System;

namespace UnityEngine
{
    [Serializable]
    public partial struct Keyframe
    {
        public float time, value;

        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    /// <summary>Keeps its keys (the project only hands curves to rendering).</summary>
    [Serializable]
    public partial class AnimationCurve
    {
        readonly Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys) { m_Keys = keys; }
    }
}
