/*
 * Shows the saved keepsake records as small medals on a shelf, one per entry in spots. Rebuild
 * reads the records from the TogetherDirector in source, destroys the medals it made before and
 * builds new ones. It runs at Start and whenever a TogetherChanged event reports a keepsake or
 * finish. Each medal is a root object with primitive parts whose colliders are removed. The ribbon
 * colour follows the record's kind, and the disc is gold for a pass and silver otherwise.
 * Materials are created on first use, shared by all medals, and destroyed along with the
 * component.
 */
using UnityEngine;
using Game.Core;
using Game.Contracts;

namespace Game.Characters.Together {

/// <summary>
/// 把攒下的奖章摆到隔板上，按顺序一个位置一枚（奖章比位置多就只摆最近的）。
/// 奖章是拼出来的小物件（底座+彩带+圆面，全无碰撞）。
/// </summary>
public sealed class KeepsakeShelf : MonoBehaviour {
    /// <summary>
    /// Has to be set by other code before Start for the first build to happen. While it is null,
    /// Rebuild does nothing.
    /// </summary>
    internal TogetherDirector source;

    /// <summary>
    /// These are world positions. Medal assigns transform.position after parenting, so the shelf's
    /// own transform does not offset where a medal first appears.
    /// </summary>
    [Tooltip("奖章摆放的位置（底座底面中心）：先放在隔板上那摞书上面，再往两边空的地方放（避开花瓶和另一摞书）")]
    public Vector3[] spots = {
        new Vector3(1.27f, 1.746f, 1.32f), // 上层书的右半（深灰那本，y=1.731 → 上面 1.746）
        new Vector3(1.27f, 1.746f, 1.18f), // 上层书的左半（棕色那本旁边的空档）
        new Vector3(1.27f, 1.697f, 1.00f), // 下层书的外侧空档（棕杯和棕书之间，那里还剩点空）
        new Vector3(1.27f, 1.697f, 0.88f), // 下层书的中段（右侧平台那堆紫书和黑丝巾之间）
        new Vector3(1.27f, 1.697f, 0.60f), // 右侧平台上残存的一小块木面（紫书和花瓶之间那条缝的外侧）
        new Vector3(1.27f, 1.697f, 1.52f)  // 上层书那块的正右边（深灰小立方体和那本书之间的空档）
    };

    readonly System.Collections.Generic.List<GameObject> made = new System.Collections.Generic.List<GameObject>();
    /// <summary>
    /// Record count of the last build. It starts at -1 so the first Rebuild always builds, even for
    /// an empty list.
    /// </summary>
    int builtCount = -1;
    /// <summary>
    /// Ribbon colours indexed by record kind.
    /// </summary>
    static readonly Color[] KindColors = {
        new Color(0.25f, 0.45f, 0.85f),
        new Color(0.3f, 0.65f, 0.4f),
        new Color(0.85f, 0.3f, 0.32f),
        new Color(0.6f, 0.4f, 0.85f),
        new Color(0.95f, 0.55f, 0.2f),
        new Color(0.2f, 0.65f, 0.7f),
        new Color(0.6f, 0.6f, 0.62f)
    };
    Material wood, gold, silver, face;
    /// <summary>
    /// One ribbon material per kind, created on demand by Ribbon.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<int, Material> ribbons
        = new System.Collections.Generic.Dictionary<int, Material>();

    void OnEnable() { Events.Subscribe<TogetherChanged>(OnChanged); }
    void OnDisable() { Events.Unsubscribe<TogetherChanged>(OnChanged); }
    void Start() { Rebuild(); }

    void OnChanged(TogetherChanged e) {
        if (e.what == "keepsake" || e.what == "finish") Rebuild();
    }

    void Rebuild() {
        if (source == null) return;
        System.Collections.Generic.List<TogetherDirector.Keep> keeps = source.Keeps;
        // Only the count is compared, so records that change while the count stays the same leave
        // the old medals in place.
        if (keeps == null || keeps.Count == builtCount) return; // 记录数没变就不重拼
        builtCount = keeps.Count;
        foreach (GameObject g in made) if (g) Destroy(g);
        made.Clear();
        // Example: with 8 records and 6 spots, first = 2, so records 2..7 go to spots 0..5, oldest
        // first. With 3 records, first = 0 and spots 3..5 stay empty.
        int first = Mathf.Max(0, keeps.Count - spots.Length); // 奖章比位置多就只摆最近的
        for (int i = first; i < keeps.Count; i++)
            made.Add(Medal(spots[i - first], keeps[i]));
    }

