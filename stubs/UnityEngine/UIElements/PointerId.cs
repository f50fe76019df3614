// Stand-in for UnityEngine (not Unity's code): only what the project calls.
namespace UnityEngine.UIElements
{
    public static partial class PointerId
    {
        public const int mousePointerId = 0;
    }
}
