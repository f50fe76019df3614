/*
 * Runs a supply shop. Catalog items are bought with credits and each order gets a real-clock
 * arrival time from the ship schedule. Update polls once a second and moves due orders into the
 * boxed list, which makes a box appear by the door and asks the life director for an "Unbox"
 * activity. When that activity ends, boxed items become owned, their prefabs are placed and slot
 * items are put in use. Awake must load the saved State first, because the index accessors, Start
 * and Update all read it. Every change is written back under one save key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Game.Characters.Body;
using Game.Characters.Life;
using Game.Contracts;
using Game.Core;

using UnityEngine;


namespace Game.Characters.Supply
{
    /// <summary>第 25 节 · 补给：从"慢递"里订东西 → 等小站的补给船（现实时间）→ 箱子放在门口 → 当她醒着时自己去拆。
    /// 不拆就一直在那；拆完，东西自己到它"应该在的地方"，写回文件，从此记得。</summary>
    public sealed class SupplyDirector : MonoBehaviour, ISupply
    {
        /// <summary>
        /// Save key for the whole State object; Store writes it and Awake reads it back.
        /// </summary>
        private const string Key = "supply";
        /// <summary>
        /// Cached shader property id used by the property blocks in Tint; Cube sets the same
        /// property by its string name.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        [Tooltip("第一次送多少额度")] public int welcomeCredits = 200;
        /// <summary>
        /// Fractional hours after midnight. NextShip takes the first entry at or after the cutoff
        /// in array order, so an ascending array yields the earliest ship.
        /// </summary>
        [Tooltip("补给船每天几点到（现实时间）")] public float[] shipHours = { 8f, 14f, 20f };
        [Tooltip("下单后至少多久才能搭上船（小时）")] public float leadHours = 1f;
        /// <summary>
        /// World position of the box's root; ShowBox also turns it 192 degrees about Y.
        /// </summary>
        [Tooltip("纸箱放在哪")] public Vector3 boxPosition = new Vector3(-0.08f, 0f, -0.45f);

        /// <summary>
        /// Item id to its spawned instance; Place checks this map so each id is instantiated at
        /// most once.
        /// </summary>
        readonly Dictionary<string, GameObject> placed = new Dictionary<string, GameObject>();
        /// <summary>
        /// Child name under the scene's "Decor" object to that child; if two children share a name,
        /// the first one is kept.
        /// </summary>
        readonly Dictionary<string, GameObject> decor = new Dictionary<string, GameObject>();

        [Tooltip("出门买东西回来时，自己带一样小东西的概率（最多 3 天一次）"), Range(0f, 1f)]
        public float giftChance = 0.35f;

        [Tooltip("她自己会买的东西最贵多少")] public int giftMaxPrice = 120;

        static readonly string[] SwapLines =
        {
            "换好啦，你觉得怎么样？", "嗯……这样好像也不错。", "换了一下，房间感觉不一样了。", "好，就先这样摆吧。"
        };

        static readonly string[] GiftLines =
        {
            "我在小站的商店看到{item}，忍不住就买回来了。你看！", "回来的路上买了{item}～放在房间里了。", "今天出门顺便带了{item}回来，嘿嘿。"
        };

        [Serializable]
        class Shipment { public string id, eta; }
        [Serializable]
        class State
        {
            public bool welcomed;
            public List<string> owned = new List<string>();
            public List<Shipment> orders = new List<Shipment>();
            public List<string> boxed = new List<string>();
            /// <summary>各换装位当前穿的：[{slot,id}]；id 为空 = 原来的。</summary>
            public List<Pick> picks = new List<Pick>();
            /// <summary>
            /// Date of the last gift in "o" format; an empty or unparsable value reads as no
            /// previous gift.
            /// </summary>
            public string lastGift = "";   // 她自己买东西的那一天（最多 3 天一回）
        }
        [Serializable]
        class Pick { public string slot, id; }

        State s;
        SupplyCatalog book;
        LifeDirector life;
        ActivityRunner runner;
        CharacterFace face;
        Transform itemsRoot;
        GameObject box;
        MaterialPropertyBlock tintBlock;
        /// <summary>
        /// nextCheck limits Update to one pass per unscaled second; requestAt is the earliest
        /// unscaled time at which Unbox may be requested again.
        /// </summary>
        float nextCheck, requestAt;

        public int Count => book != null ? book.items.Count : 0;
        /// <summary>
        /// Returns null for a missing catalog or an index out of range, so every index accessor
        /// below falls back to "" or 0 instead of throwing.
        /// </summary>
        SupplyCatalog.Item At(int i) => (book != null && i >= 0 && i < book.items.Count) ? book.items[i] : null;
        public string Id(int i) => At(i)?.id ?? "";
        public string Label(int i) => At(i)?.label ?? "";
        public string Blurb(int i) => At(i)?.blurb ?? "";
        public int Price(int i) => At(i) != null ? At(i).price : 0;
        public bool Owned(int i) => At(i) != null && s.owned.Contains(At(i).id);

        /// <summary>
        /// An arrived but unopened item still counts as in transit, so Order refuses it until it
        /// has been unboxed.
        /// </summary>
        public bool InTransit(int i)
        {
            var it = At(i);
            if (it == null) return false;
            if (s.boxed.Contains(it.id)) return true;
            foreach (var o in s.orders) if (o.id == it.id) return true;
            return false;
        }

        public bool BoxWaiting => s.boxed.Count > 0;

        /// <summary>
        /// Earliest eta among pending orders; unparsable etas are skipped, and the value is null
        /// when nothing is pending.
        /// </summary>
        public DateTime? NextArrival
        {
            get
            {
                DateTime? best = null;
                foreach (var o in s.orders)
                {
                    var t = Parse(o.eta);
                    if (t.HasValue && (!best.HasValue || t.Value < best.Value)) best = t;
                }
                return best;
            }
        }

        /// <summary>订一样东西（扣款 → 排进最近的船期）。</summary>
        public bool Order(int i)
        {
            var it = At(i);
            // Owned or pending items are rejected before any money is taken, so an id cannot be
            // queued twice through this path.
            if (it == null || Owned(i) || InTransit(i)) return false;
            var wallet = Services.Get<ISupplyCredits>();
            // If the wallet service is absent or TrySpend fails, nothing is recorded and the
            // caller gets false.
            if (wallet == null || !wallet.TrySpend(it.price, "补给：" + it.label)) return false;

            // Example: an order at 13:30 with leadHours 1 gives a cutoff of 14:30; the 14:00 ship
            // is too early, so the eta becomes 20:00 that day.
            var after = DateTime.Now.AddHours(leadHours);
            var eta = NextShip(after);
            s.orders.Add(new Shipment { id = it.id, eta = eta.ToString("o", CultureInfo.InvariantCulture) });
            Store();
            Events.Publish(new SupplyChanged { what = "order" });
            return true;
        }

        /// <summary>下一班船：今天剩下的船期里最早的那班；都过了就是明天第一班。</summary>
        DateTime NextShip(DateTime after)
        {
            var day = after.Date;
            // Checks today, tomorrow and the day after; the six-hour fallback is reached, for
            // instance, when shipHours is empty.
            for (int add = 0; add < 3; add++)
            {
                foreach (float h in shipHours)
                {
                    var t = day.AddDays(add).AddHours(h);
                    if (t >= after) return t;
                }
            }
            return after.AddHours(6);
        }

        void Awake()
        {
            book = SupplyCatalog.Load();
            // Lists can come back null after deserialization, so each one is replaced with an
            // empty list and later code can iterate without null checks.
            s = SaveGame.Get<State>(Key);
            s.owned ??= new List<string>();
            s.orders ??= new List<Shipment>();
            s.boxed ??= new List<string>();
            s.picks ??= new List<Pick>();
        }

        void OnEnable()
        {
            Services.Register<ISupply>(this);
            // On the first enable runner is still null because Start assigns it, so Start
            // subscribes there itself; later re-enables subscribe here.
            if (runner != null) runner.Ended += OnActivityEnded;
        }
        void OnDisable()
        {
            Services.Unregister<ISupply>(this);
            if (runner != null) runner.Ended -= OnActivityEnded;
            // Removes this component's HUD line while it is disabled.
            Hud.SetLine("25 补给", null);
        }

        void Start()
        {
            life = GetComponent<LifeDirector>();
            runner = GetComponent<ActivityRunner>();
            face = GetComponentInParent<CharacterFace>();
            if (face == null) face = GetComponentInChildren<CharacterFace>();
            if (runner != null) runner.Ended += OnActivityEnded;
            if (!GetComponent<ItemLife>()) gameObject.AddComponent<ItemLife>();

            // Parent for every spawned item, so OnDestroy can remove them all in one call.
            itemsRoot = new GameObject("[Supply Items]").transform;
            var decorRoot = GameObject.Find("Decor");
            if (decorRoot)
                foreach (Transform c in decorRoot.transform)
                    if (!decor.ContainsKey(c.name)) decor[c.name] = c.gameObject;
            // Owned items are spawned before ApplySlots, because ApplySlots only shows or hides
            // objects that are already in placed.
            foreach (var id in s.owned) Place(id);
            ApplySlots();
            Invoke(nameof(ApplySlots), 3f);   // Start 顺序不确定：晚半拍再叫一次，保证被替换的东西先归位

            if (!s.welcomed && welcomeCredits > 0)
            {
                // The flag is saved before the credits are granted, so the welcome grant happens
                // only once per save.
                s.welcomed = true; Store();
                Services.Get<ISupplyCredits>()?.Earn(welcomeCredits, "小站启动补给");
            }
            // Restores the box after a restart if items were waiting unopened.
            if (s.boxed.Count > 0) ShowBox();
        }

        void OnDestroy()
        {
            if (itemsRoot) Destroy(itemsRoot.gameObject);
            if (box) Destroy(box);
        }

        void Update()
        {
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 1f;
            var now = DateTime.Now;
            bool arrived = false;
            // Walks backwards so RemoveAt does not shift entries that have not been checked yet.
            for (int i = s.orders.Count - 1; i >= 0; i--)
            {
                var t = Parse(s.orders[i].eta);
                if (t.HasValue && t.Value <= now)
                {
                    s.boxed.Add(s.orders[i].id);
                    s.orders.RemoveAt(i);
                    arrived = true;
                }
            }
            if (arrived)
            {
                Store();
                ShowBox();
                Hud.Toast("补给船到了，门口多了一个箱子", 4f);
                Events.Publish(new SupplyChanged { what = "arrived" });
            }

            // 箱子在门口、人醒着的时候，过一会儿自己去拆（不打断她正在做的事）
            if (s.boxed.Count > 0 && life != null && !life.Asleep && Time.unscaledTime > requestAt)
            {
                // requestAt only moves forward when a request is actually sent, so while Unbox is
                // running this check repeats every second.
                bool unboxing = runner != null && runner.Current == "Unbox";
                if (!unboxing)
                {
                    // If the request is ignored or declined, the next attempt comes two minutes
                    // later.
                    requestAt = Time.unscaledTime + 120f;   // 不行就两分钟后再问一次
                    life.Request("Unbox", "补给到了，拆箱");
                }
            }

            var next = NextArrival;
            // Boxed items take priority in the HUD; otherwise the next ship time is shown, and the
            // line is cleared when nothing is pending.
            Hud.SetLine("25 补给",
                s.boxed.Count > 0 ? $"补给：箱子在门口（{s.boxed.Count} 样）"
                                  : next.HasValue ? $"补给：下一班船 {next.Value:HH:mm}" : null);
        }

        /// <summary>
        /// A finished "Shopping" activity may bring a gift; a finished "Unbox" moves every boxed id
        /// into owned, places it and puts slot items in use at once.
        /// </summary>
        void OnActivityEnded(string id)
        {
            if (id == "Shopping") MaybeGift(false);
            else if (id == "Unbox" && s.boxed.Count > 0)
            {
                var names = new List<string>();
                string line = null;
                foreach (var iid in s.boxed)
                {
                    if (!s.owned.Contains(iid)) s.owned.Add(iid);
                    Place(iid);
                    var it = book != null ? book.Find(iid) : null;
                    if (it != null && !string.IsNullOrEmpty(it.slot)) SetPick(it.slot, it.id);
                    if (it != null) names.Add(it.label);
                    // Only the first boxed item that has its own line can supply the spoken
                    // reaction.
                    if (line == null && it != null && !string.IsNullOrEmpty(it.line)) line = it.line;
                }
                s.boxed.Clear();
                ApplySlots();
                Store();
                if (box) { Destroy(box); box = null; }
                // Example: one item with a line speaks that line; items A and B, or a single item
                // without a line, give the generic sentence listing the names joined by "、".
                string said = (names.Count == 1 && line != null) ? line : "补给到了！" + string.Join("、", names.ToArray()) + "——我放好啦。";
                Events.Publish(new CharacterSaid { text = said, seconds = 5f });
                if (face != null) face.Show("happy", 4f);
                Events.Publish(new SupplyChanged { what = "unboxed", item = string.Join("、", names.ToArray()) });
            }
        }

        /// <summary>她自己去买东西回来的惊喜：她有自己的喜好，从小物件里挑一样回家（不花你的额度）。
        /// 频率：最多 3 天 1 次；而且真的是"她逛回来的"那次，不是每次购物都送。</summary>
        void MaybeGift(bool force)
        {
            if (book == null) return;
            var today = DateTime.Now.Date;
            if (!force)
            {
                var last = Parse(s.lastGift);
                // Example: a gift on day 1 blocks days 2 and 3, since 1 and 2 days are under 3;
                // day 4 gives 3 days and passes.
                if (last.HasValue && (today - last.Value.Date).TotalDays < 3) return;
                // Random.value lies in [0,1], so a giftChance of 0.35 lets roughly 35% of eligible
                // trips through.
                if (UnityEngine.Random.value > giftChance) return;
            }
            var candidates = new List<SupplyCatalog.Item>();
            foreach (var it in book.items)
            {
                // Only items that are neither owned nor pending and are within giftMaxPrice
                // qualify, and each one must be either a placeable prefab or carry a tint.
                if (it == null || s.owned.Contains(it.id) || InTransitId(it.id)) continue;
                if (it.price > giftMaxPrice) continue;
                bool physical = it.prefab != null;          // 摆在家里的（花瓶等）
                bool tintpack = it.tint.a > 0.5f;           // 找一件直接上身（衬衫、帽子这类 Body 的换装）
                if (physical || tintpack) candidates.Add(it);
            }
            if (candidates.Count == 0) return;
            var pick = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            // 她自己买的就是她自己要的——直接归位 + 开始穿
            s.owned.Add(pick.id);
            // Only the date is kept, and the cooldown check compares whole days.
            s.lastGift = today.ToString("o", CultureInfo.InvariantCulture);
            Place(pick.id);
            if (!string.IsNullOrEmpty(pick.slot)) SetPick(pick.slot, pick.id);
            ApplySlots();
            Store();
            string line = GiftLines[UnityEngine.Random.Range(0, GiftLines.Length)].Replace("{item}", pick.label);
            Events.Publish(new CharacterSaid { text = line, seconds = 5f });
            if (face != null) face.Show("happy", 4f);
            Events.Publish(new SupplyChanged { what = "gift", item = pick.label });
        }

        bool InTransitId(string id)
        {
            if (s.boxed.Contains(id)) return true;
            foreach (var o in s.orders) if (o.id == id) return true;
            return false;
        }

        /// <summary>把已经拥有的东西归位（它自己记得该摆在哪）。</summary>
        void Place(string id)
        {
            // Items without a prefab, such as tint-only clothing, count as owned but are never
            // spawned; their effect comes only from Tint.
            if (placed.ContainsKey(id) || book == null) return;
            var it = book.Find(id);
            if (it == null || it.prefab == null) return;
            var item = Instantiate(it.prefab, itemsRoot);
            item.name = "Supply_" + id;
            // Lights and colliders are removed from the copy, so a placed item adds no lighting
            // and blocks nothing.
            foreach (var l in item.GetComponentsInChildren<Light>(true)) Destroy(l);
            foreach (var c in item.GetComponentsInChildren<Collider>(true)) Destroy(c);
            item.transform.rotation = Quaternion.Euler(0f, it.yaw, 0f);
            item.transform.localScale = Vector3.one * it.scale;
            // 落点按"整体包围盒的底面"算——支架和水都不是原点，只按原点会浮空
            var rends = item.GetComponentsInChildren<Renderer>();
            if (rends.Length > 0)
            {
                // The world bounds of all renderers are merged, starting from the first one.
                // Example: a bottom centre at (0,-0.1,0) and a target of (1,0,2) shift the item by
                // (1,0.1,2), so it stands exactly on the target.
                var b = rends[0].bounds;
                foreach (var r in rends) b.Encapsulate(r.bounds);
                var feetNow = new Vector3(b.center.x, b.min.y, b.center.z);
                item.transform.position += it.position - feetNow;
            }
            else item.transform.position = it.position;
            placed[id] = item;
        }

        // —— 换装 / 摆位 ——

        public int SlotCount => book != null ? book.slots.Count : 0;
        SupplyCatalog.Slot SlotAt(int k) => (book != null && k >= 0 && k < book.slots.Count) ? book.slots[k] : null;
        public string SlotId(int k) => SlotAt(k)?.id ?? "";
        public string SlotLabel(int k) => SlotAt(k)?.label ?? "";
        /// <summary>
        /// Falls back to the default "原来的" label when the slot is missing or has no original name.
        /// </summary>
        public string SlotOriginal(int k) => SlotAt(k)?.original ?? "原来的";

        /// <summary>这件东西该穿/该摆在哪个插槽（-1 = 没插槽，只能库存）。</summary>
        public int SlotOf(int i)
        {
            var it = At(i);
            if (it == null || string.IsNullOrEmpty(it.slot) || book == null) return -1;
            for (int k = 0; k < book.slots.Count; k++) if (book.slots[k].id == it.slot) return k;
            return -1;
        }

        /// <summary>插槽里现在穿/摆着哪件自己的（-1 = 原来的）。</summary>
        public int InUse(int k)
        {
            var slot = SlotAt(k);
            if (slot == null) return -1;
            var id = GetPick(slot.id);
            if (string.IsNullOrEmpty(id)) return -1;
            for (int i = 0; i < Count; i++) if (book.items[i].id == id) return i;
            return -1;
        }

        /// <summary>换上/摆上这件（-1 = 换回原来的）。指定可见：换了就让它记住，下次还是这样。</summary>
        public bool Use(int k, int i)
        {
            var slot = SlotAt(k);
            if (slot == null) return false;
            string id = "";
            if (i >= 0)
            {
                var it = At(i);
                if (it == null || it.slot != slot.id || !s.owned.Contains(it.id)) return false;
                id = it.id;
            }
            // Choosing what is already in use succeeds without saving, publishing an event or a
            // spoken reaction.
            if (GetPick(slot.id) == id) return true;
            SetPick(slot.id, id);
            ApplySlots();
            Store();
            Events.Publish(new SupplyChanged { what = "slot" });
            // 她浅浅回应一句（她睡着了就不出声）
            if (life != null && !life.Asleep)
            {
                Events.Publish(new CharacterSaid { text = SwapLines[UnityEngine.Random.Range(0, SwapLines.Length)], seconds = 4f });
                if (face != null) face.Show("smile", 3f);
            }
            return true;
        }

        /// <summary>
        /// picks works as a slot-to-id map; a missing slot or a null id both read as "", which
        /// means the original.
        /// </summary>
        string GetPick(string slot)
        {
            foreach (var p in s.picks) if (p.slot == slot) return p.id ?? "";
            return "";
        }
        void SetPick(string slot, string id)
        {
            // Updates the first matching entry in place, so each slot keeps a single entry.
            foreach (var p in s.picks) if (p.slot == slot) { p.id = id; return; }
            s.picks.Add(new Pick { slot = slot, id = id });
        }

        /// <summary>账面状态 → 场景：摆放件显/隐 + 被替换件显/隐 + 换装默认隐藏 + 着装染色。
        /// 进场/换装调一次；Start 顺序不确定（扫描根可能还没被克隆器建好），会再被 Invoke 叫一次。</summary>
        void ApplySlots()
        {
            if (book == null) return;
            foreach (var slot in book.slots)
            {
                var pick = GetPick(slot.id);
                if (pick != "" && !s.owned.Contains(pick)) pick = "";   // 这件被谁（以前的方式）收掉了：归位
                var chosen = pick != "" ? book.Find(pick) : null;

                bool tintPack = !string.IsNullOrEmpty(slot.tintTargets);
                foreach (var it in book.items)
                {
                    if (it.slot != slot.id) continue;
                    if (!placed.TryGetValue(it.id, out var go) || !go) continue;
                    // Every placed item belonging to the slot is hidden except the chosen one, so
                    // swapping is purely a matter of visibility.
                    go.SetActive(it.id == pick);                // 件件都在，只选穿/摆这一件（库存是幕后的流水，她没看见它们的"下线"）
                }
                // 那个它们"替换掉的东西"：有自己模型 → 真隐藏；只换织物（没模型）→ 织物那层染色顶掉旧默认即可
                if (!string.IsNullOrEmpty(slot.replaces) && decor.TryGetValue(slot.replaces, out var oldGo) && oldGo)
                    oldGo.SetActive(chosen == null || tintPack && chosen.prefab == null);
                // A chosen tint is applied; null removes the override and brings back the
                // material's own colour.
                if (tintPack)
                    Tint(slot.tintTargets, slot.tintMaterials,
                         chosen != null && chosen.tint.a > 0.5f ? (Color?)chosen.tint : null);
            }
        }

        /// <summary>给 Body 的远枝上色。
        /// - 不指定材质：渲染器级 PropertyBlock（能盖住 PMX 多材质的材质表格）。
        /// - 指定材质：只改名字匹配的那几个材质槽。
        /// 两种都带解绑。</summary>
        void Tint(string targets, string materials, Color? c)
        {
            var list = new List<Renderer>();
            var parts = targets.Split(',');
            foreach (var rend in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                var t = rend.transform;
                bool hit = false;
                for (int up = 0; up < 3 && t != null && !hit; up++, t = t.parent)
                {
                    foreach (var p in parts)
                        if (p.Trim().Length > 0 && t.name.StartsWith(p.Trim(), StringComparison.Ordinal)) { hit = true; break; }
                }
                if (hit) list.Add(rend);
            }
            var matParts = string.IsNullOrEmpty(materials) ? null : materials.Split(',');
            // One property block is shared across calls and refilled for each renderer before it
            // is used.
            tintBlock ??= new MaterialPropertyBlock();
            foreach (var rend in list)
            {
                if (!rend) continue;
                if (matParts == null)
                {
                    if (c.HasValue)
                    {
                        rend.GetPropertyBlock(tintBlock);
                        tintBlock.SetColor(BaseColorId, c.Value);
                        rend.SetPropertyBlock(tintBlock);
                    }
                    else rend.SetPropertyBlock(null);
                    continue;
                }
                // In material mode the property block is set per material index, so only the
                // matching material slots change.
                var mats = rend.sharedMaterials;
                for (int m = 0; m < mats.Length; m++)
                {
                    var mat = mats[m];
                    if (!mat) continue;
                    bool hit = false;
                    foreach (var p in matParts)
                        if (p.Trim().Length > 0 && mat.name.StartsWith(p.Trim(), StringComparison.Ordinal)) { hit = true; break; }
                    if (!hit) continue;
                    // The block is cleared before reading, so values left from the previous
                    // renderer cannot carry over to this slot.
                    tintBlock.Clear();
                    rend.GetPropertyBlock(tintBlock, m);
                    if (c.HasValue) tintBlock.SetColor(BaseColorId, c.Value);
                    else tintBlock.Clear();
                    rend.SetPropertyBlock(c.HasValue ? tintBlock : null, m);
                }
            }
        }

        /// <summary>纸箱：三个方块拼成的简易箱子（箱体、封箱带、面单）。</summary>
        void ShowBox()
        {
            if (box) return;
            box = new GameObject("Supply_Box");
            box.transform.position = boxPosition;
            box.transform.rotation = Quaternion.Euler(0f, 192f, 0f);
            Cube(box.transform, new Vector3(0f, 0.14f, 0f), new Vector3(0.42f, 0.28f, 0.32f), new Color(0.66f, 0.49f, 0.33f));
            Cube(box.transform, new Vector3(0f, 0.281f, 0f), new Vector3(0.43f, 0.004f, 0.06f), new Color(0.82f, 0.74f, 0.60f));
            Cube(box.transform, new Vector3(0.1f, 0.20f, -0.161f), new Vector3(0.12f, 0.08f, 0.002f), new Color(0.95f, 0.95f, 0.93f));
        }

        /// <summary>
        /// Each cube gets a new URP Lit material and loses its collider, so the box cannot be
        /// bumped into.
        /// </summary>
        static GameObject Cube(Transform parent, Vector3 pos, Vector3 size, Color c)
        {
            var o = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(o.GetComponent<Collider>());
            o.transform.SetParent(parent, false);
            o.transform.localPosition = pos;
            o.transform.localScale = size;
            var mat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            mat.SetColor("_BaseColor", c);
            mat.SetFloat("_Smoothness", 0.2f);
            o.GetComponent<Renderer>().sharedMaterial = mat;
            return o;
        }

        /// <summary>
        /// Every state change is stored and flushed right away, not batched.
        /// </summary>
        void Store()
        {
            SaveGame.Set(Key, s);
            SaveGame.Flush(false);
        }

        static DateTime? Parse(string v)
        {
            // Null or unreadable text gives null; RoundtripKind keeps the kind recorded in "o"
            // strings.
            return DateTime.TryParse(v ?? "", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t) ? t : (DateTime?)null;
        }

        /// <summary>开发者：让所有在途的单子立刻到（编辑器/Dev 面板用）。</summary>
        public void DebugArriveNow() => DevArriveNow();
        internal void DevArriveNow()
        {
            // Backdates every eta by one second and resets nextCheck, so the very next Update
            // delivers all of them.
            foreach (var o in s.orders) o.eta = DateTime.Now.AddSeconds(-1).ToString("o", CultureInfo.InvariantCulture);
            nextCheck = 0f;
        }
        internal void DevGift() => MaybeGift(true);
        internal void DevReset()
        {
            // Destroys the spawned items and the box and starts a new State with welcomed set, so
            // the welcome credits are not granted again.
            foreach (var kv in placed) if (kv.Value) Destroy(kv.Value);
            placed.Clear();
            if (box) Destroy(box);
            s = new State { welcomed = true };
            // With picks now empty, this only shows the replaced decor again and removes tints,
            // because placed is already cleared.
            ApplySlots();
            Store();
        }
    }
}