    GameObject Medal(Vector3 pos, TogetherDirector.Keep k) {
        Mats();
        // Any outcome other than exactly pass gets silver.
        bool pass = k.outcome == "pass";
        GameObject root = new GameObject("Keepsake_" + k.day + "_" + k.yourGoal);
        root.transform.SetParent(transform, false);
        root.transform.position = pos;
        root.transform.rotation = Quaternion.Euler(0, 90, 0);
        // Kinds outside 0..6 are clamped: kind 9 becomes 6, the grey, and a negative kind becomes
        // 0.
        Material ribbon = Ribbon(Mathf.Clamp(k.kind, 0, KindColors.Length - 1));
        // Offsets are local to the turned root. The base is 0.016 high with its centre at 0.008,
        // so its bottom sits exactly at the spot's y.
        Part(root.transform, PrimitiveType.Cube, new Vector3(0, 0.008f, 0), new Vector3(0.085f, 0.016f, 0.05f), Quaternion.identity, wood);   // 底座
        Part(root.transform, PrimitiveType.Cube, new Vector3(0, 0.050f, 0.012f), new Vector3(0.012f, 0.075f, 0.006f), Quaternion.Euler(-12, 0, 0), wood); // 后梁
        Part(root.transform, PrimitiveType.Cube, new Vector3(-0.012f, 0.100f, 0.004f), new Vector3(0.018f, 0.060f, 0.002f), Quaternion.Euler(0, 0, -16), ribbon); // 彩带左
        Part(root.transform, PrimitiveType.Cube, new Vector3(0.012f, 0.100f, 0.004f), new Vector3(0.018f, 0.060f, 0.002f), Quaternion.Euler(0, 0, 16), ribbon); // 彩带右
        Material metal = pass ? gold : silver;
        Part(root.transform, PrimitiveType.Cylinder, new Vector3(0, 0.062f, -0.002f), new Vector3(0.056f, 0.0025f, 0.056f), Quaternion.Euler(90, 0, 0), metal); // 金银圆面
        // face is the cream inner disc; metal is gold or silver.
        Part(root.transform, PrimitiveType.Cylinder, new Vector3(0, 0.062f, -0.0048f), new Vector3(0.036f, 0.0008f, 0.036f), Quaternion.Euler(90, 0, 0), face); // 刻面
        // Three bars at 90, 150 and 210 degrees about z, set just in front of the face.
        for (int i = 0; i < 3; i++) // 三道高光刻线
            Part(root.transform, PrimitiveType.Cube, new Vector3(0, 0.062f, -0.0056f), new Vector3(0.022f, 0.005f, 0.001f), Quaternion.Euler(0, 0, i * 60 + 90), metal);
        return root;
    }

    static void Part(Transform parent, PrimitiveType type, Vector3 pos, Vector3 size, Quaternion rot, Material m) {
        GameObject p = GameObject.CreatePrimitive(type);
        // Removes the primitive's collider so medals have no collision. Destroy takes effect at
        // the end of the frame.
        Destroy(p.GetComponent<Collider>());
        p.transform.SetParent(parent, false);
        p.transform.localPosition = pos;
        p.transform.localRotation = rot;
        p.transform.localScale = size;
        Renderer r = p.GetComponent<Renderer>();
        // Assigns the cached material itself rather than a per-part copy.
        r.sharedMaterial = m;
        // 奖章也投影
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
    }

    void Mats() { // 基础材质一次性建好；彩带材质按种类分别建好、缓存
        // wood doubles as the built flag, because all four materials are created together.
        if (wood) return;
        wood = M(new Color(0.42f, 0.27f, 0.17f), 0f, 0.35f);
        gold = M(new Color(1f, 0.80f, 0.36f), 0.55f, 0.55f);
        silver = M(new Color(0.86f, 0.88f, 0.92f), 0.5f, 0.6f);
        face = M(new Color(0.97f, 0.93f, 0.82f), 0.20f, 0.5f);
    }
    Material Ribbon(int kind) {
        if (!ribbons.TryGetValue(kind, out Material m)) {
            m = M(KindColors[kind], 0f, 0.45f);
            ribbons[kind] = m;
        }
        return m;
    }
    static Material M(Color c, float metal, float smooth) {
        // Needs URP's Lit shader to be available at runtime. The property names below belong to
        // that shader.
        Material m = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        m.SetColor("_BaseColor", c);
        m.SetFloat("_Metallic", metal);
        m.SetFloat("_Smoothness", smooth);
        return m;
    }

    void OnDestroy() {
        // The materials are released here as well, since they come from new Material and no asset
        // owns them.
        foreach (GameObject g in made) if (g) Destroy(g);
        foreach (Material m in new[] { wood, gold, silver, face })
            if (m) Destroy(m);
        foreach (Material m in ribbons.Values)
            if (m) Destroy(m);
    }
}

}
