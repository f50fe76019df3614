/*
 * Puts a UI Toolkit panel on a desk monitor in the scene, showing the shared focus session as
 * idle, focusing, review or renewal. Start finds the monitor's renderer and points a new
 * PanelSettings at a RenderTexture. It builds the element tree once through Build, then swaps that
 * texture into a copy of the screen material. Update polls the ITogether and IPomodoro services
 * four times a second. It only changes texts and toggles the "hidden" and st-* classes, so
 * elements are never created or removed after Build. OnDestroy puts the original material array
 * back and destroys everything Start created.
 */
using Game.Contracts;
using UnityEngine;
using UnityEngine.UIElements;
using Game.Core;

namespace Game.Presentation
{
    /// <summary>
    /// 通讯终端（UI Toolkit）：把两人一起专注的状态画到桌上一块显示器里。
    ///
    /// UI 渲染到一张贴图，再替换掉显示器屏幕那个材质槽的贴图。
    ///
    ///   一个终端四种状态，分段子面板切换（不用滚动、不用 Tab）：
    ///     闲置 · 一起专注 · 回顾 · 续期
    /// </summary>
    public sealed class CommTerminal : MonoBehaviour
    {
        /// <summary>
        /// Resolved once with GameObject.Find in Start; if no object has this name, the component
        /// disables itself and changes nothing.
        /// </summary>
        [Tooltip("用哪块屏幕（场景物体名）")]
        public string monitorName = "Desk_Monitor_L";

        /// <summary>
        /// Must be smaller than the renderer's sharedMaterials length, otherwise Start disables the
        /// component.
        /// </summary>
        [Tooltip("屏幕是第几个材质")]
        public int screenMaterialIndex = 2;

        /// <summary>
        /// Sets both the RenderTexture dimensions in Start and the explicit width and height of the
        /// root elements in Build.
        /// </summary>
        [Tooltip("贴图大小（屏幕 0.254 × 0.454 米，竖的）")]
        public Vector2Int size = new Vector2Int(450, 800);

        /// <summary>
        /// Written into all three RGB channels of _BaseColor on the copied material, so values
        /// above 1 brighten the texture.
        /// </summary>
        [Tooltip("屏幕亮度")]
        public float brightness = 1.15f;

        RenderTexture rt;
        PanelSettings ps;
        GameObject host;
        UIDocument doc;
        Material mat;
        Renderer rend;
        /// <summary>
        /// The untouched array from Start, kept so OnDestroy can assign it back.
        /// </summary>
        Material[] original;

        // 元素
        VisualElement root, app, dot, youBlock, resultRow, countBlock, herBar, stuck;
        Label status, timer, youTask, herTask, resultYou, resultHer, days, daysUnit, dateLine,
              youGoal, herGoal, herStage, foot;
        /// <summary>
        /// Unscaled-time threshold; Update returns early until it is reached.
        /// </summary>
        float nextRefresh;

        void Start()
        {
            // rend is assigned inside the condition, so the checks short-circuit in order: object,
            // Renderer, then enough material slots.
            var go = GameObject.Find(monitorName);
            if (!go || !(rend = go.GetComponent<Renderer>()) ||
                rend.sharedMaterials.Length <= screenMaterialIndex) { enabled = false; return; }
            original = rend.sharedMaterials;
            // The screen's current _BaseMap texture is reused by Build as the panel's background
            // image.
            var wall = original[screenMaterialIndex].GetTexture("_BaseMap");

            rt = new RenderTexture(new RenderTextureDescriptor(size.x, size.y, RenderTextureFormat.ARGB32, 24)
                { sRGB = true })
            { name = "CommTerminal", filterMode = FilterMode.Bilinear };
            rt.Create();

            ps = ScriptableObject.CreateInstance<PanelSettings>();
            ps.name = "CommTerminal Panel";
            ps.targetTexture = rt;
            ps.scaleMode = PanelScaleMode.ConstantPixelSize;  // 1 panel px = 1 贴图像素
            ps.clearColor = true;
            ps.colorClearValue = Color.black;
            ps.sortingOrder = -10;
            ps.themeStyleSheet = ScriptableObject.CreateInstance<ThemeStyleSheet>();
            // Maps every screen position to NaN, so screen pointer positions land on no element of
            // this off-screen panel.
            ps.SetScreenToPanelSpaceFunction(_ => new Vector2(float.NaN, float.NaN));

            host = new GameObject("[CommTerminal UI]");
            doc = host.AddComponent<UIDocument>();
            doc.panelSettings = ps;
            Build(wall);

            // Working on a copy leaves the shared material asset, and any other renderer using it,
            // unchanged.
            mat = new Material(original[screenMaterialIndex]) { name = "CommTerminal Screen" };
            mat.SetTexture("_BaseMap", rt);
            mat.SetColor("_BaseColor", new Color(brightness, brightness, brightness, 1));
            // sharedMaterials must be assigned as a whole array for a slot change to take effect,
            // hence clone, replace, assign.
            var arr = (Material[])original.Clone();
            arr[screenMaterialIndex] = mat;
            rend.sharedMaterials = arr;
        }

