/*
 * Draws the current month onto the page of a scene object. Start finds the named renderer, builds
 * a UI Toolkit panel that renders into a RenderTexture, and gives a copy of the page material that
 * texture as its base map. Build lays out the title, a weekday header starting on Monday and an
 * empty wrapping grid once. At most once per real second, Update rebuilds the grid and the footer,
 * and only when the date, deadline, birthday, holiday or Loc.Version differs from what was last
 * drawn. OnDestroy puts the original materials back and destroys what Start created.
 */
using System;
using Game.Contracts;
using Game.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation
{
    /// <summary>
    /// 墙上的挂历（UI Toolkit）：把这个月的月历画到房间里挂历那张纸上。
    /// 今天画圈，一起的截止日、她的生日做记号，底下一行写今天的节日或离截止日还有几天
    /// （"我把我们的截止日写到墙上的日历上了"）。Like CommTerminal: the page is a panel
    /// rendered into a texture that replaces the page material's base map. No such object
    /// in the scene, nothing to do.
    /// </summary>
    public sealed class WallCalendar : MonoBehaviour
    {
        [Tooltip("挂历（场景物体名）")]
        public string pageName = "Wall_Calendar";

        [Tooltip("纸是第几个材质")]
        public int pageMaterialIndex = 0;

        [Tooltip("贴图大小（竖的）")]
        public Vector2Int size = new Vector2Int(420, 560);

        /// <summary>
        /// The week starts on Monday, so indexes 5 and 6 are the weekend and are inked red in the
        /// header.
        /// </summary>
        static readonly string[] WeekDays = { "一", "二", "三", "四", "五", "六", "日" };
        static readonly Color Ink = new Color(0.16f, 0.16f, 0.2f), Red = new Color(0.86f, 0.24f, 0.24f);

        RenderTexture rt;
        PanelSettings ps;
        GameObject host;
        UIDocument doc;
        Material mat;
        Renderer rend;
        Material[] original;
        VisualElement grid;
        Label month, foot;
        /// <summary>
        /// Signature of the inputs last drawn; it is empty until the first refresh, so the first
        /// refresh always draws.
        /// </summary>
        string shown = "";
        float nextRefresh;

        void Start()
        {
            var go = GameObject.Find(pageName);
            // Without the object, a Renderer or a material at the index, the component disables
            // itself, so Update never runs and grid stays null.
            if (!go || !(rend = go.GetComponent<Renderer>()) ||
                rend.sharedMaterials.Length <= pageMaterialIndex) { enabled = false; return; }
            // Kept so that OnDestroy can put the renderer's shared materials back as they were.
            original = rend.sharedMaterials;

            rt = new RenderTexture(size.x, size.y, 0) { name = "WallCalendar" };
            rt.Create();
            ps = ScriptableObject.CreateInstance<PanelSettings>();
            ps.name = "WallCalendar Panel";
            ps.targetTexture = rt;
            // Constant pixel size keeps one panel pixel per texture pixel, which matches the root
            // element that Build sizes to the texture.
            ps.scaleMode = PanelScaleMode.ConstantPixelSize;
            // Clearing to the paper colour gives the page its background behind the labels.
            ps.clearColor = true;
            ps.colorClearValue = new Color(0.97f, 0.95f, 0.9f);
            ps.sortingOrder = -11;
            // An empty theme stylesheet is assigned, and the labels get their look from the inline
            // styles set in Text and Cell.
            ps.themeStyleSheet = ScriptableObject.CreateInstance<ThemeStyleSheet>();
            // Off screen: no pointer lands on the page.
            ps.SetScreenToPanelSpaceFunction(_ => new Vector2(float.NaN, float.NaN));

            host = new GameObject("[WallCalendar UI]");
            doc = host.AddComponent<UIDocument>();
            doc.panelSettings = ps;
            Build();

            // The page material is copied rather than edited, so the original material keeps its
            // own base map.
            mat = new Material(original[pageMaterialIndex]) { name = "WallCalendar Page" };
            mat.SetTexture("_BaseMap", rt);
            // A cloned array with only the page slot replaced is assigned, which leaves original
            // intact for OnDestroy.
            var arr = (Material[])original.Clone();
            arr[pageMaterialIndex] = mat;
            rend.sharedMaterials = arr;
        }

        void OnDestroy()
        {
            // The originals are restored before mat is destroyed, so the renderer is not left
            // pointing at the destroyed copy.
            if (rend && original != null) rend.sharedMaterials = original;
            if (mat) Destroy(mat);
            // Release frees the texture's GPU surface before the object itself is destroyed.
            if (rt) { rt.Release(); Destroy(rt); }
            if (ps) Destroy(ps);
            if (host) Destroy(host);
        }

        /// <summary>
        /// Creates a label that ignores picking, styles its size and colour inline, and appends it
        /// to p.
        /// </summary>
        static Label Text(VisualElement p, string t, float fontSize, Color color)
        {
            var l = new Label(t) { pickingMode = PickingMode.Ignore };
            l.style.fontSize = fontSize;
            l.style.color = color;
            p.Add(l);
            return l;
        }

        void Build()
        {
            var rv = doc.rootVisualElement;
            rv.Clear();
            rv.pickingMode = PickingMode.Ignore;
            rv.style.width = size.x;
            rv.style.height = size.y;
            rv.style.paddingTop = rv.style.paddingLeft = rv.style.paddingRight = 24;
            month = Text(rv, "", 40, Ink);
            var head = new VisualElement { pickingMode = PickingMode.Ignore };
            head.style.flexDirection = FlexDirection.Row;
            rv.Add(head);
            for (int i = 0; i < 7; i++)
                Text(head, WeekDays[i], 18, i >= 5 ? Red : Ink).style.width = Length.Percent(100f / 7f);
            grid = new VisualElement { pickingMode = PickingMode.Ignore };
            grid.style.flexDirection = FlexDirection.Row;
            // With cells a seventh wide, wrapping breaks the grid into one row per week.
            grid.style.flexWrap = Wrap.Wrap;
            rv.Add(grid);
            foot = Text(rv, "", 20, Red);
        }

        void Update()
        {
            // grid is null when Start disabled the component, and nextRefresh limits the work to
            // once per real second.
            if (grid == null || Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 1f;
            var cal = Services.Get<ICalendar>();
            var tg = Services.Get<ITogether>();
            var today = cal?.Today ?? DateTime.Now.Date;
            DateTime? deadline = tg != null && tg.HasGoal ? tg.Deadline : null;
            var birthday = cal?.Birthday;
            string holiday = cal != null && cal.Holiday.Length > 0 ? cal.HolidayName(cal.Holiday) : "";
            // A null deadline or birthday adds empty text to the signature, so setting or clearing
            // either one still changes it.
            string sig = today.ToString("yyyy-MM-dd") + "|" + deadline + "|" + birthday + "|" + holiday + "|" + Loc.Version;
            if (sig == shown) return;
            shown = sig;

            month.text = string.Format("{0} 年 {1} 月", today.Year, today.Month);
            grid.Clear();
            var first = new DateTime(today.Year, today.Month, 1);
            // DayOfWeek counts Sunday as 0, and shifting by 6 mod 7 gives Monday 0 to Sunday 6,
            // which is the number of blank cells before the 1st. A month starting on a Wednesday
            // (3) gets 2 blanks; one starting on a Sunday (0) gets 6.
            int lead = ((int)first.DayOfWeek + 6) % 7;   // Monday first
            for (int i = 0; i < lead; i++) Cell(null, false, false, false);
            // The loop walks from the 1st until AddDays steps into the next month; the birthday
            // matches on month and day only, because its stored year is fixed.
            for (var d = first; d.Month == today.Month; d = d.AddDays(1))
                Cell(d, d == today, deadline.HasValue && deadline.Value.Date == d,
                     birthday.HasValue && birthday.Value.Month == d.Month && birthday.Value.Day == d.Day);

            // int.MinValue marks "no deadline" so that neither countdown case matches. A holiday
            // name wins over the countdown, and a past deadline leaves the footer empty. For
            // example, a deadline 3 days ahead gives 离截止日还有 3 天.
            int left = deadline.HasValue ? (deadline.Value.Date - today).Days : int.MinValue;
            foot.text = holiday.Length > 0 ? holiday
                      : left > 0 ? string.Format("离截止日还有 {0} 天", left)
                      : left == 0 ? "今天截止" : "";
        }

        void Cell(DateTime? d, bool today, bool deadline, bool birthday)
        {
            var cell = new VisualElement { pickingMode = PickingMode.Ignore };
            cell.style.width = Length.Percent(100f / 7f);
            cell.style.height = 56;
            grid.Add(cell);
            // The blank cells before the 1st stay empty but still take up their grid slot.
            if (!d.HasValue) return;
            bool weekend = d.Value.DayOfWeek == DayOfWeek.Saturday || d.Value.DayOfWeek == DayOfWeek.Sunday;
            var num = Text(cell, d.Value.Day.ToString(), 24, weekend ? Red : Ink);
            if (today)
            {
                // 今天：红笔画一个圈
                num.style.borderTopWidth = num.style.borderBottomWidth = num.style.borderLeftWidth = num.style.borderRightWidth = 2;
                // Equal 2 px red borders with a corner radius of 20 turn the number's box into a
                // ring.
                num.style.borderTopColor = num.style.borderBottomColor = num.style.borderLeftColor = num.style.borderRightColor = Red;
                num.style.borderTopLeftRadius = num.style.borderTopRightRadius =
                    num.style.borderBottomLeftRadius = num.style.borderBottomRightRadius = 20;
            }
            // A day that is both the deadline and the birthday shows only the deadline mark.
            if (deadline) Text(cell, "截止", 13, Red);
            else if (birthday) Text(cell, "生日", 13, Red);
        }
    }
}
