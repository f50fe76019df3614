// Stand-in for UnityEngine (not Unity's code): only what the project calls.
namespace UnityEngine
{
    public sealed partial class MaterialPropertyBlock
    {
        public Texture GetTexture(int nameID) => values.TryGetValue(nameID, out var v) ? v as Texture : null;
    }
}
