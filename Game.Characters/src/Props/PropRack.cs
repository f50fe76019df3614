/*
 * Builds primitive-based props from a PropBook, parents them under this component and tracks which
 * book spot each prop occupies. Build tears everything down and rebuilds, placing each prop at its
 * home spot and disabling same-named scene renderers it replaces. PutAt, Taken and Show change
 * placement and visibility, and the query methods read the book through Book. Restyle swaps a
 * prop's first part for a Resources mesh and material, remembering the original look so it can be
 * restored. Generated materials are cached statically by their parameters and cleared on subsystem
 * registration.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Game.Characters.Props
{
    /// <summary>
    /// 程序化摆出的道具：按 PropBook 里每件东西的零件拼出来，摆到书里的位置（Spot）上。
    ///
    /// 它们放在哪里：
    /// 每一件东西都标着自己的 home 位置；PutAt 不给位置时就放回 home——这就是"回原位"。
    /// 还可以暂时拿走（Taken）、显示/隐藏、换成别的真模型外形（Restyle）。
    /// </summary>
    public sealed class PropRack : MonoBehaviour
    {
        /// <summary>
        /// Set by whichever instance was enabled last; cleared on disable only if it still points
        /// at this one, so disabling an older instance leaves a newer one in place.
        /// </summary>
        public static PropRack Current { get; private set; }
        void OnEnable() => Current = this;
        void OnDisable() { if (Current == this) Current = null; }
        readonly Dictionary<string, Transform> objects = new Dictionary<string, Transform>();
        readonly Dictionary<string, string> at = new Dictionary<string, string>();     // id → 现在在哪个位置（空 = 不在场上）
        readonly Dictionary<string, int> partCount = new Dictionary<string, int>();    // id → 零件数（换外形只留第一个零件时用）
        readonly Dictionary<string, Look> original = new Dictionary<string, Look>();    // id → 原来长什么样（换回去用）
        readonly Dictionary<string, string> looks = new Dictionary<string, string>();   // id → 现在用的真模型名（"" = 原来的）
        struct Look { public Mesh mesh; public Material mat; public Vector3 pos, scale; public Quaternion rot; }


        /// <summary>按本书摆出所有的东西。已有的会被换掉。</summary>
        public void Build(PropBook book)
        {
            // Book is assigned before the early return, so Build(null) removes all props and
            // leaves Book null.
            Book = book;
            // The old roots are destroyed before the dictionaries are cleared, because this loop
            // reads objects.
            foreach (Transform t in objects.Values) if (t) Destroy(t.gameObject);
            objects.Clear(); at.Clear(); partCount.Clear();
            looks.Clear(); original.Clear();
            if (!book) return;
            foreach (var p in book.props)
            {
                if (p == null || string.IsNullOrEmpty(p.id)) continue;
                Transform root = new GameObject("Prop_" + p.id).transform;
                root.SetParent(transform, false);
                foreach (var part in p.parts) MakePart(root, part);
                objects[p.id] = root;
                partCount[p.id] = p.parts.Count;
                // Placed through PutAt so the home spot's position, yaw and hidden flag all apply
                // from the start.
                PutAt(p.id, p.home);
                // 替掉场景里原来那件：按名字把原来的物体藏起来
                if (!string.IsNullOrEmpty(p.replaces)) HideScenery(p.replaces);
            }
        }

        static void HideScenery(string name)
        {
            // Scans every Renderer in the loaded scenes and matches by exact GameObject name.
            foreach (var r in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (r.name != name) continue;
                if (r.GetComponentInParent<PropRack>()) continue;   // 我们自己摆的不藏
                if (r.GetComponentInParent<Animator>()) continue;   // 角色身体上的不藏
                r.enabled = false;               // 只关显示，占位还在
            }
        }

        // ---------------- 查询 ----------------

        public PropBook Book { get; private set; }

        public Transform Get(string id) => id != null && objects.TryGetValue(id, out var t) ? t : null;
        public PropBook.Prop Def(string id) => Book ? Book.FindProp(id) : null;
        public PropBook.Spot Spot(string id) => Book ? Book.FindSpot(id) : null;
        /// <summary>
        /// Gives an empty string for an unknown prop or one that is on no spot, unlike PropAt,
        /// which gives null.
        /// </summary>
        public string SpotOf(string id) => id != null && at.TryGetValue(id, out var s) ? s : "";

        /// <summary>某个位置上现在放着哪件东西（没有 = null）。</summary>
        public string PropAt(string spot)
        {
            // Linear search; if several props record the same spot, the first one in dictionary
            // enumeration is returned.
            foreach (var kv in at)
                if (kv.Value == spot) return kv.Key;
            return null;
        }

        /// <summary>东西放在某个位置上时，它的 grasp 点在世界里的位置。
        /// 位置不存在就取物体现在的 grasp 点。</summary>
        public Vector3 GraspAt(string id, string spotId)
        {
            var d = Def(id); var s = Spot(spotId);
            // An unknown spot falls back to the prop's current grasp point; an unknown prop uses a
            // zero grasp offset at the spot.
            if (s == null) return GraspPoint(id);
            // The grasp offset is rotated only by the spot's yaw, the same rotation PutAt gives a
            // prop on that spot.
            return s.position + Quaternion.Euler(0, s.yaw, 0) * (d != null ? d.grasp : Vector3.zero);
        }

        public Vector3 GraspPoint(string id)
        {
            Transform t = Get(id);
            var d = Def(id);
            return t ? t.TransformPoint(d != null ? d.grasp : Vector3.zero) : Vector3.zero;
        }

        /// <summary>把东西放到某个位置。spotId 为空时放回它自己的 home——这就是"回原位"。</summary>
        public void PutAt(string id, string spotId)
        {
            Transform t = Get(id);
            if (!t) return;
            var d = Def(id);
            // An empty spot id falls back to home; if that names no spot, the prop keeps its
            // current pose but is shown and recorded as off-spot.
            if (string.IsNullOrEmpty(spotId) && d != null) spotId = d.home;
            var s = Spot(spotId);
            // worldPositionStays keeps the current world pose when the prop comes back from a hand
            // bone, before the spot pose overwrites it.
            t.SetParent(transform, true);
            t.localScale = Vector3.one;               // 摆的时候可能在别的东西手里抓着，放下来要把缩放还原
            if (s != null) t.SetPositionAndRotation(s.position, Quaternion.Euler(0, s.yaw, 0));
            Show(id, s == null || !s.hidden);
            at[id] = s != null ? s.id : "";
        }

        /// <summary>暂时离开位置（比如拿在手上）——记一笔不在任何位置上，并让它显示出来。
        /// 之后 PutAt 会按位置把它摆回去。</summary>
        public void Taken(string id)
        {
            // Only records the missing spot and shows the prop; the transform is neither moved nor
            // reparented.
            at[id] = "";
            Show(id, true);
        }

        public void Show(string id, bool on)
        {
            Transform t = Get(id);
            if (!t) return;
            // Includes inactive children, so parts hidden by Restyle come back with the same
            // renderer state when reactivated.
            foreach (var r in t.GetComponentsInChildren<Renderer>(true)) r.enabled = on;
        }

        public IEnumerable<string> Ids => objects.Keys;

        /// <summary>拿一个别的真模型换掉它的外形：第一个零件换成该模型的 mesh 和材质，
        /// 按 maxWidth / maxHeight 缩小到放得下，其余占位零件先藏起来。
        /// look 为空就换回原来的样子；mesh 或材质加载不到就不动。</summary>
        public bool Restyle(string id, string look, float maxWidth = 0f, float maxHeight = 0f)
        {
            Transform root = Get(id);
            // Only the first child part is restyled, and it needs both a MeshFilter and a
            // Renderer.
            if (!root || root.childCount == 0) return false;
            Transform part = root.GetChild(0);
            MeshFilter mf = part.GetComponent<MeshFilter>();
            Renderer ren = part.GetComponent<Renderer>();
            if (!mf || !ren) return false;
            // The original look is captured at the first Restyle only, so reverting always returns
            // to the built look, not to an earlier swap.
            if (!original.TryGetValue(id, out var o))
                original[id] = o = new Look { mesh = mf.sharedMesh, mat = ren.sharedMaterial,
                    pos = part.localPosition, rot = part.localRotation, scale = part.localScale };
            // Parts to toggle, capped by the current child count; with no recorded count n is 1
            // and no extra parts are toggled.
            int n = partCount.TryGetValue(id, out int c) ? Mathf.Min(c, root.childCount) : 1;
            if (string.IsNullOrEmpty(look))
            {
                mf.sharedMesh = o.mesh; ren.sharedMaterial = o.mat;
                part.localPosition = o.pos; part.localRotation = o.rot; part.localScale = o.scale;
                for (int i = 1; i < n; i++) root.GetChild(i).gameObject.SetActive(true);
                looks.Remove(id);
                return true;
            }
            Mesh m = Resources.Load<Mesh>("PropMeshes/" + look);
            Material mat = Resources.Load<Material>("PropMeshes/" + look);
            // Mesh and material must both load from Resources/PropMeshes under the same name;
            // otherwise nothing changes and false is returned.
            if (!m || !mat) return false;
            Vector3 s = m.bounds.size;
            float k = 1f;
            // k only shrinks, never enlarges: a mesh 0.8 wide with maxWidth 0.4 gives k 0.5, while
            // a 0.2 wide mesh keeps k 1.
            if (maxWidth > 0) k = Mathf.Min(k, maxWidth / Mathf.Max(0.001f, Mathf.Max(s.x, s.z)));
            if (maxHeight > 0) k = Mathf.Min(k, maxHeight / Mathf.Max(0.001f, s.y));
            mf.sharedMesh = m; ren.sharedMaterial = mat;
            // The new mesh sits at the root's origin with no rotation, replacing the first part's
            // own offset until reverted.
            part.localPosition = Vector3.zero; part.localRotation = Quaternion.identity;
            part.localScale = Vector3.one * k;
            for (int i = 1; i < n; i++) root.GetChild(i).gameObject.SetActive(false);
            looks[id] = look;
            return true;
        }

        /// <summary>现在这件道具用的是哪个外形（没换过 = ""）</summary>
        public string LookOf(string id) => id != null && looks.TryGetValue(id, out var l) ? l : "";

        // ---------------- 摆件 ----------------

        /// <summary>造一件道具的可见部分。</summary>
        public static Transform BuildVisual(PropBook.Prop p, Transform parent)
        {
            // Same part construction as Build, but the result is not registered, so PutAt, Show
            // and Restyle do not see it.
            Transform root = new GameObject("Prop_" + p.id).transform;
            root.SetParent(parent, false);
            foreach (var part in p.parts) MakePart(root, part);
            return root;
        }

        static void MakePart(Transform root, PropBook.Part part)
        {
            PrimitiveType ptype = PrimitiveType.Cube;
            Vector3 size = part.size;
            switch (part.shape)
            {
                // Unity's cylinder and capsule primitives are two units tall, so halving y makes
                // size.y the real height.
                case "cylinder": ptype = PrimitiveType.Cylinder; size = new Vector3(part.size.x, part.size.y * 0.5f, part.size.z); break;
                case "sphere": ptype = PrimitiveType.Sphere; break;
                case "capsule": ptype = PrimitiveType.Capsule; size = new Vector3(part.size.x, part.size.y * 0.5f, part.size.z); break;
            }
            GameObject go = GameObject.CreatePrimitive(ptype);
            // The primitive's collider is removed; Destroy is used while playing and
            // DestroyImmediate in edit mode.
            if (Application.isPlaying) Destroy(go.GetComponent<Collider>());
            else Object.DestroyImmediate(go.GetComponent<Collider>());   // 编辑模式下不能用 Destroy
            go.name = part.shape;
            go.transform.SetParent(root, false);
            go.transform.localPosition = part.center;
            go.transform.localRotation = Quaternion.Euler(part.euler);
            go.transform.localScale = size;
            Renderer r = go.GetComponent<Renderer>();
            // 有真模型就换上真模型的网格
            if (!string.IsNullOrEmpty(part.mesh))
            {
                Mesh m = Resources.Load<Mesh>("PropMeshes/" + part.mesh);
                if (m) go.GetComponent<MeshFilter>().sharedMesh = m;
            }
            Material mat = string.IsNullOrEmpty(part.material)
                ? null : Resources.Load<Material>("PropMeshes/" + part.material);
            // An explicit Resources material wins; otherwise a cached material generated from the
            // part's colour and surface values is used.
            r.sharedMaterial = mat ? mat : MaterialFor(part.color, part.smoothness, part.metallic, part.texture, part.emission);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }

        /// <summary>按颜色 + 光滑度 + 金属度 + 贴图 + 发光缓存材质——同样的组合只建一次。</summary>
        static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();
        static Material baseMat;

        static Material MaterialFor(Color c, float smoothness = -1, float metallic = 0, string texture = null,
                                     float emission = 0)
        {
            if (smoothness < 0) smoothness = 0.35f;   // 没写光滑度就用 0.35
            // The key combines every input that affects the material, rounded to two decimals, so
            // smoothness 0.351 and 0.349 share one material.
            string key = ColorUtility.ToHtmlStringRGB(c) + "_" + smoothness.ToString("0.00")
                + "_" + metallic.ToString("0.00") + "_" + texture + "_" + emission.ToString("0.00");
            // A cached material that Unity has destroyed compares false and is rebuilt.
            if (mats.TryGetValue(key, out var m) && m) return m;
            if (!baseMat)
            {
                Shader sh = Shader.Find("Universal Render Pipeline/Lit");
                // Falls back to the built-in Standard shader when the URP Lit shader is not found.
                baseMat = new Material(sh ? sh : Shader.Find("Standard"));
            }
            m = new Material(baseMat) { name = "Prop_" + ColorUtility.ToHtmlStringRGB(c) };
            m.color = c;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            // 贴图按名字从 Resources/PropMeshes 里加载；发光时也当发光图用
            if (!string.IsNullOrEmpty(texture))
            {
                var tex = Resources.Load<Texture2D>("PropMeshes/" + texture);
                if (tex)
                {
                    m.mainTexture = tex;
                    if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
                    if (emission > 0) m.SetTexture("_EmissionMap", tex);
                }
            }
            // 发光：物体自己的亮点（键盘灯、屏幕灯），不照亮别的东西。
            if (emission > 0)
            {
                m.EnableKeyword("_EMISSION");
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                // Untextured emission is tinted by the base colour; textured emission uses white
                // so the map supplies the colour, scaled by the emission value.
                m.SetColor("_EmissionColor", (string.IsNullOrEmpty(texture) ? c : Color.white) * emission);
            }
            mats[key] = m;
            return m;
        }

        // 关掉域重载时静态缓存会跨次进入 Play 留下来——每次启动前清掉。
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { mats.Clear(); baseMat = null; }
    }
}
