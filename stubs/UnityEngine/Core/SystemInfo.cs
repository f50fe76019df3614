// Stand-in for UnityEngine (not Unity's code): only what the project calls.
using System.Globalization;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static partial class SystemInfo
    {
        /// <summary>No graphics device: the stand-in renders nothing.</summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    public partial struct Quaternion
    {
        public string ToString(string format) => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2}, {3})",
            x.ToString(format, CultureInfo.InvariantCulture), y.ToString(format, CultureInfo.InvariantCulture), z.ToString(format, CultureInfo.InvariantCulture), w.ToString(format, CultureInfo.InvariantCulture));
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4 }
}
