/*
 * While a character runs a computer or study activity, this swaps the picture on a desk monitor's
 * screen or on a notebook page to match the current goal, and puts it back when the activity ends.
 * It listens to the ActivityRunner on the same object. OnStarted reads the goal kind from the
 * ITogether service and picks a texture name. It finds the target renderer and material slot once
 * and caches them. Set then writes the texture into a MaterialPropertyBlock for that one slot, so
 * the shared materials are not edited.
 */
using UnityEngine;
using Game.Core;
using Game.Characters.Life;
using Game.Contracts;

namespace Game.Characters.Together {

/// <summary>
/// 聚焦时的桌面道具：电脑NPC聚焦时，显示器屏幕换成目标对应的人工图；学习NPC聚焦时，笔记本上的页面换成所备考试对应的人工图。
/// 不改预制体 —— 只在运行时给那块 Screen / 那本笔记本换材质张图。
/// </summary>
public sealed class FocusProps : MonoBehaviour {
    public string monitorName = "Desk_Monitor";       // 场景里显示器预制体的名字
    public string screenMaterial = "Tech_Screen_Wall_Center";
    public string pageTexture = "NotebookPage";       // 笔记本页面贴图的名字

    private ActivityRunner runner;
    private ITogether together;
    /// <summary>
    /// Renderer and material slot found by FindScreen. The index stays -1 until a match is found,
    /// and the pair is cached from then on.
    /// </summary>
    private Renderer screenR;
    private int screenIndex = -1;
    private Renderer pageR;
    private int pageIndex = -1;
    /// <summary>
    /// Reused by every Set call. It is created in Start, so Set relies on Start having run.
    /// </summary>
    private MaterialPropertyBlock mpb;
    private static readonly int BaseMap = Shader.PropertyToID("_BaseMap");

    void Start() {
        // Without an ActivityRunner on this object nothing is subscribed, and only the dev hooks
        // can change the props.
        runner = GetComponent<ActivityRunner>();
        if (runner != null) {
            runner.Started += OnStarted;
            runner.Ended += OnEnded;
        }
        mpb = new MaterialPropertyBlock();
    }

    void OnDestroy() {
        if (runner != null) {
            runner.Started -= OnStarted;
            runner.Ended -= OnEnded;
        }
        // Removes any override still applied, for example when the object is destroyed in the
        // middle of an activity.
        Clear();
    }

    void OnStarted(string id) {
        together = Services.Get<ITogether>();
        if (together == null || !together.HasGoal) return;
        GoalKind kind = together.Kind;
        if (id == "Computer" || id == "ComputerStuck") {
            // 显示器：按目标类型换屏幕图
            string tex = kind == GoalKind.Writing ? "Screen_Writing"
                       : kind == GoalKind.Coding  ? "Screen_Project"
                       : kind == GoalKind.Language? null
                       : kind == GoalKind.Skill   ? "Screen_Skill"
                       : null;
            // Language goals and unlisted kinds give null, so the screen keeps its normal look.
            // FindScreen is only searched when a texture was chosen.
            if (tex != null && FindScreen()) Set(screenR, screenIndex, tex);
        } else if (id == "Study" || id == "StudyStuck") {
            // 笔记本页面：按所备考试换页面图
            string tex = kind == GoalKind.Language ? "Page_Language"
                       : kind == GoalKind.Exam     ? "Page_Exam"
                       : null;
            if (tex != null && FindPage()) Set(pageR, pageIndex, tex);
        }
    }

    void OnEnded(string id) {
        if (id == "Computer" || id == "ComputerStuck") {
            // Passing null removes the override from this one slot, restoring the material's own
            // texture. The Stuck variants share the same prop.
            if (screenR) screenR.SetPropertyBlock(null, screenIndex);
        } else if (id == "Study" || id == "StudyStuck") {
            if (pageR) pageR.SetPropertyBlock(null, pageIndex);
        }
    }

    void Clear() {
        // The index check skips renderers that were never found.
        if (screenR && screenIndex >= 0) screenR.SetPropertyBlock(null, screenIndex);
        if (pageR && pageIndex >= 0) pageR.SetPropertyBlock(null, pageIndex);
    }

    void Set(Renderer r, int index, string tex) {
        Texture2D t = null;
        if (Loc.Lang != "zh-CN") // 性能：中文玩家压根不加载其他语言的图
            t = Resources.Load<Texture2D>("FocusProps/" + Loc.Lang + "/" + tex);
        // Falls back to the shared FocusProps/<name> image, which is the only path zh-CN uses. If
        // neither image exists, or the renderer is gone, nothing changes.
        if (!t) t = Resources.Load<Texture2D>("FocusProps/" + tex);
        if (!t || !r) return;
        // Clearing the block and then reading the slot's existing block keeps any other overrides
        // on that slot, while only _BaseMap is replaced.
        mpb.Clear();
        r.GetPropertyBlock(mpb, index);
        mpb.SetTexture(BaseMap, t);
        r.SetPropertyBlock(mpb, index);
    }

    bool FindScreen() {
        if (screenR) return true;
        var monitor = GameObject.Find(monitorName);
        if (!monitor) return false;
        var r = monitor.GetComponent<Renderer>();
        if (!r) return false;
        var mats = r.sharedMaterials;
        for (int i = 0; i < mats.Length; i++) {
            // Only the first slot whose material name equals screenMaterial is used.
            if (mats[i] && mats[i].name == screenMaterial) { screenR = r; screenIndex = i; return true; }
        }
        return false;
    }

    bool FindPage() {
        if (pageR) return true;
        // 找贴着“笔记本页面”贴图的那个材质
        foreach (var r in Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None)) {
            var mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++) {
                var m = mats[i];
                if (m && m.HasProperty(BaseMap) && m.GetTexture(BaseMap) && m.GetTexture(BaseMap).name == pageTexture) {
                    pageR = r; pageIndex = i; return true;
                }
            }
        }
        return false;
    }

    // ---- 开发者测试 ----
    internal void DevShow(string id) {
        // Runs the same path as a real activity start, so the images can be tried without one.
        // DevClear undoes both props.
        together = Services.Get<ITogether>();
        OnStarted(id);
    }
    internal void DevClear() { Clear(); }
}

}
