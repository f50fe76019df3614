using System;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>Baked timeline of Room_Day_Cycle. Everything rendered is lerped
/// between two consecutive keys; nothing between keys is invented.</summary>
public sealed class StudyDayCycleData : ScriptableObject
{
    [Serializable]
    public class Key
    {
        public string name;
        /// <summary>
        /// Keys form segments in array order, each to the next, so they should be listed by
        /// ascending hour; the last wraps to the first.
        /// </summary>
        public float hour;            // 0-24
        // If non-empty the key's bake is another key's, looked up by name.
        public string copyOf;
        public Texture2D lightColor, lightDir;
        /// <summary>
        /// Laid out probe, then channel, then coefficient: index = probe*27 + channel*9 + k. The
        /// length must be 27 times the scene's probe count, or the SH is not written.
        /// </summary>
        public float[] sh;                              // 27 baked L2 coefficients per probe, linear RGB
        /// <summary>
        /// Indexed like the cycle's probes array.
        /// </summary>
        public Texture[] reflections;                   // one per reflection probe
        public Vector2 sun;                             // sun rotation, x and y
        public float sunIntensity, windowIntensity, areaIntensity;
        public Color sunColor = Color.white, windowColor = Color.white, areaColor = Color.white;
        public bool lamps;
        public Color skyTint = new(0.5f, 0.5f, 0.5f);   // mid-gray = identity
        public float skyExposure = 1f;
        public float fill = 1f;                         // wall + contact multiplier
        public float air = 1f;
        public float haze = 1f;                         // window haze density multiplier
        public float postExposure;                      // Color Adjustments offset, EV
        public float neon;                              // 0..1, cubed for the lamp emission
    }

    /// <summary>A lamp body whose _EmissionColor is read from the material on every
    /// rendered frame, so the live copy has to belong to the cycle.</summary>
    [Serializable]
    public class Emissive
    {
        /// <summary>
        /// Rows share an index with the runtime instances; a row without a day material is skipped.
        /// </summary>
        public Material day;          // the shared asset that needs an instance
        public Color dayColor;        // what it already is in the daylight bake
        public Color night;           // the night colour
        public Texture nightMap;      // night emission map, swapped in
    }

    public Key[] keys;
    public Emissive[] emissive;
}
