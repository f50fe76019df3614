/*
 * Drives a character's day on its own: a coroutine picks the next activity, hands it to the
 * ActivityRunner, waits for it to end, then records the outcome. Decide checks in turn the
 * pomodoro phase, queued player requests, sleep blocks, urgent low needs, leftovers from a recent
 * routine block, the current routine block, and finally a scored pick among the block's free
 * choices. Update runs each frame to drain and refill needs through Needs.Tick, stop the runner
 * when the pomodoro, the sleep block or an overrun says so, and drive the lamp and HUD lines.
 * Finished activities go into a per-day log that rolls into an archive kept by SaveGame as JSON.
 * The component registers as ILifeStatus so other scripts can read the activity, needs and
 * schedule, or queue requests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Game.Contracts;
using Game.Core;
using UnityEngine;

namespace Game.Characters.Life {
    /// <summary>
    /// Guarantees the ActivityRunner that Awake fetches; every decision is carried out through it.
    /// </summary>
    [RequireComponent(typeof(ActivityRunner))]
    public sealed class LifeDirector : MonoBehaviour, ILifeStatus {
        /// <summary>
        /// When unassigned, Loop, Update and GetSchedule do nothing, and NeedValue returns NaN.
        /// </summary>
        public DayPlan plan;
        /// <summary>
        /// While false, Loop waits frame by frame, Update skips its pomodoro, sleep and overtime
        /// stops, and the lamp is released.
        /// </summary>
        [Tooltip("关掉 = 不自己安排（动作试验台测试时关掉）")] public bool autoRun = true;
        [Tooltip("打开游戏后这么多分钟（真实时间）里不出门：刚进来就看不到她会很怪")]
        public float stayHomeFirstMinutes = 15f;
        /// <summary>
        /// Real seconds since startup against minutes times 60: the default 15 gives the first 900
        /// seconds, during which activities with an "away" step are skipped.
        /// </summary>
        private bool StayHome => Time.realtimeSinceStartup < stayHomeFirstMinutes * 60f;
        public Needs Needs { get; } = new Needs();
        /// <summary>
        /// Readable log of decisions and notes; only Remember trims it, dropping the oldest once it
        /// passes 500.
        /// </summary>
        public readonly List<string> History = new List<string>();
        /// <summary>
        /// Ids of the last three finished activities, newest first; Choose penalises repeats from
        /// it.
        /// </summary>
        private readonly List<string> recent = new List<string>();
        /// <summary>
        /// Routine queues keyed "daykey/block label"; each is built once and only drained, so a
        /// block's routine runs at most one round per day key.
        /// </summary>
        private readonly Dictionary<string, Queue<string>> routines = new Dictionary<string, Queue<string>>();
        private readonly System.Random rng = new System.Random();
        /// <summary>
        /// Replaced as a whole by each Request call and drained by Decide.
        /// </summary>
        private readonly Queue<string> requests = new Queue<string>();
        /// <summary>
        /// Items finished under logDay, oldest first, capped at 80 entries.
        /// </summary>
        private readonly List<ScheduleItem> doneLog = new List<ScheduleItem>();
        /// <summary>
        /// Starts far in the past so the first Say is never held back by the 45 second gap.
        /// </summary>
        private float lastSay = -999f;
        /// <summary>
        /// Archived days, newest first; RollDay keeps at most seven.
        /// </summary>
        private readonly List<DayLog> history = new List<DayLog>();
        /// <summary>
        /// Finished count per activity id for todayKey; cleared when the day key changes.
        /// </summary>
        private readonly Dictionary<string, int> doneToday = new Dictionary<string, int>();
        private readonly Queue<string> urgentQueue = new Queue<string>();
        /// <summary>
        /// Last trigger time of each urgent line, in game hours counted as day × 24 + hour.
        /// </summary>
        private readonly Dictionary<string, double> urgentAt = new Dictionary<string, double>();
        /// <summary>
        /// Cache for GoesOut, filled once per id and never cleared.
        /// </summary>
        private readonly Dictionary<string, bool> goesOut = new Dictionary<string, bool>();

        /// <summary>
        /// Set by Loop while an activity runs and null between activities.
        /// </summary>
        public Decision Current { get; private set; }
        /// <summary>
        /// Looked up through Services on every access, so it can be null until a clock registers.
        /// </summary>
        private IDayClock Clock => Services.Get<IDayClock>();
        private IPomodoro Pomo => Services.Get<IPomodoro>();

        private ActivityRunner runner;
        private CharacterActor actor;
        private bool cheerPending;
        private string focusId;
        private int focusTurn;
        private float saveAt;
        private bool lampOff;

        // ============================================================

        private void Awake() {
            runner = GetComponent<ActivityRunner>();
            actor = GetComponent<CharacterActor>();
        }

        /// <summary>
        /// Subscription and registration are undone in OnDisable, keeping enable/disable cycles
        /// balanced.
        /// </summary>
        private void OnEnable() {
            Events.Subscribe<PomodoroChanged>(OnPomodoro);
            Services.Register<ILifeStatus>(this);
        }

        private void OnDisable() {
            Events.Unsubscribe<PomodoroChanged>(OnPomodoro);
            Services.Unregister<ILifeStatus>(this);
            // Passing null clears these HUD lines while the component is off.
            Hud.SetLine("22 她", null);
            Hud.SetLine("23 需求", null);
            // Needs and the day log are saved on disable as well as on quit.
            Needs.Save();
            SaveHistory();
        }

        private void OnApplicationQuit() { Needs.Save(); SaveHistory(); }

        /// <summary>
        /// Needs must be initialised from the plan and history loaded before the decision loop
        /// starts.
        /// </summary>
        private void Start() {
            Needs.Init(plan);
            LoadHistory();
            StartCoroutine(Loop());
        }

        // ---- 对话脚本要读的东西 ----

        public string ActivityLabel => Current != null ? Current.label : "";
        /// <summary>
        /// Asleep needs both a sleep-kind activity and the actor actually lying on the bed.
        /// </summary>
        public bool Asleep => Current != null && Current.kind == "sleep" && Lying;
        /// <summary>
        /// Takes a comma-separated list, e.g. "Read, Tea" queues Read then Tea; earlier requests
        /// are dropped and the reason is kept even for an empty list.
        /// </summary>
        public void Request(string activityId, string reason) {
            requests.Clear();
            requestReason = reason;
            if (string.IsNullOrEmpty(activityId)) { return; }
            foreach (var id in activityId.Split(','))
                if (id.Trim().Length > 0) { requests.Enqueue(id.Trim()); }
        }
        /// <summary>
        /// NaN when nothing is running.
        /// </summary>
        public float ActivityStartHour => Current != null ? Current.startHour : float.NaN;
        public float ActivityEndHour => Current != null ? Current.endHour : float.NaN;
        /// <summary>
        /// NaN for a need the plan does not define.
        /// </summary>
        public float NeedValue(string id) {
            return plan && plan.FindNeed(id) != null ? Needs.Get(id) : float.NaN;
        }
        public string NeedLabel(string id) {
            var n = plan ? plan.FindNeed(id) : null;
            return n != null ? n.label : id;
        }

        /// <summary>
        /// Rate-limited by unscaled time; kinds other than focus, break and sleep speak only when
        /// the random draw is at most 0.55, about 55% of the time.
        /// </summary>
        private void Say(Decision d) {
            // 说话之间至少隔 45 秒，别像闹钟
            if (Time.unscaledTime - lastSay < 45f) { return; }
            // 番茄钟的话都要说；其他事不是每次都说
            if (d.kind != "focus" && d.kind != "break" && d.kind != "sleep" && rng.NextDouble() > 0.55) { return; }
            // An empty line is ignored by SayNow and leaves lastSay unchanged.
            SayNow(LifeLines.For(d.id, rng));
        }

        private void SayNow(string line) {
            if (string.IsNullOrEmpty(line)) { return; }
            // Only lines actually published reset the 45 second gap.
            lastSay = Time.unscaledTime;
            Events.Publish(new CharacterSaid { text = line, seconds = 4f });
        }

        private string requestReason;
        private string logDay;
        private const string KeyHistory = "life.history";

        /// <summary>过了一天把日志归档；只存最近 7 天。</summary>
        private void RollDay(string dk) {
            // Archives only when a previous day key exists and something was logged; the copy
            // matters because doneLog is cleared below.
            if (!string.IsNullOrEmpty(logDay) && doneLog.Count > 0) {
                history.Insert(0, new DayLog { day = logDay, items = new List<ScheduleItem>(doneLog) });
                // Insert at 0 plus removing the last keeps the newest seven days.
                if (history.Count > 7) { history.RemoveAt(history.Count - 1); }
            }
            logDay = dk;
            doneLog.Clear();
            SaveHistory();
        }

        private void SaveHistory() {
            var box = new HistoryData();
            // The current day is stored first with a "today:" prefix so LoadHistory can tell it
            // from archived days.
            if (!string.IsNullOrEmpty(logDay)) { box.days.Add(new DayLog { day = "today:" + logDay, items = new List<ScheduleItem>(doneLog) }); }
            box.days.AddRange(history);
            SaveGame.SetString(KeyHistory, JsonUtility.ToJson(box));
        }

        private void LoadHistory() {
            var json = SaveGame.GetString(KeyHistory, "");
            if (string.IsNullOrEmpty(json)) { return; }
            HistoryData box = null;
            // A parse failure is swallowed, leaving history empty rather than stopping Start.
            try { box = JsonUtility.FromJson<HistoryData>(json); } catch { }
            if (box == null) { return; }
            foreach (var d in box.days) {
                if (d == null) { continue; }
                // Substring(6) strips the six-character "today:" prefix to restore logDay and its
                // items.
                if (d.day.StartsWith("today:")) { logDay = d.day.Substring(6); doneLog.AddRange(d.items); }
                else { history.Add(d); }
            }
        }

        [Serializable] private class DayLog { public string day; public List<ScheduleItem> items = new List<ScheduleItem>(); }
        [Serializable] private class HistoryData { public List<DayLog> days = new List<DayLog>(); }

        public int HistoryCount => history.Count;
        /// <summary>
        /// daysAgo 0 is the newest archived day, not today; out of range clears the list and
        /// returns "".
        /// </summary>
        public string GetHistory(int daysAgo, List<ScheduleItem> into) {
            into.Clear();
            if (daysAgo < 0 || daysAgo >= history.Count) { return ""; }
            into.AddRange(history[daysAgo].items);
            var d = history[daysAgo].day;
            // Day keys like "D3" come from DayKey on an unsynced clock and are shown as day 4.
            if (d.StartsWith("D") && int.TryParse(d.Substring(1), out var n)) { return $"第 {n + 1} 天"; }
            // Eight-digit keys come from DayKey on a synced clock and are shown as month and day.
            if (d.Length == 8 && DateTime.TryParseExact(d, "yyyyMMdd", null, DateTimeStyles.None, out var date)) { return $"{date.Month} 月 {date.Day} 日"; }
            return d;
        }

        /// <summary>现在几点到今晚睡前的计划。state：0 已做完 / 1 正在做 / 2 快了 / 3 之后。</summary>
        public void GetSchedule(List<ScheduleItem> into) {
            // Output order: logged items, the current activity (state 1), then upcoming blocks by
            // start hour.
            into.Clear();
            var c = Clock;
            if (c == null || !plan) { return; }

            // 过零点：把昨天的日志归档（好回答"昨天几点做的几点睡的"）
            if (doneLog.Count > 0 && logDay != DayKey(c)) { RollDay(DayKey(c)); }
            // 今天做完或开始过的，先排上
            if (logDay == DayKey(c)) {
                // The 0.01 hour tolerance keeps an item that started this very moment despite
                // float rounding.
                foreach (var d in doneLog) { if (d.from <= c.Hour + 0.01f) { into.Add(d); } }
            }
            if (Current != null) {
                into.Add(new ScheduleItem { from = Current.startHour, to = Current.endHour, label = Current.label, id = Current.id, state = 1 });
            }
            var next = new List<DayPlan.Block>();
            // Only blocks starting later than now and before 24 are listed, so blocks after
            // midnight are left out.
            foreach (var b in plan.blocks) { if (b != null && b.from > c.Hour && b.from < 24f) { next.Add(b); } }
            next.Sort((a, b) => a.from.CompareTo(b.from));
            var soon = true;
            foreach (var b in next) {
                // A sleep block gets an open end (NaN); the first upcoming block is state 2, the
                // rest 3; id carries the block label, not an activity id.
                into.Add(new ScheduleItem { from = b.from, to = b.kind == "sleep" ? float.NaN : b.to,
                    label = b.kind == "sleep" ? "睡觉" : (b.kind == "free" && (b.label == "上午" || b.label == "下午" || b.label == "晚上")) ? "自由活动" : b.label, id = b.label, state = soon ? 2 : 3 });
                soon = false;
            }
        }

        // ---- 手动 ----

        public void SetAuto(bool on) {
            autoRun = on;
            // Stopping the runner lets Loop finish its bookkeeping for the interrupted activity.
            if (!on && Current != null && runner.Busy) { runner.Stop(); }
        }

        // ---- 主循环：一件事一件事地排 ----

        private IEnumerator Loop() {
            // One frame lets other components finish Awake and register their services.
            yield return null; // 等大家 Awake


            while (true) {
                // 测试任务（"做完一个自己结束"）会把 autoRun 关掉；测完再打开就继续（不 yield 会死循环卡住）
                if (!autoRun || Clock == null || !plan || !runner.book || runner.Busy) { yield return null; continue; }

                var d = Decide();
                // No decision (no block, nothing startable) retries every half second.
                if (d == null) { yield return new WaitForSeconds(0.5f); continue; }
                // 刚进入阶段后用户把游戏退后台，<stayHome> 分钟内不出门（真实时间）
                if (StayHome && GoesOut(d.id)) { History.Add($"    ↳ 刚打开游戏，先不出门：{d.label}"); yield return null; continue; }

                // startedAt is what the quick-failure check and the overtime limit measure
                // against.
                d.startedAt = Time.time;
                var c = Clock;
                d.startHour = c.Hour;
                // 长度：施工 30~45 分钟，家务 10 分钟。点名要做的事照常给更长的时间（你让看书就不能赶人）
                var lengthMinutes = d.seconds > 0 ? d.seconds * RealToGame(c) / 60f : Minutes(d.id);
                // Wraps past midnight: start 23.8 with a 30 minute default length gives 24.3,
                // stored as 0.3; with 600 real seconds at scale 1, length is 10 minutes.
                d.endHour = Mathf.Repeat(d.startHour + lengthMinutes / 60f, 24f);
                Current = d;
                // Re-arms the Update overtime guard for this activity.
                overtime = false;
                Say(d);
                Remember(d);
                // Resumes when the runner ends the activity or is stopped by Update, SetAuto or
                // OnPomodoro.
                yield return runner.Run(d.id, d.seconds);

                recent.Insert(0, d.id);
                if (recent.Count > 3) { recent.RemoveAt(3); }
                var dk = DayKey(Clock);
                if (dk != todayKey) { todayKey = dk; doneToday.Clear(); }
                doneToday[d.id] = doneToday.TryGetValue(d.id, out var n) ? n + 1 : 1;
                // 做了就记一笔：现在几点到几点
                var c2 = Clock;
                // gameMinutes is accumulated by Update; runs shorter than 2 game minutes are not
                // logged.
                if (c2 != null && d.gameMinutes >= 2f) {
                    var key = DayKey(c2);
                    // An activity finishing after midnight rolls the day first, so it is logged
                    // under the new day.
                    if (key != logDay) { RollDay(key); }
                    doneLog.Add(new ScheduleItem { from = d.startHour, to = c2.Hour, label = d.label, id = d.id, state = 0 });
                    if (doneLog.Count > 80) { doneLog.RemoveAt(0); }
                }
                Current = null;

                // Under half a second counts as a failed start: wait a second to avoid tight
                // retries, and grant no bonus.
                if (Time.time - d.startedAt < 0.5f) {
                    // 刚开始就结束了（播不出来/ 被叫停）：停一会儿免得打转
                    History.Add($"    ↳ 没做成：{d.label}");
                    yield return new WaitForSeconds(1f);
                } else {
                    ApplyBonus(d.id);
                }
            }
        }

        private void Update() {
            var c = Clock;
            if (c == null || !plan) { return; }

            // Frame time in game minutes: a 0.5 s frame at scale 60 gives 0.5 game minutes.
            var dt = Time.deltaTime * RealToGame(c) / 60f;
            var asleep = Lying && Current != null && Current.kind == "sleep";
            // 按活动标的减幅归账；"回这段" 类活动 real 动作归零，减幅由活动 needs 行直接给
            var act = Current != null && runner.book ? runner.book.Find(Current.id) : null;
            // Feeds both the 2 minute logging check in Loop and the refill window below.
            if (Current != null) { Current.gameMinutes += dt; }
            // 阶段完成后由活动继续减（睡觉保持 100%，保底 10 分钟后开始衰减）
            var satisfying = act != null && runner.Busy && !asleep
                           && (Current.kind == "focus" || Current.gameMinutes <= Mathf.Max(1f, act.minutes) * 1.2f);
            // The activity refills its needs only while running and not asleep, and for non-focus
            // kinds only up to 1.2 × its listed minutes (20 listed gives 24 game minutes);
            // otherwise only decay applies.
            Needs.Tick(dt, asleep, satisfying ? act.needs : null);

            // Needs are saved at most once per 60 unscaled seconds.
            if (Time.unscaledTime > saveAt) { saveAt = Time.unscaledTime + 60f; Needs.Save(); }

            // 番茄钟的时间不够了，停下来就睡
            if (autoRun && Current != null && runner.Busy) {
                var pomo = Pomo;
                // A missing pomodoro service counts as idle.
                var pomoIdle = pomo == null ? true : pomo.Phase == PomodoroPhase.Idle;
                var blk = plan.BlockAt(c.Hour);
                var quiet = blk != null && blk.kind == "sleep";
                // Sleep outside a sleep block with no pomodoro is stopped so she gets up;
                // otherwise, inside a sleep block, other non-wake activities are stopped once more
                // than half an hour in. Repeat handles midnight: a block from 23 at hour 0.2 gives
                // 1.2.
                if (Current.kind == "sleep" && !quiet && pomoIdle) { runner.Stop(); }
                // 到睡眠时间了，在干的事（不是她自己的起床/收拾）也停下来
                else if (pomoIdle && quiet && Current.kind != "sleep" && Current.kind != "wake"
                         && Mathf.Repeat(c.Hour - blk.from, 24f) > 0.5f) { runner.Stop(); }
            }

            // 卡死保险：一件事所有步骤之间的间歇加起来远超正常时长 → 停掉走到 finally（现有等待没有超时）
            if (autoRun && Current != null && runner.Busy && !overtime) {
                // Real-second limit: seconds 600 gives 990; a non-positive length gets a flat 600.
                var limit = Current.seconds > 0 ? Current.seconds * 1.5f + 90f : 600f;
                if (Time.time - Current.startedAt > limit) {
                    // Setting overtime makes the guard fire once per activity; Loop clears it for
                    // the next.
                    overtime = true;
                    runner.Stop();
                    History.Add($"    ↳ 超时，叫停：{Current.label}（{runner.StepText}）");
                    Debug.LogWarning($"[Life] {Current.id} 超时（{Time.time - Current.startedAt:0}s > {limit:0}s），停在：{runner.StepText}");
                }
            }

            // 半夜有灯
            var lamp = Services.Get<IRoomLights>();
            if (lamp != null) {
                var wantOff = autoRun && Current != null && Current.kind == "sleep" && Lying;
                // The lamp call is made only on change: false while she sleeps in bed, null
                // otherwise.
                if (wantOff != lampOff) { lampOff = wantOff; lamp.SetLamp(wantOff ? (bool?)false : null); }
            }

            // The line is cleared when nothing runs and autoRun is off.
            Hud.SetLine("22 她", Current != null ? "她：" + Current.label + "（" + Current.reason + "）" : (autoRun ? "她：想下一件事…" : null));
            Hud.SetLine("23 需求", Needs.Describe());
        }

        // ------------------------------------------------------------

        private void OnPomodoro(PomodoroChanged e) {
            // 专注/休息的口头禅（trigger 绑不住广播事件，直接做）
            if (e.phase == PomodoroPhase.Focus && e.previous == PomodoroPhase.Idle) { SayNow(LifeLines.Pick(LifeLines.FocusStart, rng)); }
            else if (e.phase == PomodoroPhase.Focus) { SayNow(LifeLines.Pick(LifeLines.BreakOver, rng)); }
            else if (e.previous == PomodoroPhase.Focus && e.phase != PomodoroPhase.Idle && e.finishedNaturally) { SayNow(LifeLines.Pick(LifeLines.RoundDone, rng)); }
            else if (e.phase == PomodoroPhase.Idle && e.previous != PomodoroPhase.Idle) { SayNow(LifeLines.Pick(LifeLines.Stopped, rng)); }
            // Entering focus from another phase clears focusId so Decide takes the next focus
            // activity in rotation.
            if (e.phase == PomodoroPhase.Focus && e.previous != PomodoroPhase.Focus) { focusId = null; }
            // 做完一轮休息（自然到时，不是到点睡觉停掉的）→ 回来鼓掌
            if (e.previous == PomodoroPhase.Focus && (e.phase == PomodoroPhase.Short || e.phase == PomodoroPhase.Long)) {
                // Only a naturally finished focus round queues the cheer. Any phase change with
                // autoRun on stops the current activity so Decide re-plans for the new phase.
                if (e.finishedNaturally) { cheerPending = true; }
            }
            // 轮次变了，手上的事重排
            if (autoRun && runner.Busy) { runner.Stop(); }
        }

        // ---- 该做什么 ----

        private bool Lying => actor.Seated && actor.Place == "Bed_Lie";

        /// <summary>
        /// Each branch returns the first fitting decision; null means nothing could start and Loop
        /// retries.
        /// </summary>
        private Decision Decide() {
            var c = Clock;
            var hour = c.Hour;
            var pomo = Pomo;

            if (pomo != null && pomo.Phase != PomodoroPhase.Idle) {
                // Any active pomodoro phase first gets her out of bed.
                if (Lying) { return D("WakeUp", -1f, "wake", "番茄钟开始了，起来陪你"); }
                if (pomo.Phase == PomodoroPhase.Focus) {
                    if (focusId == null) {
                        var w = DayPlan.Weighted(plan.focusActivities);
                        // Round-robin over the weighted list by focusTurn, which advances once per
                        // new focus round; an empty list falls back to Study.
                        focusId = w.Count > 0 ? w[focusTurn++ % w.Count].Key : "Study";
                    }
                    // 指了看书就翻书陪着，不叫她去装插座
                    var tg = Services.Get<ITogether>();
                    var chosen = tg != null ? tg.FocusActivity : null;
                    // An activity chosen through ITogether overrides the rotation if the runner's
                    // book knows it.
                    var focusNow = !string.IsNullOrEmpty(chosen) && runner.book != null && runner.book.Find(chosen) != null ? chosen : focusId;
                    // Remaining + 1 lets the activity outlast the phase, so the phase change stops
                    // it; while paused, 30 seconds then re-decide.
                    return D(focusNow, pomo.Paused ? 30f : pomo.Remaining + 1f, "focus", pomo.Paused ? "番茄钟暂停中，接着等你" : "番茄钟：陪你专注");
                }
                // The cheer runs at most once per finished round and only if the book has it.
                if (cheerPending && runner.book.Find(plan.cheerActivity) != null) {
                    cheerPending = false;
                    return D(plan.cheerActivity, -1f, "break", "完成一轮，为你鼓掌");
                }
                var pick = Choose(DayPlan.Weighted(plan.breakActivities), out var breakWhy);
                if (pick == null) { return null; }
                return D(pick, pomo.Remaining, "break", "番茄钟休息：" + breakWhy);
            }

            // 你点了名的？先做你点的（番茄钟上面，休息时间内，睡眠时段照旧睡觉）
            while (requests.Count > 0 && !Lying && runner.book != null) {
                // Requests are consumed as tried, so unknown or unstartable ones are dropped.
                var want = requests.Dequeue();
                if (runner.book.Find(want) != null && runner.CanStart(want, out _)) {
                    return D(want, -1f, "request", requestReason);
                }
            }

            var block = plan.BlockAt(hour);
            // Hours without a block yield no decision.
            if (block == null) { return null;
            }
            var leftMinutes = block.HoursLeft(hour) * 60f;

            // Sleep is sized to the real seconds left in the block.
            if (block.kind == "sleep") { return D("Sleep", GameToReal(c, leftMinutes), "sleep", Lying ? "接着睡" : "该睡觉了"); }
            if (Lying) { return D("WakeUp", -1f, "wake", "起床"); }

            // 紧急补给：需求掉下来了，先补上（比如玩椅子附近游戏到饿也不吃 / 半夜 3 点不睡觉）
            if (Urgent(c, leftMinutes) is { } urgent) { return urgent; }

            // Key of the current block's routine for today, e.g. "D2/" plus the label.
            var segKey = DayKey(c) + "/" + block.label;

            // 上一段有没做完的话，做完了再排下一段（不然半夜洗衣服一半）
            var unfinished = LastPassedRoutine(hour, block);
            // A carry left from an older routine is dropped when another routine is now the latest
            // unfinished one.
            if (carryKey != null && unfinished != null && carryKey != DayKey(c) + "/" + unfinished.label && carryKey != segKey) { carryKey = null; }
            if (carryKey != null && carryKey != segKey && carryKey.StartsWith(DayKey(c) + "/")
                && routines.TryGetValue(carryKey, out var carry)) {
                // Items from the carried routine that cannot start are dequeued and lost.
                while (carry.Count > 0) {
                    var id = carry.Dequeue();
                    if (runner.CanStart(id, out _)) {
                        return D(id, GameToReal(c, Minutes(id)), "routine", "补上：" + carryKey.Substring(carryKey.IndexOf('/') + 1));
                    }
                }
            }
            // A carry pointing anywhere but the current block is cleared here once its queue is
            // exhausted.
            if (carryKey != segKey) { carryKey = null; }

            // 上一段没做完就先接着做（不会跳过中间那段）；一段只排一轮（篮子用完就结束，禁止所有段都重排的死循环）
            if (unfinished != null) {
                var prevKey = DayKey(c) + "/" + unfinished.label;
                // Builds the passed block's queue once; later calls only drain it.
                if (!routines.TryGetValue(prevKey, out var carry2)) { routines[prevKey] = carry2 = BuildRoutine(unfinished, prevKey); }
                while (carry2.Count > 0) {
                    var id = carry2.Dequeue();
                    if (runner.CanStart(id, out _)) {
                        carryKey = prevKey;
                        return D(id, GameToReal(c, Minutes(id)), "routine", "补上：" + unfinished.label);
                    }
                }
            }

            // Routine blocks run their queue in order, one round per day; when empty, fall through
            // to free choices.
            if (block.kind == "routine") {
                // 固定流程（早上 / 晚睡前）：按挂着的次序做一轮；都做完了就结束
                if (!routines.TryGetValue(segKey, out var q)) { routines[segKey] = q = BuildRoutine(block, segKey); }
                while (q.Count > 0) {
                    var id = q.Dequeue();
                    if (runner.CanStart(id, out _)) {
                        // A routine with items left marks itself carried, so they continue if the
                        // block ends first.
                        if (q.Count > 0) { carryKey = segKey; }   // 没做完，记下来下一段接着做
                        // Length is capped to the block's remaining game minutes.
                        return D(id, GameToReal(c, Mathf.Min(Minutes(id), leftMinutes)), "routine", block.label);
                    }
                }
            }

            // Free choice: e.g. 20 listed minutes with a draw of 0.5 gives 20, cut to 12 if 12
            // remain, and never below 3.
            var freeId = Choose(DayPlan.Weighted(block.choices), out var why);
            if (freeId == null) { return null; }
            var minutes = Mathf.Min(Minutes(freeId) * (0.8f + 0.4f * (float)rng.NextDouble()), Mathf.Max(3f, leftMinutes));
            return D(freeId, GameToReal(c, minutes), "free", block.label + "：" + why);
        }

        /// <summary>上一段留了没做完的日程（比如 22:00 后 20 分钟，再长就顶掉睡眠了就先睡）。</summary>
        private DayPlan.Block LastPassedRoutine(float hour, DayPlan.Block current) {
            // Nearest routine block that ended at or before now within plan.carryHours; blocks
            // crossing midnight are skipped. Routine 21–22 at hour 22.3 with carryHours 1 gives
            // ago 0.3.
            DayPlan.Block best = null;
            // plan.carryHours：隔几小时还能顾得上
            var bestAgo = float.MaxValue;
            foreach (var b in plan.blocks) {
                if (b == null || b == current || b.kind != "routine" || b.from > b.to || b.to > hour) { continue; }
                var ago = hour - b.to;
                if (ago <= plan.carryHours && ago < bestAgo) { bestAgo = ago; best = b; }
            }
            return best;
        }

        // ------------------------------------------------------------

        /// <summary>bonus 行："ActivityId: need+12, need2+4"。</summary>
        private void ApplyBonus(string id) {
            // Matches lines by exact id before the colon; parts split on commas and spaces, so
            // "fun +12" becomes "fun" and "+12" and is ignored.
            if (string.IsNullOrEmpty(plan.bonus)) { return; }
            foreach (var raw in plan.bonus.Split('\n')) {
                var line = raw.Trim();
                var colon = line.IndexOf(':');
                if (colon <= 0 || line.Substring(0, colon).Trim() != id) { continue; }
                foreach (var part in line.Substring(colon + 1).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
                    var p = part.IndexOf('+');
                    if (p > 0 && float.TryParse(part.Substring(p + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) {
                        // Adds the bonus to the current value through Needs.Set.
                        Needs.Set(part.Substring(0, p).Trim(), Needs.Get(part.Substring(0, p).Trim()) + v);
                    }
                }
            }
        }

        /// <summary>需求快掉底了就先补（不然吃饭"几乎不能自己进入"）。</summary>
        private Decision Urgent(IDayClock clock, float leftMinutes) {
            // Rescans only once the previous queue is drained; lines look like
            // "hunger<25:Eat|Snack", ids split on commas or bars.
            if (urgentQueue.Count == 0 && !string.IsNullOrEmpty(plan.urgent)) {
                foreach (var raw in plan.urgent.Split('\n')) {
                    var line = raw.Trim();
                    var lt = line.IndexOf('<');
                    var colon = line.IndexOf(':');
                    if (lt <= 0 || colon <= lt) { continue; }
                    var need = line.Substring(0, lt).Trim();
                    if (!float.TryParse(line.Substring(lt + 1, colon - lt - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var below)) { continue; }
                    if (Needs.Get(need) >= below) { continue; }
                    var now = clock.Day * 24d + clock.Hour;
                    // Each line re-triggers after 1.5 game hours; a clock that went backwards (now
                    // < last) resets the cooldown.
                    if (urgentAt.TryGetValue(line, out var last) && now - last < 1.5 && now >= last) { continue; }
                    urgentAt[line] = now;
                    foreach (var id in line.Substring(colon + 1).Split(new[] { ',', '|' }, StringSplitOptions.RemoveEmptyEntries)) {
                        urgentQueue.Enqueue(id.Trim());
                    }
                    var n = plan.FindNeed(need);
                    urgentReason = $"{(n != null ? n.label : need)}太低了（{Mathf.RoundToInt(Needs.Get(need))}）";
                    // Only the first triggered line per scan queues activities.
                    break;
                }
            }
            while (urgentQueue.Count > 0) {
                var id = urgentQueue.Dequeue();
                if (runner.CanStart(id, out _)) {
                    // Ids that cannot start are dropped until one starts or the queue empties.
                    return D(id, GameToReal(clock, Minutes(id)), "routine", urgentReason);
                }
            }
            return null;
        }

        // ------------------------------------------------------------

        private Queue<string> BuildRoutine(DayPlan.Block block, string key) {
            // "ActivityId?0.7" 有 70% 的可能挂这条目（比如睡前 Skincare? Lotion?: 不天天邦）
            var q = new Queue<string>();
            // Seeded from the key's hash, so optional items depend on the key rather than on rng.
            var rand = new System.Random(key.GetHashCode());
            foreach (var raw in block.routine.Split(new[] { '\n', '|' }, StringSplitOptions.RemoveEmptyEntries)) {
                var id = raw.Trim();
                if (id.Length == 0) { continue; }
                var q0 = id.IndexOf('?');
                if (q0 > 0) {
                    // "Lotion?0.7" is kept when the draw is at most 0.7; an unparsable chance
                    // counts as 1, always kept.
                    if (!float.TryParse(id.Substring(q0 + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var chance)) { chance = 1f; }
                    id = id.Substring(0, q0).Trim();
                    if (rand.NextDouble() > chance) { continue; }   // 这轮不挂
                }
                q.Enqueue(id);
            }
            return q;
        }

        /// <summary>
        /// Score = 0.4 × weight + need pressure + up to 0.7 random, minus 3 if last done or 1.5 if
        /// among the last three, minus 0.35 per finish today.
        /// </summary>
        private string Choose(List<KeyValuePair<string, float>> options, out string why) {
            why = "";
            string best = null;
            var bestScore = float.MinValue;
            foreach (var o in options) {
                var act = runner.book.Find(o.Key);
                if (act == null || !runner.CanStart(o.Key, out _)) { continue; }
                // 在家有人时不跑出去（书包/超市回家阶段也会被选到）
                if (StayHome && GoesOut(o.Key)) { continue; }
                float pressure = 0f;
                string lowest = null;
                var lowestValue = 101f;
                foreach (var need in act.needs) {
                    var v = Needs.Get(need);
                    // Each need adds (1 − value/100) × 1.2: a need at 40 adds 0.72.
                    pressure += (1f - v / 100f) * 1.2f;
                    if (v < lowestValue) { lowestValue = v; lowest = need; }
                }
                // Counts from a previous day are ignored until Loop resets doneToday.
                var doneN = doneToday.TryGetValue(o.Key, out var n) && todayKey == DayKey(Clock) ? n : 0;   // 跨天归零
                var score = 0.4f * o.Value + pressure + (float)rng.NextDouble() * 0.7f - (recent.Contains(o.Key) ? (recent[0] == o.Key ? 3f : 1.5f) : 0f) - 0.35f * doneN;
                if (score > bestScore) {
                    bestScore = score; best = o.Key;
                    // 解释用的需求名：plan.needs 没有的名字（无实体活动用临时名 "mood"）会崩溃
                    var nd = lowest != null ? plan.FindNeed(lowest) : null;
                    var lbl = nd != null ? nd.label : null;
                    // The reason names the lowest need only if the plan knows it and it is under
                    // 50.
                    why = lbl != null && lowestValue < 50f ? $"{lbl}有点低（{Mathf.RoundToInt(lowestValue)}）" : "想做";
                }
            }
            return best;
        }

        // ------------------------------------------------------------

        private bool overtime;

        private string todayKey;

        private string urgentReason;

        // ------------------------------------------------------------

        /// <summary>这个活动会让她出门（工具栏备料/拿书包——在家有人时禁止）</summary>
        private bool GoesOut(string id) {
            // True if any script line, after a leading "~", starts with "away"; the result,
            // including false for unknown ids, is cached per id.
            if (string.IsNullOrEmpty(id) || runner.book == null) { return false; }
            if (goesOut.TryGetValue(id, out var known)) { return known; }
            var act = runner.book.Find(id);
            known = false;
            if (act != null && act.script != null)
                foreach (var raw in act.script.Split('\n')) {
                    // 可选步 "~away" 的目的地是随机抽的——真正会"藏起来"的路线也是这样写的
                    var line = raw.Trim().TrimStart('~').Trim();
                    if (line.StartsWith("away")) { known = true; break; }
                }
            goesOut[id] = known;
            return known;
        }

        private Decision D(string id, float seconds, string kind, string reason) {
            // The label falls back to the id when the book lacks the activity or its label is
            // empty.
            var act = runner.book.Find(id);
            return new Decision {
                id = id,
                label = act != null && !string.IsNullOrEmpty(act.label) ? act.label : id,
                kind = kind,
                reason = reason,
                seconds = seconds
            };
        }

        private float Minutes(string id) {
            var act = runner.book.Find(id);
            // Unknown activities default to 10 minutes; known ones get at least 1.
            return act == null ? 10f : Mathf.Max(1f, act.minutes);
        }

        /// <summary>
        /// Scale is treated as 1 when the clock follows real time.
        /// </summary>
        private static float RealToGame(IDayClock c) { return c.SyncedToRealTime ? 1f : c.Scale; }
        private static float GameToReal(IDayClock c, float gameMinutes) {
            // Game minutes to real seconds: 30 at scale 60 gives 30 s; the 0.01 floor avoids
            // dividing by zero.
            return gameMinutes * 60f / Mathf.Max(0.01f, RealToGame(c));
        }

        /// <summary>
        /// Routine key whose leftovers Decide finishes before the current block's own work.
        /// </summary>
        private string carryKey;

        private static string DayKey(IDayClock c) {
            // Synced clocks key by the local date, others by "D" plus the day number; logs,
            // routines and counters all rely on this.
            return c.SyncedToRealTime ? DateTime.Now.ToString("yyyyMMdd") : "D" + c.Day;
        }

        private void Remember(Decision d) {
            var c = Clock;
            // Hour 13.75 is stamped as 13:45.
            var stamp = c != null ? $"{DayKey(c)} {(int)c.Hour:00}:{(int)(c.Hour % 1f * 60):00}" : "";
            History.Add($"{stamp}  {d.label}（{d.reason}）  {Needs.Describe()}");
            if (History.Count > 500) { History.RemoveAt(0); }
        }

        // ------------------------------------------------------------

        public sealed class Decision {
            public string id;
            public string label;
            public string reason;
            public string kind;
            /// <summary>
            /// Real seconds; a non-positive value gives a default planned length and the flat 600
            /// second overtime limit.
            /// </summary>
            public float seconds;
            public float startedAt;
            /// <summary>
            /// Game minutes elapsed, accumulated by Update while this decision is current.
            /// </summary>
            public float gameMinutes;
            /// <summary>这件事的游戏时间段（时间管理界面用）</summary>
            public float startHour = float.NaN;
            /// <summary>
            /// Wrapped into 0–24, so it can be below startHour across midnight.
            /// </summary>
            public float endHour = float.NaN;
        }
    }
}
