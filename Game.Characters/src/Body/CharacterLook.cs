/*
 * Pushes lighting and shadow values to the mesh and skinned mesh renderers under this object
 * through one reused MaterialPropertyBlock. Renderers whose own node or any ancestor is named with
 * the Prop_ prefix are skipped. Apply runs at Start, then again from LateUpdate whenever a hash of
 * the inspector values differs from the hash stored after the last apply. Renderers with a
 * material whose name contains "Face" take the face shadow values instead of the general strength.
 */
using UnityEngine;

namespace Game.Characters.Body
{
    // 角色材质参数：光照上限、阴影接收与强度；脸部材质单独设置阴影参数。
    // 道具（名称以 Prop_ 开头的节点及其子节点）不动。
    public sealed class CharacterLook : MonoBehaviour
    {
        static readonly int LightMaxId = Shader.PropertyToID("_LightMaxLimit");
        static readonly int ReceiveId  = Shader.PropertyToID("_ShadowReceive");
        static readonly int StrengthId = Shader.PropertyToID("_ShadowStrength");
        static readonly int UseShadowId  = Shader.PropertyToID("_UseShadow");
        static readonly int BlurId       = Shader.PropertyToID("_ShadowBlur");
        static readonly int BorderId     = Shader.PropertyToID("_ShadowBorder");
        static readonly int ColorId      = Shader.PropertyToID("_ShadowColor");

        [Range(0.5f, 1f)] public float lightMax = 0.85f;   // 光照上限
        [Range(0f, 1f)]   public float receiveShadows = 1f;
        [Range(0f, 1f)]   public float shadowStrength = 0.7f;

        [Header("脸")]
        public bool faceShadow = true;                     // 面部启用单独的阴影参数
        [Range(0f, 1f)] public float faceShadowStrength = 0.45f;
        [Range(0f, 1f)] public float faceShadowBlur = 0.6f;
        [Range(0f, 1f)] public float faceShadowBorder = 0.45f;
        public Color faceShadowColor = new Color(0.95f, 0.82f, 0.83f, 1f);

        private Renderer[] renderers;
        private MaterialPropertyBlock mpb;
        private int appliedHash;

        void Start() => Apply();
        void LateUpdate()
        {
            if (Hash() != appliedHash) Apply();
        }
        /// <summary>
        /// Folds every tunable field into one int with multiply-by-31 steps, so a change to any of
        /// them almost always changes the result and lets LateUpdate trigger Apply.
        /// </summary>
        int Hash() => ((((((lightMax.GetHashCode() * 31 + receiveShadows.GetHashCode()) * 31 + shadowStrength.GetHashCode())
            * 31 + faceShadow.GetHashCode()) * 31 + faceShadowStrength.GetHashCode()) * 31 + faceShadowBlur.GetHashCode())
            * 31 + faceShadowBorder.GetHashCode()) * 31 + faceShadowColor.GetHashCode();

        public void Apply()
        {
            // The renderer list is gathered once, inactive children included, so renderers added
            // later are not reached.
            if (renderers == null) renderers = GetComponentsInChildren<Renderer>(true);
            mpb ??= new MaterialPropertyBlock();
            foreach (var r in renderers)
            {
                if (!r || (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer))) continue;
                if (IsProp(r.transform)) continue;
                // The block is shared across renderers, so clearing stops face values from the
                // previous renderer leaking into this one.
                mpb.Clear();
                mpb.SetFloat(LightMaxId, lightMax);
                mpb.SetFloat(ReceiveId, receiveShadows);
                // With faceShadow off, a face renderer gets only light max and receive, keeping
                // its material's own shadow values.
                if (HasFace(r))
                {
                    // 脸不用通用阴影强度，改用面部阴影参数
                    if (faceShadow)
                    {
                        mpb.SetFloat(UseShadowId, 1f);
                        mpb.SetFloat(StrengthId, faceShadowStrength);
                        mpb.SetFloat(BlurId, faceShadowBlur);
                        mpb.SetFloat(BorderId, faceShadowBorder);
                        mpb.SetColor(ColorId, faceShadowColor);
                    }
                }
                else mpb.SetFloat(StrengthId, shadowStrength);
                r.SetPropertyBlock(mpb);
            }
            // Storing the hash here keeps LateUpdate from reapplying until a value changes.
            appliedHash = Hash();
        }

        static bool HasFace(Renderer r)
        {
            // Any one matching slot marks the whole renderer as a face; the name match is
            // case-sensitive.
            foreach (var m in r.sharedMaterials)
                if (m && m.name.Contains("Face")) return true;
            return false;
        }

        static bool IsProp(Transform t)
        {
            for (; t != null; t = t.parent)
                if (t.name.StartsWith("Prop_")) return true;
            return false;
        }
    }
}
