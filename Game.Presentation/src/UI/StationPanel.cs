/*
 * Builds the station panel, with three tabs over the supply catalog, the room slot furnishings and
 * the travel destinations. All state comes from ISupply, IDestinations and ISupplyCredits,
 * resolved through Services on every access, and each may be absent. Refresh shows only the
 * selected tab's list: the supply and route lists reuse grow-only pools of rows indexed like the
 * service's items, while the room list is rebuilt only when a string signature of slot state
 * changes. Clicks check credits locally and toast any shortfall before calling Order, Use, Go or
 * Plan, and successful route actions invoke Close.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Game.Contracts;
using Game.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    /// <summary>
    /// 小站：补给订单（额度买东西，补给船送到）+ 房间摆件（寄到的东西换上）+ 航线（额度解锁新地方，去过的随时切）。
    /// </summary>
    public sealed class StationPanel : Panel
    {
        /// <summary>
        /// Each access asks Services again, so every method copies these into a local once and
        /// null-checks that local instead of reading the property repeatedly.
        /// </summary>
        private static ISupply Sup => Services.Get<ISupply>();
        private static IDestinations Dst => Services.Get<IDestinations>();
        private static ISupplyCredits Cr => Services.Get<ISupplyCredits>();

        private readonly GSegmented tabs;
        private readonly Label credits;
        private readonly Label shipLine;
        private readonly ScrollView supplyList;
        private readonly ScrollView routeList;
        private readonly ScrollView roomList;
        /// <summary>
        /// Pools that only grow: row i always stands for service item i, and rows past the current
        /// Count are hidden rather than removed.
        /// </summary>
        private readonly List<Row> supplyRows = new List<Row>();
        private readonly List<Row> routeRows = new List<Row>();
        private string sig = "";

        public StationPanel(Action close) : base("小站", "panel-station", close)
        {
            // 顶部余额条
            VisualElement top = Ui.Box(Root, "st-top");
            Ui.Icon(top, UiIcon.Kind.Sparkle, "st-credit-icon", 1.9f);
            credits = Ui.Text(top, "", "st-credits", "medium");
            Ui.Text(top, "专注 1 分钟 = 1 点", "st-credit-note");

            tabs = new GSegmented(new[] { "补给", "房间", "航线" }, null, "tg-kinds");
            Root.Add(tabs);
            // Clearing roomSig forces the room tab to rebuild, so coming back to it never shows
            // chips from before the switch.
            tabs.Changed += _ => { sig = ""; roomSig = ""; Refresh(); };

            shipLine = Ui.Text(Root, "", "tg-sub");

            supplyList = new ScrollView { mode = ScrollViewMode.Vertical };
            supplyList.AddToClassList("st-list");
            Root.Add(supplyList);
            routeList = new ScrollView { mode = ScrollViewMode.Vertical };
            routeList.AddToClassList("st-list");
            Root.Add(routeList);
            roomList = new ScrollView { mode = ScrollViewMode.Vertical };
            roomList.AddToClassList("st-list");
            Root.Add(roomList);

            // The test buttons exist only in debug builds; the arrive-now button checks
            // NextArrival first so it toasts instead of calling DebugArriveNow when nothing is on
            // the way.
            if (Debug.isDebugBuild)
            {
                VisualElement dev = Ui.Box(Root, "st-dev");
                Ui.Text(dev, "开发测试", "st-dev-title");
                VisualElement devRow = Ui.Box(dev, "st-dev-row");
                Ui.TextButton(devRow, "+1000 额度", () => { Cr?.Earn(1000, "测试额度"); Hud.Toast("测试额度 +1000"); }, UiIcon.Kind.None, "secondary-btn", "st-dev-btn");
                Ui.TextButton(devRow, "补给马上到", () => { var s = Sup; if (s != null && s.NextArrival.HasValue) { s.DebugArriveNow(); Hud.Toast("补给船马上到"); } else Hud.Toast("没有在路上的补给"); }, UiIcon.Kind.None, "secondary-btn", "st-dev-btn");
            }
        }

        // 房间页：每个槽位一行
        private sealed class SlotRow { public VisualElement root, chips; public Label name, current; }
        /// <summary>
        /// Pool of slot rows, one per ISupply slot index, grown in RefreshRoom and hidden past
        /// SlotCount.
        /// </summary>
        private readonly List<SlotRow> slotRows = new List<SlotRow>();
        /// <summary>
        /// Last room signature drawn; an empty value guarantees the next RefreshRoom rebuilds.
        /// </summary>
        private string roomSig = "";

        /// <summary>
        /// Creates one pooled row under parent; the caller stores the text labels and fills them on
        /// every Refresh.
        /// </summary>
        private Row MakeRow(VisualElement parent, Action click)
        {
            Row r = new Row();
            r.root = Ui.Box(parent, "st-row", "glass");
            var left = Ui.Box(r.root, "st-row-left");
            r.name = Ui.Text(left, "", "st-name", "medium");
            r.blurb = Ui.Text(left, "", "st-blurb");
            r.state = Ui.Text(left, "", "st-state");
            r.btn = Ui.Button(r.root, click, "secondary-btn", "st-btn");
            r.btnLabel = Ui.Text(r.btn, "", "text-btn-label");
            return r;
        }

        /// <summary>
        /// Forces a room rebuild on the first Refresh after opening.
        /// </summary>
        public override void Opened() { sig = ""; roomSig = ""; }

        public override void Refresh()
        {
            var c = Cr;
            var sup = Sup;
            var dst = Dst;
            credits.text = $"补给额度 {(c != null ? c.Balance : 0)}";
            bool onSupply = tabs.Index == 0;
            bool onRoom = tabs.Index == 1;
            bool onRoute = tabs.Index == 2;
            supplyList.EnableInClassList("hidden", !onSupply);
            roomList.EnableInClassList("hidden", !onRoom);
            routeList.EnableInClassList("hidden", !onRoute);

            // The room tab has its own change-detected path and skips the per-row loops below.
            if (onRoom) { RefreshRoom(sup); return; }

            if (onSupply)
            {
                DateTime? next = sup?.NextArrival;
                // A box waiting at the door takes priority over the next arrival time, and the
                // fixed schedule text appears only when nothing is ordered.
                shipLine.text = sup != null && sup.BoxWaiting ? "补给船到了，箱子在门口等她拆。"
                    : next.HasValue ? $"下一班补给船 {next.Value:M月d日 HH:mm} 到。"
                    : "补给船每天 8:00、14:00、20:00 到（下单 1 小时以后的那一班）。";
                if (sup == null) return;
                // idx is copied into a fresh local per iteration so each click lambda keeps its
                // own index; e.g. with Count 3, rows 0, 1 and 2 call OrderClick(0), (1) and (2).
                while (supplyRows.Count < sup.Count) { int idx = supplyRows.Count; supplyRows.Add(MakeRow(supplyList, () => OrderClick(idx))); }
                for (int i = 0; i < supplyRows.Count; i++)
                {
                    var r = supplyRows[i];
                    bool on = i < sup.Count;
                    r.root.EnableInClassList("hidden", !on);
                    if (!on) continue;
                    r.name.text = sup.Label(i);
                    r.blurb.text = sup.Blurb(i);
                    bool owned = sup.Owned(i), transit = sup.InTransit(i);
                    int slot = sup.SlotOf(i);
                    string where = slot >= 0 ? sup.SlotLabel(slot) + " · " : "";
                    // Owned items with a slot say whether they are the one in use or stored for
                    // the Room tab; owned items without a slot are simply in the room; unowned
                    // ones show transit or the slot label plus price.
                    r.state.text = owned ? (slot >= 0 ? (sup.InUse(slot) == i ? where + "正在用" : where + "收着，可以在「房间」里换上") : "已经在房间里") : transit ? "在路上" : $"{where}{sup.Price(i)} 点";
                    r.btn.EnableInClassList("hidden", owned || transit);
                    r.btnLabel.text = "寄给她";
                    // st-disabled only restyles the button; the click still reaches OrderClick,
                    // which toasts the shortfall.
                    r.btn.EnableInClassList("st-disabled", c == null || c.Balance < sup.Price(i));
                }
            }
            else
            {
                shipLine.text = "去过的地方随时切；新地方花额度解锁，马上跃迁过去。";
                if (dst == null) return;
                while (routeRows.Count < dst.Count) { int idx = routeRows.Count; routeRows.Add(MakeRow(routeList, () => RouteClick(idx))); }
                for (int i = 0; i < routeRows.Count; i++)
                {
                    var r = routeRows[i];
                    bool on = i < dst.Count;
                    r.root.EnableInClassList("hidden", !on);
                    if (!on) continue;
                    r.name.text = dst.Label(i);
                    r.blurb.text = dst.Blurb(i);
                    bool here = i == dst.Current;
                    bool visited = dst.Visited(i);
                    r.state.text = here ? "现在在这里" : visited ? "去过" : $"解锁 {dst.Cost(i)} 点";
                    r.root.EnableInClassList("st-here", here);
                    // While a warp is in progress every route button is hidden, not only the
                    // current destination's.
                    r.btn.EnableInClassList("hidden", here || dst.Warping);
                    r.btnLabel.text = visited ? "去这里" : "解锁并前往";
                    // Visited destinations cost nothing to revisit, so only unvisited ones are
                    // greyed by balance.
                    r.btn.EnableInClassList("st-disabled", !visited && (c == null || c.Balance < dst.Cost(i)));
                }
            }
        }

        // 房间：每个槽位点一下换，同一个槽位同一时间只用一件，没寄到的看「补给」。
        // 结构没变就不重建；切页回来按新状态重建。
        private void RefreshRoom(ISupply sup)
        {
            shipLine.text = "寄到的东西都在这里，点一下就换上；不喜欢随时换回来。";
            if (sup == null) return;
            // 签名：每个槽位正在用的 + 已寄到的，任一变了就重建
            var sb = new StringBuilder();
            // E.g. slot 0 using item 2 with items 2 and 5 owned, and slot 1 using nothing (-1) and
            // owning none, gives "2:2,5,|-1:|".
            for (int s = 0; s < sup.SlotCount; s++)
            {
                sb.Append(sup.InUse(s)).Append(':');
                for (int j = 0; j < sup.Count; j++) if (sup.SlotOf(j) == s && sup.Owned(j)) sb.Append(j).Append(',');
                sb.Append('|');
            }
            string sigNow = sb.ToString();
            // An unchanged signature keeps the existing chips, so repeated Refresh calls do not
            // recreate buttons.
            if (sigNow == roomSig) return;
            roomSig = sigNow;
            while (slotRows.Count < sup.SlotCount)
            {
                var r = new SlotRow();
                r.root = Ui.Box(roomList, "st-row", "st-slot", "glass");
                var left = Ui.Box(r.root, "st-row-left");
                r.name = Ui.Text(left, "", "st-name", "medium");
                r.current = Ui.Text(left, "", "st-blurb");
                r.chips = Ui.Box(left, "st-chips");
                slotRows.Add(r);
            }
            for (int s = 0; s < slotRows.Count; s++)
            {
                var row = slotRows[s];
                bool on = s < sup.SlotCount;
                row.root.EnableInClassList("hidden", !on);
                if (!on) continue;
                int use = sup.InUse(s);
                row.name.text = sup.SlotLabel(s);
                int have = 0, total = 0;
                for (int j = 0; j < sup.Count; j++) if (sup.SlotOf(j) == s) { total++; if (sup.Owned(j)) have++; }
                // The slot shows the in-use item's label, or its original when InUse is negative,
                // plus how many of its items are still unowned.
                row.current.text = "现在：" + (use >= 0 ? sup.Label(use) : sup.SlotOriginal(s)) + (have < total ? $"\u3000（还有 {total - have} 样可以在「补给」里寄）" : "");
                // Chips are recreated from scratch on each rebuild, so their click lambdas always
                // capture the current slot and item indices.
                row.chips.Clear();
                int slot = s;
                // The original chip passes -1 to Swap and is selected whenever no item is in use.
                Chip(row.chips, sup.SlotOriginal(s), use < 0, () => Swap(slot, -1));
                for (int j = 0; j < sup.Count; j++) if (sup.SlotOf(j) == s && sup.Owned(j)) { int item = j; Chip(row.chips, sup.Label(j), use == item, () => Swap(slot, item)); }
            }
        }

        private static void Chip(VisualElement parent, string text, bool selected, Action click)
        {
            var chip = Ui.TextButton(parent, text, click, UiIcon.Kind.None, "secondary-btn", "st-chip");
            chip.EnableInClassList("st-chip-on", selected);
        }

        /// <summary>
        /// Switches a slot to item, with -1 meaning the slot's original.
        /// </summary>
        private void Swap(int slot, int item)
        {
            var sup = Sup;
            // Choosing the chip that is already in use does nothing, so no toast or rebuild
            // appears.
            if (sup == null || sup.InUse(slot) == item) return;
            // Only a successful Use clears roomSig and refreshes, so a refused swap leaves the
            // chips as they were.
            if (sup.Use(slot, item)) { roomSig = ""; Hud.Toast(item >= 0 ? "换上了：" + sup.Label(item) : sup.SlotLabel(slot) + "：" + sup.SlotOriginal(slot)); Refresh(); }
        }

        /// <summary>
        /// A successful order only toasts; the row changes to in transit on the next Refresh.
        /// </summary>
        private void OrderClick(int i)
        {
            var sup = Sup;
            var c = Cr;
            if (sup == null) return;
            // E.g. price 120 with balance 45 toasts a shortfall of 75; a missing credits service
            // counts as a balance of 0.
            if (c == null || c.Balance < sup.Price(i)) { Hud.Toast($"额度不够：还差 {sup.Price(i) - (c != null ? c.Balance : 0)} 点（专注 1 分钟 = 1 点）"); return; }
            if (sup.Order(i)) Hud.Toast($"{sup.Label(i)} 已经寄出，搭下一班补给船");
        }

        /// <summary>
        /// Clicks during a warp are ignored, matching the buttons hidden by Refresh.
        /// </summary>
        private void RouteClick(int i)
        {
            var dst = Dst;
            var c = Cr;
            if (dst == null || dst.Warping) return;
            // Visited destinations go straight to Go without any credit check.
            if (dst.Visited(i))
            {
                if (dst.Go(i)) { Hud.Toast("跃迁：" + dst.Label(i)); Close?.Invoke(); }
                return;
            }
            // Unvisited destinations need the full Cost up front before Plan is called.
            if (c == null || c.Balance < dst.Cost(i)) { Hud.Toast($"额度不够：还差 {dst.Cost(i) - (c != null ? c.Balance : 0)} 点（专注 1 分钟 = 1 点）"); return; }
            if (dst.Plan(i)) { Hud.Toast($"解锁新航线：{dst.Label(i)}，跃迁！"); Close?.Invoke(); }
        }

        /// <summary>
        /// The text labels of one supply or route row, filled on each Refresh.
        /// </summary>
        private sealed class Row
        {
            public VisualElement root, btn;
            public Label name, blurb, state, btnLabel;
        }
    }
}
