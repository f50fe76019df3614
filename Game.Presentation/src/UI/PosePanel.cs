/*
 * Shows a panel that sends the cat to one of a fixed set of places and lets her hold a pose from
 * the studio's list for that place. All actions go through the `IPoseStudio` service, which may be
 * missing. `Refresh` rewrites the subtitle and chip highlights on every call but rebuilds the pose
 * grid only when its signature string changes. `Opened` clears the signature so that opening the
 * panel always rebuilds the grid.
 */
using System;
using System.Collections.Generic;
using Game.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    /// <summary>
    /// Hand the cat something to do: go to a place, then hold a pose. The list comes
    /// from the pose studio for the current place. Holding blocks the cat's own actions;
    /// Release hands her back.
    /// </summary>
    public sealed class PosePanel : Panel
    {
        /// <summary>
        /// Looked up on each access and may be null, so every use checks for null.
        /// </summary>
        static IPoseStudio Studio => Core.Services.Get<IPoseStudio>();

        /// <summary>
        /// Paired by index with `PlaceLabels`, so both arrays must keep the same order and length.
        /// </summary>
        static readonly string[] PlaceIds = { "Center_Idle", "Window_Look", "Bed_SitEdge", "Bed_Lie", "Desk_Sit" };
        static readonly string[] PlaceLabels = { "站着", "窗边", "床边", "床上", "书桌" };

        readonly Label sub, status;
        readonly VisualElement placeRow, grid, releaseBtn;
        readonly List<VisualElement> placeChips = new List<VisualElement>();
        readonly List<VisualElement> poseChips = new List<VisualElement>();
        readonly List<string> poseIds = new List<string>();
        string listSig = "";

        public PosePanel(Action close) : base("姿势", "panel-pose", close)
        {
            sub = Ui.Text(Root, "", "panel-sub");

            Ui.Text(Root, "地方", "section-title");
            placeRow = Ui.Box(Root, "pose-places");
            for (int i = 0; i < PlaceIds.Length; i++)
            {
                // Copies the loop counter so each chip's lambda keeps its own index instead of
                // sharing the loop variable.
                int idx = i;
                var chip = Ui.Button(placeRow, () => Studio?.GoTo(PlaceIds[idx]), "pose-chip", "pose-place");
                Ui.Text(chip, PlaceLabels[i], "pose-chip-label");
                placeChips.Add(chip);
            }

            Ui.Text(Root, "姿势", "section-title", "pose-section");
            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("pose-scroll");
            Root.Add(scroll);
            grid = Ui.Box(scroll.contentContainer, "pose-grid");

            status = Ui.Text(Root, "", "row-caption", "pose-status");

            var foot = Ui.Box(Root, "pose-foot");
            releaseBtn = Ui.TextButton(foot, "放开，让她自己待着", () => Studio?.Release(), UiIcon.Kind.Close, "secondary-btn", "pose-release");

            Ui.Text(Root, "摆着的时候她先不做自己的事，放开后接着过日子。", "row-caption", "page-note");
        }

        public override void Opened() { listSig = ""; Refresh(); }

        public override void Refresh()
        {
            var s = Studio;
            if (s == null) { sub.text = "她还没准备好"; return; }

            string place = s.CurrentPlace;
            // Gives -1 when the studio's place is not in the list, which leads to the "elsewhere"
            // subtitle and no place chip lit.
            int pi = Array.IndexOf(PlaceIds, place);
            string hold = s.Holding;
            sub.text = s.Moving ? "她正走过去……"
                : pi >= 0 ? (hold.Length > 0 ? "在" + PlaceLabels[pi] + " · 摆着「" + LabelOf(s, hold) + "」" : "在" + PlaceLabels[pi])
                : "她在别处（先选一个地方）";

            for (int i = 0; i < placeChips.Count; i++)
            {
                // While she is moving, no place chip is lit and all of them are dimmed.
                placeChips[i].EnableInClassList("on", i == pi && !s.Moving);
                placeChips[i].EnableInClassList("dim", s.Moving);
            }

            // Rebuild only when the list or the place changes, never on the hold highlight.
            var sb = new System.Text.StringBuilder(place).Append('|').Append(s.Moving);
            // The signature joins place, moving flag and pose ids, such as "Bed_Lie|False|a|b";
            // while moving, `n` is 0, so the grid shows only the waiting note.
            int n = s.Moving ? 0 : s.PoseCount;
            for (int i = 0; i < n; i++) sb.Append('|').Append(s.PoseId(i));
            string sig = sb.ToString();
            if (sig != listSig)
            {
                listSig = sig;
                grid.Clear(); poseChips.Clear(); poseIds.Clear();
                for (int i = 0; i < n; i++)
                {
                    string id = s.PoseId(i);
                    // `id` is declared inside the loop, so each chip holds its own pose id.
                    var chip = Ui.Button(grid, () => Studio?.Hold(id), "pose-chip", "pose-item");
                    Ui.Text(chip, s.PoseLabel(i), "pose-chip-label");
                    if (s.PoseFlirty(i)) Ui.Text(chip, "撩", "pose-tag");
                    poseChips.Add(chip);
                    poseIds.Add(id);
                }
                if (n == 0) Ui.Text(grid, s.Moving ? "等她走到了再选姿势" : "先在上面选一个地方", "row-caption");
            }
            // Highlighting runs on every refresh and uses `poseIds`, which stays in step with
            // `poseChips`.
            for (int i = 0; i < poseChips.Count; i++) poseChips[i].EnableInClassList("on", poseIds[i] == hold);

            status.text = s.Status ?? "";
            // The release button is dimmed when the studio is not active.
            releaseBtn.EnableInClassList("dim", !s.Active);
        }

        static string LabelOf(IPoseStudio s, string id)
        {
            // Uses a linear search over the pose list and falls back to the raw id when no pose
            // matches.
            for (int i = 0; i < s.PoseCount; i++) if (s.PoseId(i) == id) return s.PoseLabel(i);
            return id;
        }
    }
}
