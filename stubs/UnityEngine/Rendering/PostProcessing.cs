// Stand-in for UnityEngine.Rendering(.Universal) (not Unity's code): only what the project calls.
// Post-processing is plain: the overrides keep their values, nothing is drawn.
using System;

namespace UnityEngine.Rendering
{
    public partial class Volume
    {
        public float priority { get; set; }
    }

    [Serializable] public partial class IntParameter : VolumeParameter<int> { public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { } }
    [Serializable] public partial class ClampedIntParameter : IntParameter { public int min, max; public ClampedIntParameter(int value, int min, int max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; } public override int value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); } }
}

namespace UnityEngine.Rendering.Universal
{
    public enum DepthOfFieldMode { Off = 0, Bokeh = 2 }
    public enum MotionBlurQuality { Low = 0, Medium = 1 }
    public enum FilmGrainLookup { Thin1 = 0 }

    [Serializable] public sealed partial class DepthOfFieldModeParameter : VolumeParameter<DepthOfFieldMode> { public DepthOfFieldModeParameter(DepthOfFieldMode value, bool overrideState = false) : base(value, overrideState) { } }
    [Serializable] public sealed partial class MotionBlurQualityParameter : VolumeParameter<MotionBlurQuality> { public MotionBlurQualityParameter(MotionBlurQuality value, bool overrideState = false) : base(value, overrideState) { } }
    [Serializable] public sealed partial class FilmGrainLookupParameter : VolumeParameter<FilmGrainLookup> { public FilmGrainLookupParameter(FilmGrainLookup value, bool overrideState = false) : base(value, overrideState) { } }

    public sealed partial class DepthOfField
    {
        public DepthOfFieldModeParameter mode = new DepthOfFieldModeParameter(DepthOfFieldMode.Off);
        public ClampedFloatParameter focalLength = new ClampedFloatParameter(50f, 1f, 300f);
        public ClampedFloatParameter aperture = new ClampedFloatParameter(5.6f, 1f, 32f);
        public ClampedIntParameter bladeCount = new ClampedIntParameter(5, 3, 9);
    }

    public sealed partial class MotionBlur : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public MotionBlurQualityParameter quality = new MotionBlurQualityParameter(MotionBlurQuality.Low);
    }

    public sealed partial class ChromaticAberration : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed partial class FilmGrain : VolumeComponent
    {
        public FilmGrainLookupParameter type = new FilmGrainLookupParameter(FilmGrainLookup.Thin1);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter response = new ClampedFloatParameter(0.8f, 0f, 1f);
    }
}
