/*
 * Builds a wallpaper picker panel inside the phone screen and drives it from the shared
 * LiveWallpaper instance, which supplies the packs, previews, recording state and settings. The
 * constructor lays out the preview, slot chips, action buttons, recording bar, two card grids and
 * option toggles once. Show opens or closes the panel, moves the status bar and resets cached
 * state, then calls Refresh. Refresh can run repeatedly: it always updates the preview and
 * progress bar, but rewrites text and rebuilds grids only when a signature string changes, and
 * clicks clear those signatures to force a redraw.
 */
using System;
using Game.Contracts;
using Game.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    // 手机里的「壁纸」：手机壁纸和电脑动态壁纸都在这儿。选一张、几下就是桌面。
    public sealed class PhoneWallpaperApp
    {
        /// <summary>
        /// Set only by Show; Refresh does nothing while this is false.
        /// </summary>
        public bool Open { get; private set; }

        readonly VisualElement root;
        readonly VisualElement preview, slotRow, gridOfficial, gridMine;
        readonly VisualElement liveBox, bar, barFill, delBtn, optsLabel, opts;
        readonly Label notice, name, desc, credit, liveInfo, applied, empty, delLabel;
        readonly GToggle follow, motion, auto, autostart;
        readonly VisualElement lockBtn, statusBar;
        /// <summary>
        /// One chip per time slot, indexed like LiveWallpaper.SlotLabels and the slot field.
        /// </summary>
        readonly VisualElement[] chips = new VisualElement[4];

        /// <summary>
        /// Index of the time slot shown in the preview and thumbnails, 0 to 3.
        /// </summary>
        int slot;
        /// <summary>
        /// -1 means the status bar has not been moved; otherwise its original child index.
        /// </summary>
        int statusIndex = -1;
        float delUntil;                           // 第一次点删除：这个时刻之前再点一次才真删
        /// <summary>
        /// Last texture put on the preview, kept so an unchanged texture is not reassigned on every
        /// Refresh.
        /// </summary>
        Texture shown;
        /// <summary>
        /// sig and gridSig hold the state last drawn; setting either to "" forces the next Refresh
        /// to redraw that part.
        /// </summary>
        string sig = "";
        string gridSig = "";

        static LiveWallpaper W => LiveWallpaper.Instance;

        public PhoneWallpaperApp(VisualElement screen, VisualElement statusBar)
        {
            this.statusBar = statusBar;
            // Runs before this class first reads W.
            LiveWallpaper.Ensure();
            root = Ui.Box(screen, "pf-root", "pw-root", "hidden");
            root.EnableInClassList("pw-pc", LiveWallpaper.Pc);
            // Keeps clicks inside the panel from bubbling up to the screen and its ancestors.
            root.RegisterCallback<ClickEvent>(e => e.StopPropagation());

            var head = Ui.Box(root, "pf-head");
            Ui.Button(head, () => Show(false), "pf-iconbtn")
              .Add(new UiIcon(UiIcon.Kind.ChevronLeft, 2.6f) { Tint = Ink });
            Ui.Text(head, "动态壁纸", "pf-title");
            notice = Ui.Text(root, "", "pf-notice", "hidden");

            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("pf-scroll");
            root.Add(scroll);
            var body = scroll.contentContainer;

            var top = Ui.Box(body, "pw-top");
            var previewBox = Ui.Box(top, "pw-preview-box");
            preview = Ui.Box(previewBox, "pw-preview");
            empty = Ui.Text(previewBox, "还没有画面", "pw-empty", "hidden");
            applied = Ui.Text(previewBox, "正在用", "pw-applied", "hidden");

            var col = Ui.Box(top, "pw-col");
            name = Ui.Text(col, "", "pw-name", "no-loc");
            desc = Ui.Text(col, "", "pw-desc");
            credit = Ui.Text(col, "", "pw-credit", "no-loc");

            slotRow = Ui.Box(col, "pw-slots");
            for (int i = 0; i < 4; i++)
            {
                // Each lambda needs its own copy; capturing i would give every chip the final loop
                // value, 4.
                int k = i;
                // When the wallpaper does not follow the clock, picking a chip also pins FixedSlot
                // to it.
                var chip = Ui.Button(slotRow, () => { slot = k; if (W != null && !W.FollowTime) W.FixedSlot = k; sig = ""; }, "pw-slot");
                Ui.Text(chip, LiveWallpaper.SlotLabels[i], "pw-slot-text");
                chips[i] = chip;
            }

            Ui.Text(Ui.Button(col, () => W?.Apply(), "pw-btn", "pw-btn-main"),
                    LiveWallpaper.Pc ? "设为电脑壁纸" : "设为手机壁纸", "pw-btn-text");
            lockBtn = Ui.Button(col, () => W?.ApplyLockScreen(), "pw-btn");
            Ui.Text(lockBtn, LiveWallpaper.Pc ? "停止电脑动态壁纸" : "锁屏也用这张", "pw-btn-text");

            delBtn = Ui.Button(col, () =>
            {
                var w = W;
                // Only user packs can be deleted; the guard also ignores clicks while the button
                // is hidden.
                if (w == null || !w.Current.user) return;
                // Two-tap delete: a tap at time 10.0 sets the deadline to 14.0, a second tap at
                // 12.5 deletes, and a tap at 15.0 only starts a new window.
                if (Time.unscaledTime < delUntil)
                {
                    delUntil = 0;
                    w.RemoveUser(w.Current.id);
                }
                else
                {
                    delUntil = Time.unscaledTime + 4f;       // 4 秒内再点一次才删
                }
                // Clears both signatures so the label and, after a removal, the grids are redrawn.
                sig = ""; gridSig = "";
            }, "pw-btn", "pw-btn-del");
            delLabel = Ui.Text(delBtn, "删除", "pw-btn-text");

            // 录制进度：只有这张壁纸会动的时候才有意义
            liveBox = Ui.Box(body, "pf-card", "pw-live");
            liveInfo = Ui.Text(liveBox, "", "pw-live-info");
            var liveRow = Ui.Box(liveBox, "pf-row");
            Ui.Text(Ui.Button(liveRow, () => W?.BakeNow(), "pf-chip", "pf-chip-main"),
                    "现在录一段", "pf-chip-text");
            bar = Ui.Box(liveRow, "pw-bar");
            barFill = Ui.Box(bar, "pw-bar-fill");

            Ui.Text(body, "官方壁纸", "pf-section");
            gridOfficial = Ui.Box(body, "pw-grid");
            Ui.Text(body, "我的壁纸", "pf-section");
            gridMine = Ui.Box(body, "pw-grid");

            optsLabel = Ui.Text(body, "设置", "pf-section");
            opts = Ui.Box(body, "pf-card");
            follow = Toggle(opts, "跟着时间变化（早上 / 白天 / 傍晚 / 夜里）",
                            v => { if (W != null) { W.FollowTime = v; if (!v) W.FixedSlot = slot; } });
            auto = Toggle(opts, "自动更新「我的 Rusk」（换衣服、换时间段时重录）",
                          v => { if (W != null) W.AutoUpdate = v; });
            motion = Toggle(opts, "图片慢慢推近、平移（关 = 静止）",
                            v => { if (W != null) W.ImageMotion = v; });
            autostart = Toggle(opts, "开机自动启动电脑动态壁纸",
                               v => { if (W != null) W.AutoStart = v; });
            Ui.Text(body, LiveWallpaper.Pc
                ? "点「设为电脑壁纸」，桌面图标后面就是它了（关掉游戏也在）。全屏玩游戏、看视频或者窗口都最大化时会自动暂停，不占显卡。右下角托盘图标可以暂停或退出。需要电脑上有 Microsoft Edge（Windows 自带）。"
                : "在安卓手机上点「设为手机壁纸」，系统会打开壁纸预览，确认以后桌面上就是它了。看不到桌面的时候壁纸会暂停，不怎么费电。大部分手机的锁屏只能放静态图。导入的图片和视频只存在你的手机上。",
                "pw-note");
        }

        /// <summary>
        /// Adds a labelled row holding a GToggle that starts off; Refresh later sets its value from
        /// W.
        /// </summary>
        static GToggle Toggle(VisualElement parent, string label, Action<bool> changed)
        {
            var row = Ui.Box(parent, "pw-opt");
            Ui.Text(row, label, "pw-opt-label");
            var t = new GToggle(false);
            t.Changed += v => changed(v);
            row.Add(t);
            return t;
        }

        public void Show(bool on)
        {
            Open = on;
            root.EnableInClassList("hidden", !on);
            // 打开时顶栏移到最前面；关掉以后放回原来的位置。
            if (statusBar != null && statusBar.parent != null)
            {
                // The index guard stops a repeated Show(true) from recording the front position as
                // the original; Show(false) without a prior open leaves the bar alone.
                if (on && statusIndex < 0)
                {
                    statusIndex = statusBar.parent.IndexOf(statusBar);
                    statusBar.BringToFront();
                }
                else if (!on && statusIndex >= 0)
                {
                    statusBar.parent.Insert(statusIndex, statusBar);
                    statusIndex = -1;
                }
                statusBar.EnableInClassList("pf-status", on);
            }
            var w = W;
            if (w != null)
            {
                w.AppOpen = on;
                if (on)
                {
                    w.RefreshApplied();
                    // Following the clock picks the slot for the current hour; otherwise the
                    // pinned slot.
                    slot = w.FollowTime ? LiveWallpaper.SlotOf(Hour) : w.FixedSlot;
                }
                else
                {
                    // Clearing shown makes the next open reassign the background even if the
                    // texture is the same.
                    w.StopPreview();
                    shown = null;
                    preview.style.backgroundImage = StyleKeyword.None;
                }
            }
            // Reopening or closing forces a full redraw and cancels any pending delete
            // confirmation.
            sig = ""; gridSig = "";
            delUntil = 0;
            if (on) Refresh();
        }

        // 录制、时段都看游戏里的钟；没有游戏时钟时才用系统时间。
        static float Hour
        {
            get
            {
                var c = Services.Get<IDayClock>();
                // Falls back to system time in fractional hours, so 18:30 gives 18.5.
                return c != null ? c.Hour : (float)DateTime.Now.TimeOfDay.TotalHours;
            }
        }

        public void Refresh()
        {
            if (!Open) return;
            var w = W;
            if (w == null) return;
            var p = w.Current;

            var tex = w.Preview(p, slot);
            if (tex != shown)
            {
                shown = tex;
                // 动态壁纸给的是变化着的 RenderTexture，不能固定成图片
                if (tex is RenderTexture rt) preview.style.backgroundImage = Background.FromRenderTexture(rt);
                else if (tex is Texture2D t2) preview.style.backgroundImage = new StyleBackground(t2);
                else preview.style.backgroundImage = StyleKeyword.None;
            }
            // A RenderTexture changes content without changing identity, so a repaint is requested
            // on every call.
            if (tex is RenderTexture) preview.MarkDirtyRepaint();
            empty.EnableInClassList("hidden", tex != null);
            // Progress is scaled by 100, so 0.35 gives a 35% wide fill; without a recording the
            // fill is zero.
            barFill.style.width = new StyleLength(Length.Percent(w.Baking ? w.Progress * 100f : 0));
            bar.EnableInClassList("hidden", !w.Baking);

            // Computed once so the signature and the label agree.
            var confirming = Time.unscaledTime < delUntil;
            // Joins every value the text section below depends on; when none has changed, the rest
            // is skipped.
            var key = p.id + "|" + slot + "|" + w.Applied + "|" + w.AutoStart + "|" + w.FollowTime + "|" + w.ImageMotion
                   + "|" + w.AutoUpdate + "|" + w.Baking + "|" + w.Notice + "|" + w.LiveInfo(slot)
                   + "|" + w.FixedSlot + "|" + confirming + "|" + w.Mine.Count;
            if (key == sig) return;
            sig = key;

            name.text = p.user ? p.label : Loc.T(p.label);
            desc.text = p.desc;
            credit.text = string.IsNullOrEmpty(p.credit) ? "" : Loc.T("作者") + "：" + p.credit;
            credit.EnableInClassList("hidden", credit.text.Length == 0);
            applied.EnableInClassList("hidden", !w.Applied);

            slotRow.EnableInClassList("hidden", !p.live);
            for (int i = 0; i < 4; i++)
            {
                chips[i].EnableInClassList("on", i == slot);
                // Marks the slot in use now, either from the clock or the pinned slot, which can
                // differ from the slot being viewed.
                chips[i].EnableInClassList("pw-slot-now", w.FollowTime ? i == LiveWallpaper.SlotOf(Hour) : i == w.FixedSlot);
                chips[i].EnableInClassList("pw-slot-missing", !w.LiveHas(i));
            }

            delBtn.EnableInClassList("hidden", !p.user);
            delLabel.text = confirming ? "确定删除？再点一次" : "删除";

            liveBox.EnableInClassList("hidden", !p.live);
            liveInfo.text = w.Baking ? Loc.T("正在录……她别动哦")
                          : w.LiveHas(slot) ? Loc.T(LiveWallpaper.SlotLabels[slot]) + "：" + w.LiveInfo(slot)
                          : Loc.T("这个时间段还没录。她停下来的时候会自动录，也可以现在录一段。");

            notice.text = w.Notice;
            notice.EnableInClassList("hidden", notice.text.Length == 0);

            follow.Value = w.FollowTime;
            motion.Value = w.ImageMotion;
            auto.Value = w.AutoUpdate;
            follow.parent.EnableInClassList("hidden", !p.live);
            auto.parent.EnableInClassList("hidden", !p.live);
            motion.parent.EnableInClassList("hidden", p.kind != LiveWallpaper.Kind.Image);
            autostart.Value = w.AutoStart;
            autostart.parent.EnableInClassList("hidden", !LiveWallpaper.Pc);
            // On PC the lock button stops the desktop wallpaper, so it is hidden until a wallpaper
            // is applied; on the phone it always shows.
            lockBtn.EnableInClassList("hidden", LiveWallpaper.Pc && !w.Applied);
            // 没有一项可设置的时候，「设置」和下面那张卡就不显示了
            bool any = p.live || p.kind == LiveWallpaper.Kind.Image || LiveWallpaper.Pc;
            optsLabel.EnableInClassList("hidden", !any);
            opts.EnableInClassList("hidden", !any);

            // Reached only when the text signature changed; the grids then check a signature of
            // their own.
            BuildGrids(w);
        }

        void BuildGrids(LiveWallpaper w)
        {
            // Thumbnails depend on the slot and on which slots have recordings, so both are part
            // of the key.
            string key = w.Selected + "|" + w.Applied + "|" + w.LiveHas(0) + w.LiveHas(1) + w.LiveHas(2) + w.LiveHas(3) + "|" + slot + "|" + w.Mine.Count;
            if (key == gridSig) return;
            gridSig = key;

            // Grids are rebuilt from scratch rather than updated card by card.
            gridOfficial.Clear();
            gridMine.Clear();
            foreach (var p in w.Official) Card(gridOfficial, w, p);
            foreach (var p in w.Mine) Card(gridMine, w, p);

            // The import card is always the last entry in the user grid.
            var add = Ui.Button(gridMine, () => w.Import(), "pw-card", "pw-card-add");
            var plus = Ui.Box(add, "pw-thumb", "pw-thumb-add");
            // Lets clicks on the thumbnail and its children reach the button.
            plus.pickingMode = PickingMode.Ignore;
            Ui.Text(plus, "+", "pw-add-plus");
            Ui.Text(add, "导入图片 / 视频 / 壁纸包", "pw-card-label");
        }

        void Card(VisualElement grid, LiveWallpaper w, LiveWallpaper.Pack p)
        {
            // Also cancels a pending delete so the confirmation does not carry over to the newly
            // selected pack.
            var el = Ui.Button(grid, () => { w.Selected = p.id; sig = ""; gridSig = ""; delUntil = 0; }, "pw-card");
            el.EnableInClassList("on", p.id == w.Selected);

            var thumb = Ui.Box(el, "pw-thumb");
            thumb.pickingMode = PickingMode.Ignore;
            var still = w.Still(p, slot);
            // Unity objects convert to false when null or destroyed, in which case the placeholder
            // is shown.
            if (still) thumb.style.backgroundImage = new StyleBackground(still);
            else
            {
                thumb.AddToClassList("pw-thumb-empty");
                // Placeholder text: live packs not yet recorded, video packs, and anything else
                // with no still.
                Ui.Text(thumb, p.live ? "还没录" : p.kind == LiveWallpaper.Kind.Video ? "视频" : "还没有", "pw-thumb-text");
            }
            Ui.Text(el, p.user ? p.label : Loc.T(p.label), "pw-card-label", "no-loc");
            if (p.member) Ui.Text(el, "会员", "pd-tag");
            // Only one tag is shown: live first, then a PC user pack with a web entry, then video.
            if (p.live) Ui.Text(el, "跟着游戏", "pw-live-tag");
            else if (LiveWallpaper.Pc && p.user && !string.IsNullOrEmpty(p.web)) Ui.Text(el, "互动", "pw-live-tag", "pw-video-tag");
            else if (p.kind == LiveWallpaper.Kind.Video) Ui.Text(el, "动态", "pw-live-tag", "pw-video-tag");
            // Packs that are not ready stay clickable but are dimmed.
            if (!w.PackReady(p)) el.AddToClassList("pf-row-dim");
        }

        /// <summary>
        /// Colour for the back chevron in the header.
        /// </summary>
        static readonly Color Ink = new Color(0.13f, 0.11f, 0.13f);
    }
}