        void OnDestroy()
        {
            // The original array is restored before the copied material is destroyed, so the
            // renderer is never left pointing at a destroyed material.
            if (rend && original != null) rend.sharedMaterials = original;
            if (mat) Destroy(mat);
            if (rt) { rt.Release(); Destroy(rt); }
            if (ps) Destroy(ps);
            if (host) Destroy(host);
        }

        // ────────────────── 构图 ──────────────────

        static VisualElement Box(VisualElement p, params string[] cls)
        {
            // Ignoring picking keeps every element out of pointer hit tests; the order of Box and
            // Text calls is the layout order.
            var v = new VisualElement { pickingMode = PickingMode.Ignore };
            foreach (var c in cls) v.AddToClassList(c);
            p.Add(v);
            return v;
        }
        static Label Text(VisualElement p, string t, params string[] cls)
        {
            var l = new Label(t) { pickingMode = PickingMode.Ignore };
            foreach (var c in cls) l.AddToClassList(c);
            p.Add(l);
            return l;
        }

        /// <summary>
        /// Clears the root and recreates the whole tree, storing the labels and blocks that Update
        /// later fills or hides. The "hidden" toggles only have an effect through rules in the
        /// Terminal style sheet.
        /// </summary>
        void Build(Texture wall)
        {
            var rv = doc.rootVisualElement;
            rv.Clear();
            rv.pickingMode = PickingMode.Ignore;
            rv.style.width = size.x;
            rv.style.height = size.y;
            var sheet = Resources.Load<StyleSheet>("Terminal");
            if (sheet) rv.styleSheets.Add(sheet);

            root = Box(rv, "term-root");
            root.style.position = Position.Absolute;
            root.style.left = root.style.top = 0;
            root.style.width = size.x;
            root.style.height = size.y;
            // Only a Texture2D can become a background here; any other texture type leaves the
            // root without a background image.
            if (wall is Texture2D t2) root.style.backgroundImage = new StyleBackground(t2);

            app = Box(root, "term-app");

            // ② 头
            var head = Box(app, "term-head");
            dot = Box(head, "term-dot");
            Text(head, "地面通讯", "term-title", "term-medium");

            // ③ 状态行 + 倒计时
            status = Text(app, "", "term-status", "term-medium");
            timer  = Text(app, "", "term-timer", "term-medium");

            // ③.5 这一轮两人各自的任务
            youBlock = Box(app, "term-block");
            Text(youBlock, "地面（你）", "term-cap");
            youTask = Text(youBlock, "", "term-task", "term-medium");
            Text(youBlock, "小站（她）", "term-cap");
            herTask = Text(youBlock, "", "term-task", "term-medium");

            // ③.6 上轮战绩
            resultRow = Box(app, "term-block");
            Text(resultRow, "这一轮", "term-cap");
            resultYou = Text(resultRow, "", "term-task", "term-medium");
            resultHer = Text(resultRow, "", "term-task", "term-medium");

            // ④ 离截止日 + 阶段目标
            countBlock = Box(app, "term-count");
            var cr = Box(countBlock, "term-count-row");
            days = Text(cr, "", "term-days", "term-medium");
            daysUnit = Text(cr, "天", "term-days-unit");
            dateLine = Text(countBlock, "", "term-cap");

            youGoal = Text(app, "", "term-goal");
            herGoal = Text(app, "", "term-goal");
            herBar = Box(app, "term-bar");
            // The fill is the bar's only child, which Update reaches as herBar[0] to set its
            // width.
            Box(herBar, "term-bar-fill");
            herStage = Text(app, "", "term-cap");

            // ⑤ 卡住提示条 + 累计
            stuck = Text(app, "她卡住了 · 等你一起", "term-stuck");
            foot = Text(app, "", "term-foot");
        }

        // ────────────────── 刷新 ──────────────────

        // 这一轮结果的文字
        static string Word(RoundResult r) =>
            r == RoundResult.Done ? "完成 ✓" : r == RoundResult.Partial ? "做了一部分" :
            r == RoundResult.Failed ? "没完成" : "没汇报";

