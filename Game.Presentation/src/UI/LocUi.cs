/*
 * Keeps every UI Toolkit document on screen in the current language. Each visual tree is walked in
 * LateUpdate, and label text, tooltips and text-field placeholders are swapped for their Loc.T
 * translations. For each element it keeps the source string and the string it last wrote. A change
 * of Loc.Version retranslates from that stored source, while text that differs from what was
 * written is taken as new source. In the source language it stops once a version is done; in any
 * other language it walks every frame to catch newly set text.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;
using Game.Core;

namespace Game.Presentation.UI
{
    /// 文本替换能在任何地方发生。记住每个控件自己的原文，再从那句原文开始重译——
    /// 所以快速切换语言不会叠字。
    [DefaultExecutionOrder(10000)]
    public sealed class LocUi : MonoBehaviour
    {
        /// <summary>
        /// Per-element record: each pair holds the untranslated source and the translation last
        /// written, for text, tooltip and placeholder; ver is the Loc.Version of the last text or
        /// placeholder pass, -1 before any.
        /// </summary>
        private sealed class Rec
        {
            public string src, shown;
            public string tipSrc, tipShown;
            public string phSrc, phShown;
            public int    ver = -1;
        }

        /// <summary>
        /// Weak keys let a destroyed element's record be collected with no cleanup here.
        /// </summary>
        private readonly ConditionalWeakTable<VisualElement, Rec> recs = new();
        private readonly List<UIDocument>                         docs = new();
        private int                                               doneVersion = -1;
        /// <summary>
        /// unscaledTime at which the UIDocument list is next rescanned, so the scene search runs
        /// about once a second.
        /// </summary>
        private float                                             nextFind;

        /// <summary>
        /// Runs after the first scene loads; the guard keeps one instance and DontDestroyOnLoad
        /// keeps it across scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (FindFirstObjectByType<LocUi>()) return;
            var go = new GameObject("LocUi");
            DontDestroyOnLoad(go);
            go.AddComponent<LocUi>();
        }

        private void LateUpdate()
        {
            int v = Loc.Version;
            // In the source language translation changes nothing, so a finished version needs no
            // redo; in other languages new untranslated text can appear any frame.
            if (Loc.IsSource && doneVersion == v) return;

            // The empty-list check forces an immediate search on the first run or when none were
            // found last time.
            if (Time.unscaledTime >= nextFind || docs.Count == 0)
            {
                nextFind = Time.unscaledTime + 1f;
                docs.Clear();
                docs.AddRange(FindObjectsByType<UIDocument>(FindObjectsInactive.Exclude,
                                                           FindObjectsSortMode.None));
            }

            foreach (var doc in docs)
                if (doc && doc.rootVisualElement != null) Walk(doc.rootVisualElement, v);

            doneVersion = v;
        }

        private void Walk(VisualElement ve, int ver)
        {
            if (ve.ClassListContains("no-loc")) return;   // 整棵子树都不翻译

            if (!string.IsNullOrEmpty(ve.tooltip)) Tip(ve, ver);

            // Returning here skips the field's children, so the typed value is never walked.
            if (ve is TextField tf)
            {
                Placeholder(tf, ver);
                // 只翻译字段的标签，不碰输入框里的值
                if (tf.label != null && tf.labelElement != null) Text(tf.labelElement, ver);
                return;
            }
            // No return after this: a TextElement's children are still walked.
            if (ve is TextElement te) Text(te, ver);
            
            int n = ve.hierarchy.childCount;
            for (int i = 0; i < n; i++) Walk(ve.hierarchy[i], ver);
        }

        
        private void Text(TextElement te, int ver)
        {
            string cur = te.text;
            if (string.IsNullOrEmpty(cur)) return;
            var r = recs.GetOrCreateValue(te);
            if (cur == r.shown && r.ver == ver) return;   // 译文没变、版本没变 → 不动
            // Example: source "开始" shown as "Start"; after a switch to a new version the text
            // still equals shown, so src stays "开始" and is retranslated instead of "Start"; only
            // text set by other code replaces src.
            if (cur != r.shown) { r.src = cur; } // 文本真的变了才换原文
            r.ver = ver;
            string dst = Loc.T(r.src);
            r.shown = dst; 
            if (dst != cur) te.text = dst;
        }

        private void Tip(VisualElement ve, int ver)
        {
            var r = recs.GetOrCreateValue(ve);
            string cur = ve.tooltip;
            if (r.tipSrc != null && cur == r.tipShown && r.ver == ver) return;
            if (cur != r.tipShown) r.tipSrc = cur;
            string dst = Loc.T(r.tipSrc);
            // Walk calls Tip before Text and Placeholder; if Tip stamped ver on those elements,
            // their own check would find the new version already recorded and skip retranslating
            // after a language change.
            r.tipShown = dst;
            // TextElement 的版本号由 Text() 记录，带占位符的 TextField 由 Placeholder() 记录
            if (ve is not TextElement &&
                !(ve is TextField f && !string.IsNullOrEmpty(f.textEdition.placeholder))) r.ver = ver;
            if (dst != cur) ve.tooltip = dst;
        }
        
        private void Placeholder(TextField tf, int ver)
        {
            string cur = tf.textEdition.placeholder;
            if (string.IsNullOrEmpty(cur)) return;
            var r = recs.GetOrCreateValue(tf);
            // Same rule as Text: a placeholder that differs from the last written one becomes the
            // new source.
            if (cur == r.phShown && r.ver == ver) return;
            if (cur != r.phShown) r.phSrc = cur;
            r.ver = ver;
            string dst = Loc.T(r.phSrc);
            r.phShown = dst;
            if (dst != cur) tf.textEdition.placeholder = dst;
        }
    }
}