        void Update()
        {
            if (root == null || Time.unscaledTime < nextRefresh) return;
            // Unscaled time keeps the refresh going even when Time.timeScale is 0.
            nextRefresh = Time.unscaledTime + 0.25f;

            // Either service may be null. pom.Paused below is safe because focus is true only when
            // pom supplied the Focus phase.
            var tg = Services.Get<ITogether>();
            var pom = Services.Get<IPomodoro>();
            var ph = pom != null ? pom.Phase : PomodoroPhase.Idle;
            bool focus = ph == PomodoroPhase.Focus;
            bool undecl = tg != null && tg.AwaitingReport;
            // Last-round results are shown only during a break, when no report is pending and your
            // result is not Missing.
            bool showResult = tg != null && !undecl && tg.YourLastResult != RoundResult.Missing &&
                              (ph == PomodoroPhase.Break || ph == PomodoroPhase.LongBreak);

            // 头上的状态点和状态行
            string state =
                focus ? (pom.Paused ? "paused" : "focus") :
                (undecl || showResult) ? "done" :
                ph != PomodoroPhase.Idle ? "break" : "online";
            // Exactly one st-* class stays enabled on app. Priority: focus/paused, then done, then
            // break, then online. For example, Break with showResult gives "done", and Break
            // without it gives "break".
            foreach (var c in new[] { "st-focus", "st-paused", "st-done", "st-break", "st-online" })
                app.EnableInClassList(c, c == "st-" + state);
            status.text =
                state == "focus" ? "地面 · 专注中" :
                state == "paused" ? "地面 · 暂停" :
                state == "done" ? "这一轮结束 ✓" :
                state == "break" ? "休息中" : "地面 · 在线";

            // The countdown is empty while idle or when there is no pomodoro service.
            timer.text = pom != null && ph != PomodoroPhase.Idle
                ? Format(pom.Remaining) : "";

            // 这一轮两人的任务
            bool roundTasks = tg != null && (focus || undecl);
            youBlock.EnableInClassList("hidden", !roundTasks);
            if (roundTasks)
            {
                youTask.text = string.IsNullOrEmpty(tg.YourRoundTask) ? "（没写任务）" : tg.YourRoundTask;
                herTask.text = string.IsNullOrEmpty(tg.HerRoundTask) ? "……" : tg.HerRoundTask;
            }

            // 上轮战绩
            resultRow.EnableInClassList("hidden", !showResult);
            if (showResult)
            {
                resultYou.text = "你：" + Word(tg.YourLastResult);
                resultHer.text = "她：" + Word(tg.HerLastResult);
            }

            // 截止日
            bool hasGoal = tg != null && tg.HasGoal;
            // int.MinValue marks "no goal"; Deadline.Value below relies on Deadline being set
            // whenever HasGoal is true.
            int left = hasGoal ? tg.DaysLeft : int.MinValue;
            bool hideGoal = (focus || undecl || showResult);
            // The countdown block is hidden during focus, but its texts are still refreshed.
            countBlock.EnableInClassList("hidden", left == int.MinValue || focus);
            if (left != int.MinValue)
            {
                var d = tg.Deadline.Value;
                // A negative count is shown as 0 with "已截止". For example, left = -3 shows "0 已截止",
                // and left = 0 shows "0 今天".
                days.text = Mathf.Max(0, left).ToString();
                daysUnit.text = left == 0 ? "今天" : (left > 0 ? "天" : "已截止");
                dateLine.text = $"离 {d.Month} 月 {d.Day} 日 · 同一天截止";
            }

            // 个人 / 合作目标
            youGoal.EnableInClassList("hidden", !hasGoal || focus);
            herGoal.EnableInClassList("hidden", tg == null || focus);
            herBar.EnableInClassList("hidden", tg == null || focus);
            herStage.EnableInClassList("hidden", tg == null || hideGoal);
            if (tg != null)
            {
                if (hasGoal)
                    youGoal.text = "你 · " + (tg.Kind == GoalKind.Common ? "（没说）" : tg.YourGoal);
                // The percentage label uses unclamped progress while the bar is clamped. For
                // HerProgress 1.2 the label reads "120%" and the bar stays at 100%.
                herGoal.text = "她 · " + tg.HerGoal + $"  {Mathf.RoundToInt(tg.HerProgress * 100)}%";
                herBar[0].style.width = Length.Percent(Mathf.Clamp01(tg.HerProgress) * 100);
                herStage.text = tg.HerStage;
            }

            // 她卡住时的提示条
            stuck.EnableInClassList("hidden", tg == null || !tg.HerStuck);

            // 累计
            foot.text = tg != null && tg.RoundsTogether > 0
                ? $"一起专注 {tg.RoundsTogether} 轮 · {tg.MinutesTogether / 60f:0.0} 小时" : "";
        }

        /// <summary>
        /// Rounds up, so 59.2 seconds becomes 60 and prints "01:00"; "00:00" appears only once the
        /// remaining time is zero or less.
        /// </summary>
        static string Format(float seconds)
        {
            int s = Mathf.CeilToInt(seconds);
            return $"{s / 60:00}:{s % 60:00}";
        }
    }
}
