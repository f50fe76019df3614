/*
 * Runs a shared-goal feature: the player sets a goal while she works on a matching track, with
 * progress, stage, stuck state and mood kept in one serialized State under a single save key.
 * Progress comes from two sources, Pomodoro focus rounds in OnPomodoro and game-clock hours spent
 * on a focus activity in Update→Tick, and both go through Advance. Advance can halt her at a stage
 * boundary until stuckNeed drops to zero and Breakthrough runs. Each focus round ends with
 * awaiting set, and Report pairs the player's result with her pending one. SetGoal and FinishGoal
 * replace State but carry over mood, history, keepsakes and daily minutes.
 */
using Game.Characters.Body;
using Game.Characters.Life;
using Game.Contracts;
using Game.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Game.Characters.Together
{
    /// <summary>
    /// 「一起」：你定一个目标，她那边也接一件自己的事。
    /// 进度由番茄钟专注和她自己在书桌前学习推进；她会卡住、会慌、会交代这一轮做得怎么样。
    /// 她的心情影响她做得怎么样（<see cref="Efficiency"/>）。
    /// </summary>
    public sealed class TogetherDirector : MonoBehaviour, ITogether
    {
        /// <summary>
        /// Save key for the whole State, read in Awake and written by Store.
        /// </summary>
        const string Key = "together";

        /// <summary>她自己在书桌前学 3 小时（游戏时间）= 几天的量。</summary>
        [Tooltip("她自己在书桌前学 3 小时（游戏时间）= 几天的量")]
        public float soloPerThreeHours = 0.6f;

        /// <summary>和你一起专注（一个番茄钟）= 几天的量。</summary>
        [Tooltip("一起专注一轮（25 分钟）= 几天的量")]
        public float togetherPerRound = 0.15f;

        /// <summary>每推进一整段（到下一个阶段），这个概率会卡住。</summary>
        [Tooltip("每过一段卡住的概率")]
        [Range(0f, 1f)]
        public float stuckChance = 0.35f;

        /// <summary>
        /// Compared with SaveGame.Away in Greet.
        /// </summary>
        [Tooltip("离开多久回来她会打招呼（小时）")]
        public float greetAfterHours = 12f;

        // ---------- 状态 ----------

        [Serializable] private class Past            // 做完 / 放下的旧目标
        {
            /// <summary>
            /// Snapshot written by Archive when a goal is replaced or finished.
            /// </summary>
            public int kind; public string yourGoal; public string herGoal; public string deadline;
            public string setOn; public string finishedOn; public string outcome;
            public float herProgress; public int rounds; public float minutes;
        }

        /// <summary>
        /// One entry per day, filled by AddHerMinutes only while Tick sees her working.
        /// </summary>
        [Serializable] private class DayMinutes      // 她某天学了多久
        {
            public string d; public float m;            // d: yyyyMMdd
        }

        /// <summary>
        /// Internal so the panel and KeepsakeShelf can read Keeps and LastKeep; created by
        /// FinishGoal and DevKeep.
        /// </summary>
        [Serializable] internal class Keep           // 留念——做完或没做完都攒
        {
            public int kind;
            public string yourGoal;
            public string herGoal;
            public string outcome;                      // "pass" / "fail" / "giveup"
            public string day;                          // yyyyMMdd
            public int rounds;
            public float herProgress;
        }

        /// <summary>
        /// The entire persisted state; its field defaults define a fresh goal (Empty kind, mood 60,
        /// results -1).
        /// </summary>
        [Serializable] private class State
        {
            public bool has;
            public int kind = (int)GoalKind.Empty;
            public string yourGoal = "";
            public string deadline = "";                // "yyyyMMdd" 或空
            public string setOn = "";                   // 定下日（算日均进度用）
            /// <summary>
            /// With n stages, the boundaries sit at k/n; Advance compares progress against them.
            /// </summary>
            public float progress;                      // 0..1
            public int stage;                           // 当前阶段下标
            /// <summary>
            /// While true, Advance does nothing; it is cleared only when Breakthrough runs because
            /// stuckNeed fell to zero or below.
            /// </summary>
            public bool stuck;
            /// <summary>
            /// Set to 1 on getting stuck and reduced by 0.45 per encouragement, by 0.5×fraction+0.1
            /// per focus round, and by 0.15 per working game hour.
            /// </summary>
            public float stuckNeed;                     // 还要多少才能缓过来
            public float mood = 60f;
            public string herTask = "";                 // 她这一轮在做的
            public string yourTask = "";                // 你这一轮在做的
            public bool awaiting;                       // 等你交代这一轮
            /// <summary>
            /// -1 marks no result; the others are RoundResult values cast to int.
            /// </summary>
            public int pendingHer = -1;                 // 该她交代的这一轮
            public int herResult = -1;
            public int yourResult = -1;
            public int rounds;                          // 一起做了几轮
            public float minutes;                       // 一起学了多久（分钟）
            /// <summary>
            /// Round-trip "o" UTC string, read back with ParseIso.
            /// </summary>
            public string lastEncourage = "";           // 上次「我陪你」的时间，一小时一次
            public bool asked;                          // 有没有问过「想不想一起」
            public string askLater = "";                // 点了「下次」——那一天不再提
            public string deadlineSaid = "";            // 期限这天说过话了（日期去重）
            public string weekSaid = "";                // 周报这周看过了
            public List<Past> history = new List<Past>(); // 放下的、做完的
            public List<Keep> keeps = new List<Keep>();   // 留念
            public List<DayMinutes> herDays = new List<DayMinutes>(); // 她每天学了多久
        }

        /// <summary>
        /// One generator for line choices, round outcomes and stuck rolls.
        /// </summary>
        readonly System.Random rng = new System.Random();
        State s;
        /// <summary>
        /// Must match s.kind; reassigned every time s is replaced.
        /// </summary>
        TogetherBook.Track track;
        LifeDirector life;
        ActivityRunner runner;
        CharacterFace face;
        /// <summary>
        /// unscaledTime threshold for the once-a-minute save; starting at 0 makes the first Update
        /// save.
        /// </summary>
        float saveAt;
        /// <summary>
        /// True after a focus round or an encouragement while stuck, false on getting stuck;
        /// Breakthrough passes it on to choose its line.
        /// </summary>
        bool recentTogether;

        internal string LastFinishedGoal { get; private set; } = "";   // 刚做完/放下的目标（面板用）
        internal Keep LastKeep { get; private set; }                    // 刚攒下的留念（提示用）
        /// <summary>
        /// Returns the live list itself, so callers see later additions.
        /// </summary>
        internal List<Keep> Keeps => s.keeps;

        /// <summary>
        /// Day keys are compared as plain strings to dedupe per day.
        /// </summary>
        static string D(DateTime d) => d.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        /// <summary>
        /// Null, empty or malformed text gives null, so an empty deadline means no deadline.
        /// </summary>
        static DateTime? ParseD(string s)
            => DateTime.TryParseExact(s ?? "", "yyyyMMdd", CultureInfo.InvariantCulture,
                                      DateTimeStyles.None, out var d) ? d : (DateTime?)null;
        /// <summary>
        /// Uses the ICalendar service when one is registered, otherwise the local system date.
        /// </summary>
        DateTime Today =>
            Game.Core.Services.Get<Game.Contracts.ICalendar>()?.Today ?? DateTime.Now.Date;

        // ---------- 查询 ----------

        public bool HasGoal => s.has;
        public GoalKind Kind => (GoalKind)s.kind;
        public string YourGoal => s.yourGoal;
        public DateTime? Deadline => ParseD(s.deadline);
        public int DaysLeft
        {
            get
            {
                // int.MinValue stands for no deadline; callers check Deadline before showing it.
                var d = Deadline; if (d == null) return int.MinValue;
                // Both sides are dates, so this counts whole days: 0 on the day itself, 3 when it
                // is three days off, negative once it has passed.
                return (int)Math.Round((d.Value - Today).TotalDays);
            }
        }
        public string HerGoal => track.herGoal;
        public float HerProgress => s.progress;
        /// <summary>
        /// While stuck, shows the stage she is trying to enter; e.g. 4 stages, stage 1 and stuck
        /// gives index 2, clamped to the last stage.
        /// </summary>
        public int HerStageIndex => Mathf.Clamp(s.stage + (s.stuck ? 1 : 0), 0, track.stages.Length - 1);
        public int HerStageCount => track.stages.Length;
        /// <summary>
        /// stageFormat gets the 1-based stage number and the stage name.
        /// </summary>
        public string HerStage => string.Format(track.stageFormat,
            HerStageIndex + 1, track.stages[HerStageIndex]);
        public bool HerStuck => s.stuck;
        public float HerMood => s.mood;
        public string HerRoundTask => s.herTask;
        public string YourRoundTask => s.yourTask;
        public bool AwaitingReport => s.awaiting;
        public RoundResult HerLastResult => (RoundResult)s.herResult;
        public RoundResult YourLastResult => (RoundResult)s.yourResult;
        public int RoundsTogether => s.rounds;
        public float MinutesTogether => s.minutes;

        /// <summary>这一类目标叫什么。</summary>
        public string KindLabel(GoalKind k) => TogetherBook.Label(k);

        /// <summary>「一起」此刻她那边该放着的活动 id。</summary>
        public string FocusActivity => Kind == GoalKind.Exercise ? "Stretch"
            : (Kind == GoalKind.Coding || Kind == GoalKind.Creation || Kind == GoalKind.Language)
                ? (s.stuck ? "ComputerStuck" : "Computer") : (s.stuck ? "StudyStuck" : "Study");

        /// <summary>她某天学了几分钟（0 = 那天没学过）。</summary>
        public float HerMinutesOn(DateTime date)
        {
            var k = D(date);
            for (int i = 0; i < s.herDays.Count; i++) if (s.herDays[i].d == k) return s.herDays[i].m;
            return 0f;
        }

        void AddHerMinutes(float minutes)
        {
            // Finds or creates today's entry; new entries go at the end, so index 0 is the oldest
            // and is dropped once there are more than 400.
            var k = D(Today); DayMinutes d = null;
            for (int i = 0; i < s.herDays.Count; i++) if (s.herDays[i].d == k) { d = s.herDays[i]; break; }
            if (d == null) { d = new DayMinutes { d = k }; s.herDays.Add(d);
                while (s.herDays.Count > 400) s.herDays.RemoveAt(0); }
            d.m += minutes;
        }

        /// <summary>没目标、没问过、今天也没推迟过——该不该主动问一句。</summary>
        public bool ShouldAskGoal => !s.has && !s.asked && s.askLater != D(Today);

        public void PostponeAsk() { s.askLater = D(Today); Store(); }

        // ---------- 事件 ----------

        public void SetGoal(GoalKind kind, string yourGoal, DateTime? deadline)
        {
            // The goal being replaced goes into history before the state is wiped.
            if (s.has) Archive("replaced");
            // Only these carry over; rounds, minutes, stuck state, the encourage cooldown and the
            // day/week dedupe markers all reset.
            var mood = s.mood; var hist = s.history; var days = s.herDays; var keeps = s.keeps;
            s = new State { has = true, kind = (int)kind, yourGoal = (yourGoal ?? "").Trim(),
                            deadline = deadline.HasValue ? D(deadline.Value) : "",
                            setOn = D(Today), mood = mood, asked = true, history = hist,
                            herDays = days, keeps = keeps };
            // Refreshed before Say because the goal-set line uses track.herGoal.
            track = TogetherBook.For(kind);
            Store();
            Say(TogetherBook.GoalSet(rng, track.herGoal, deadline.HasValue), 6f);
            Face("smile", 4f);
            Publish("goal");
        }

        /// <summary>做完了 / 没做完 / 放下了。</summary>
        /// <param name="outcome">pass / fail / giveup</param>
        public void FinishGoal(string outcome)
        {
            if (!s.has) return;
            // Judged from progress alone, whatever the outcome string is; it only picks the line.
            bool pass = s.progress >= 0.8f;
            // Must run before s is replaced, because it reads the current fields.
            Archive(outcome);
            // 留念：一起做过至少一轮，或她那边进度过了三成才留
            bool keep = s.rounds >= 1 || s.progress >= 0.3f;
            if (keep)
            {
                LastKeep = new Keep { kind = s.kind, yourGoal = s.yourGoal, herGoal = track.herGoal,
                                      outcome = outcome, day = D(Today), rounds = s.rounds,
                                      herProgress = s.progress };
                s.keeps.Add(LastKeep);
            }
            else LastKeep = null;
            // Saved before the reset clears yourGoal.
            LastFinishedGoal = s.yourGoal;
            Say(TogetherBook.Finished(rng, outcome, pass), 6f);
            Face(outcome == "pass" ? "happy" : outcome == "fail" ? "shy" : "smile", 5f);
            // 这一项清了——换成空目标
            var hist = s.history; var mood = s.mood; var days = s.herDays; var keeps = s.keeps;
            // asked stays true, so ShouldAskGoal stays false after a goal ends.
            s = new State { keeps = keeps, herDays = days, has = false, kind = (int)GoalKind.Empty, asked = true,
                            mood = mood, history = hist };
            track = TogetherBook.For(GoalKind.Empty);
            Store();
            Publish("finish");
            // The keepsake line comes 7 seconds after the finish line and reads LastKeep at that
            // moment.
            if (keep) { Publish("keepsake"); Invoke(nameof(SayKeepsake), 7f); }
        }

        void SayKeepsake()
        {
            Say(TogetherBook.KeepsakeLine(rng, LastKeep != null && LastKeep.outcome == "pass"), 5f);
            Face("smile", 4f);
        }

        /// <summary>有期限的目标，今天是它的最后一天。</summary>
        public bool DeadlineToday => s.has && Deadline != null && DaysLeft == 0;

        /// <summary>你交代了这一轮。她也交代了——一起才算做完。</summary>
        public void Report(RoundResult you)
        {
            // One report per round: awaiting is set when a focus round ends and cleared here, or
            // when the next focus starts.
            if (!s.awaiting) return;
            s.awaiting = false;
            s.yourResult = (int)you;
            // Her result was rolled at round end and held in pendingHer until now.
            s.herResult = s.pendingHer;
            var her = (RoundResult)s.herResult;
            // Only the player's Done raises mood; the clamp keeps it in 0..100.
            if (you == RoundResult.Done) s.mood += 2f;
            s.mood = Mathf.Clamp(s.mood, 0f, 100f);
            Store();
            Say(TogetherBook.Report(rng, you, her), 5);
            if (you == RoundResult.Done && her == RoundResult.Done) Face("happy", 4f);
            else if (her == RoundResult.Stuck && you != RoundResult.Stuck) Face("troubled", 3f);
            else Face("smile", 3f);
            Publish("report");
        }

        /// <summary>「我陪你」——不帮忙做事，只是陪着；
        /// 她的心情回一点，卡住时也缓得快一些。一小时一次。</summary>
        public bool Encourage()
        {
            // The cooldown uses the real UTC clock, not game time; an empty or unreadable stamp
            // means no cooldown.
            var last = ParseIso(s.lastEncourage);
            if (last != null && (DateTime.UtcNow - last.Value).TotalMinutes < 60)
                return false;
            s.lastEncourage = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            var was = s.stuck;
            s.mood = Mathf.Clamp(s.mood + 8f, 0f, 100f);
            if (s.stuck)
            {
                // From a fresh stuck state of 1, one encouragement leaves 0.55.
                s.stuckNeed -= 0.45f;            // 一句话摆脱不了，但确实快了一截
                recentTogether = true;
            }
            Say(TogetherBook.Encouraged(rng, was), 4);
            Face(was ? "shy" : "happy", 3f);
            Store();
            Publish("encourage");
            // Checked after Store, so Breakthrough's changes are saved on the next Store.
            if (s.stuck && s.stuckNeed <= 0f) Breakthrough();
            return true;
        }

        // ---------- 推进 ----------

        void Awake()
        {
            s = SaveGame.Get<State>(Key);
            // Lists are null-guarded so later Add and scan calls work on loaded data.
            s.history ??= new List<Past>();
            s.keeps ??= new List<Keep>();
            s.herDays ??= new List<DayMinutes>();
            track = TogetherBook.For((GoalKind)s.kind);
            // Keeps track.stages indexing in range for the loaded kind.
            s.stage = Mathf.Clamp(s.stage, 0, track.stages.Length - 1);
        }

        void OnEnable()
        {
            Game.Core.Services.Register<ITogether>(this);
            Game.Core.Events.Subscribe<PomodoroChanged>(OnPomodoro);
            Game.Core.Events.Subscribe<DateChanged>(OnDate);
        }

        void OnDisable()
        {
            Game.Core.Services.Unregister<ITogether>(this);
            Game.Core.Events.Unsubscribe<PomodoroChanged>(OnPomodoro);
            Game.Core.Events.Unsubscribe<DateChanged>(OnDate);
            // Saves on disable; passing null to SetLine clears the HUD line.
            Store();
            Game.Core.Hud.SetLine("24 一起", null);
        }

        void Start()
        {
            // Resolved here, not in Awake, so life, runner and face can still be null and every
            // use checks them.
            life = GetComponent<LifeDirector>();
            runner = GetComponent<ActivityRunner>();
            face = GetComponentInParent<CharacterFace>();
            if (face == null) face = GetComponentInChildren<CharacterFace>();
            Invoke(nameof(Greet), 4f);
            // A separate shelf object that reads keepsakes from this director.
            new GameObject("[Keepsakes]").AddComponent<KeepsakeShelf>().source = this;
            if (!GetComponent<FocusProps>()) gameObject.AddComponent<FocusProps>();
        }

        void Greet()
        {
            // 离开够久才回来打招呼
            if (SaveGame.PreviousSeen != null && SaveGame.Away.TotalHours >= greetAfterHours)
            {
                Face("surprised", 1f);
                Invoke(nameof(GreetSmile), 1f);
                Say(TogetherBook.Greeting(rng, SaveGame.Away, track.herGoal), 5f);
            }
            CheckDeadline();
        }

        void GreetSmile() => Face("smile", 4f);

        void OnDate(DateChanged e) { CheckDeadline(); }

        void CheckDeadline()
        {
            // deadlineSaid holds at most one line per day; she speaks on the day itself and at 7,
            // 3 and 1 days left, and says nothing after it passes.
            if (!s.has || Deadline == null) return;
            var left = DaysLeft;
            var today = D(Today);
            if (s.deadlineSaid == today) return;          // 今天只说一次
            if (left == 0)
            {
                s.deadlineSaid = today;
                Say(TogetherBook.DeadlineToday(rng), 5f);
                Publish("deadline");
                Store();
            }
            else if (left > 0 && (left == 7 || left == 3 || left == 1))
            {
                s.deadlineSaid = today;
                Say(TogetherBook.DeadlineSoon(rng, left), 5f);
                Store();
            }
        }

        /// <summary>番茄钟换阶段：专注结束时结算这一轮，专注开始时她挑这一轮要做的事。</summary>
        void OnPomodoro(PomodoroChanged e)
        {
            // Focus under 60 seconds is ignored. A single change can both end a focus and start
            // another, so both blocks can run.
            if (e.previous == PomodoroPhase.Focus && e.focusedSeconds >= 60f)
            {
                float mins = e.focusedSeconds / 60f; s.rounds++; s.minutes += mins;
                // 她的心情影响这一轮做得怎么样
                s.mood = Mathf.Clamp(s.mood + 3f, 0f, 100f);
                // e.g. mood 60 rises to 63, giving 0.55+0.189=0.739 (0.439 if stuck); the next
                // 0.22 of the roll is Partial and the rest Stuck.
                float chance = 0.55f + s.mood * 0.003f - (s.stuck ? 0.3f : 0f);
                var roll = (float)rng.NextDouble();
                var her = roll < chance ? RoundResult.Done
                        : roll < chance + 0.22f ? RoundResult.Partial : RoundResult.Stuck;
                // Rounds shorter than 15 minutes can reach Partial at best.
                if (mins < 15f && her == RoundResult.Done) her = RoundResult.Partial;
                s.pendingHer = (int)her;
                float frac = her == RoundResult.Done ? 1f
                           : her == RoundResult.Partial ? 0.6f : 0.25f;
                recentTogether = true;
                if (s.stuck)
                {
                    // A Done round takes 0.6 off, so two clear a fresh stuck state of 1.
                    s.stuckNeed -= 0.5f * frac + 0.1f;
                    if (s.stuckNeed <= 0f) Breakthrough();
                }
                else Advance(togetherPerRound * (mins / 25f) * frac * Efficiency());
                s.awaiting = true;
                Store();
                Publish("round-end");
            }
            if (e.phase == PomodoroPhase.Focus)
            {
                if (s.awaiting)                      // 没交代上一轮就开始下一轮——她接着算
                {
                    s.awaiting = false; s.yourResult = -1; s.herResult = s.pendingHer;
                }
                s.herTask = PickTask();
                // Empty when no Pomodoro service or task is available.
                s.yourTask = Game.Core.Services.Get<Game.Contracts.IPomodoro>()?.Task ?? "";
                s.herResult = s.yourResult = -1;
                Store();
                // 等她接上自己的动画再说出来
                pendingLine = TogetherBook.RoundStart(
                    rng, s.herTask, s.stuck, track.stages[HerStageIndex]);
                CancelInvoke(nameof(SayPending));      // 只留最近那一句
                Invoke(nameof(SayPending), 4.2f);
                Publish("round-start");
            }
        }

        /// <summary>专注还在进行时才说这一轮开始的话。</summary>
        void SayPending()
        {
            // Skips the line if the focus ended in the meantime or no Pomodoro service exists.
            var p = Game.Core.Services.Get<Game.Contracts.IPomodoro>();
            if (p != null && p.Phase == PomodoroPhase.Focus)
                Say(pendingLine, 4);
        }
        string pendingLine;

        string PickTask()
        {
            var stage = track.stages[HerStageIndex];
            // A random template with {s} replaced by the displayed stage name.
            return track.tasks[rng.Next(track.tasks.Length)].Replace("{s}", stage);
        }

        float DailyRate()
        {
            var due = Deadline; var set = ParseD(s.setOn);
            // With a deadline, one day's worth spreads the goal from setOn to due, at least 7
            // days: due in 20 days gives 1/20, due in 3 days gives 1/7.
            if (!s.has || due == null || set == null) return 1f / 30f;  // 没期限：一个月上下
            var days = Mathf.Max(7f, (float)(due.Value - set.Value).TotalDays);
            return 1f / days;
        }

        /// <summary>她做事快慢：心情越好越快，没精神时慢一截。</summary>
        float Efficiency()
        {
            // Mood 0 gives 0.6, 50 gives 0.9, 100 gives 1.2; low energy then multiplies by 0.7, so
            // mood 60 gives 0.96, or 0.672.
            var efficiency = Mathf.Lerp(0.6f, 1.2f, s.mood / 100f);
            if (life != null && life.Needs.Get("energy") < 25f) efficiency *= 0.7f;
            return efficiency;
        }

        void Advance(float days)
        {
            if (days <= 0f || s.stuck) return;
            int n = track.stages.Length;
            float before = s.progress;
            s.progress = Mathf.Min(1f, s.progress + days * DailyRate());
            // 卡住：只在跨入一个新阶段的那一下卡
            int crossed = Mathf.Min(n - 1, Mathf.FloorToInt(s.progress * n + 1e-5f));
            if (crossed > s.stage)
            {
                // 心情低落的时候更容易卡住
                bool stuck = rng.NextDouble() < stuckChance + (s.mood < 40f ? 0.2f : 0f);
                if (stuck)
                {
                    // Pulled just under the boundary so she stays in the old stage, e.g. n=4 and
                    // crossed 2 give 0.4999.
                    s.progress = (float)crossed / n - 0.0001f;
                    s.stuck = true; s.stuckNeed = 1f;
                    recentTogether = false;
                    s.mood = Mathf.Clamp(s.mood - 10f, 0f, 100f);
                    Say(TogetherBook.Stuck(rng, track.stages[crossed]), 4);
                    Face("troubled", 5f);
                    Publish("stuck");
                    return;
                }
                s.stage = crossed;
            }
            s.progress = Mathf.Min(1f, s.progress);
            // With no deadline, progress rolls over to the start once full; with a deadline it
            // stays at 1.
            if (Deadline == null && s.progress >= 1f) { s.progress = 0f; s.stage = 0; }  // 无期限：滚动推进
        }

        void Breakthrough()
        {
            int n = track.stages.Length;
            s.stuck = false; s.stuckNeed = 0f;
            // One stage forward, capped at the last; progress is lifted just past that stage's
            // start, e.g. n=4 and stage 2 give at least 0.501. Callers do the Store.
            s.stage = Mathf.Min(n - 1, s.stage + 1);
            s.progress = Mathf.Max(s.progress, (float)s.stage / n + 0.001f);
            s.mood = Mathf.Clamp(s.mood + 15f, 0f, 100f);
            Say(TogetherBook.Breakthrough(rng, track.stages[s.stage], recentTogether), 5);
            Face("proud", 6f);
            Publish("breakthrough");
        }

        /// <summary>
        /// NaN until the first clock sample, so the first frame only records a baseline.
        /// </summary>
        double lastClockHours = double.NaN;

        void Update()
        {
            var clock = Game.Core.Services.Get<Game.Contracts.IDayClock>();
            if (clock != null)
            {
                var now = clock.Day * 24d + clock.Hour;
                if (!double.IsNaN(lastClockHours))
                {
                    var dHours = now - lastClockHours;
                    // An hour that wrapped while Day had not yet moved shows up as a large
                    // negative difference; adding 24 repairs it.
                    if (dHours < -12) dHours += 24;             // 跨午夜
                    // Jumps of 6 hours or more and non-positive steps are dropped, not applied.
                    if (dHours > 0 && dHours < 6) Tick((float)dHours);
                }
                lastClockHours = now;
            }

            // 每分钟落一次盘（学了不该丢）
            if (Time.unscaledTime > saveAt) { saveAt = Time.unscaledTime + 60f; Store(); WeeklyCheck(clock); }
            Game.Core.Hud.SetLine("24 一起", Describe());
        }

        /// <summary>游戏时间往前走了 <paramref name="gameHours"/> 小时：心情回落到平常；
        /// 她正在做这个目标时才推进度。</summary>
        void Tick(float gameHours)
        {
            // Mood drifts toward 55 at 1.5 per hour whether or not she works, e.g. 80 becomes 77
            // after 2 hours.
            s.mood = Mathf.MoveTowards(s.mood, 55f, 1.5f * gameHours);   // 心情慢慢回到平常
            // "正在做这个目标"=正放着专注活动且没离开
            var cur = life != null ? life.Current : null;
            // A missing runner counts as present.
            bool working = cur != null && (runner == null || !runner.Away) &&
                (cur.id == "Study" || cur.id == "Computer" || cur.id == "StudyStuck" || cur.id == "ComputerStuck"
                 || (Kind == GoalKind.Exercise && cur.id == "Stretch"));
            if (!working) return;                                        // 没在做就不推

            var mins = gameHours * 60f;
            AddHerMinutes(mins);
            if (s.stuck)
            {
                // From 1, working alone clears a stuck state in about 6.7 game hours.
                s.stuckNeed -= 0.15f * gameHours;                        // 自己卡着也会慢慢缓过来
                if (s.stuckNeed <= 0f) Breakthrough();
                return;
            }
            // e.g. one hour at efficiency 0.9 gives 0.18 days' worth.
            Advance(soloPerThreeHours * gameHours / 3f * Efficiency());
        }

        void WeeklyCheck(IDayClock clock)
        {
            var today = Today;
            // 周日晚上回顾这一周
            if (today.DayOfWeek != DayOfWeek.Sunday || clock == null || clock.Hour < 18f) return;
            // weekSaid is set before the quiet-week exit, so each Sunday evening is reviewed at
            // most once.
            if (s.weekSaid == D(today)) return;
            s.weekSaid = D(today);
            var log = Game.Core.Services.Get<Game.Contracts.IFocusLog>();
            float youMin = 0f, herMin = 0f; int active = 0;
            // Covers today and the six days before; active counts days with at least one player
            // minute.
            for (int i = 0; i < 7; i++)
            {
                var d = today.AddDays(-i);
                float m = log?.MinutesOn(d) ?? 0f;
                youMin += m;
                if (m >= 1f) active++;
                herMin += HerMinutesOn(d);
            }
            // Both under 6 minutes means no review.
            if (youMin < 6f && herMin < 6f) { Store(); return; }      // 一周几乎没动——不说
            Say(TogetherBook.Weekly(rng, youMin / 60f, herMin / 60f, active), 7f);
            Face("smile", 5f);
            Game.Core.Hud.Toast("这一周的回顾在「一起」里", 4f);
            Store();
            Publish("week");
        }

        /// <summary>
        /// HUD summary; the days-left part appears only with a deadline, so int.MinValue never
        /// shows.
        /// </summary>
        string Describe()
        {
            var due = Deadline;
            var head = string.Format("一起：{0}{1} {2}% {3}{4} 心情{5}",
                s.has ? s.yourGoal + " ↔ " : "", track.herGoal,
                Mathf.RoundToInt(s.progress * 100f), HerStage,
                s.stuck ? "（卡住）" : "", Mathf.RoundToInt(s.mood));
            return head
                + (due != null ? string.Format(" 还有{0}天", DaysLeft) : "")
                + (s.awaiting ? " 等你汇报" : "")
                + string.Format(" 一起{0}轮", s.rounds);
        }

        // ---------- 记忆 ----------

        void Archive(string outcome)
        {
            s.history.Add(new Past { kind = s.kind, yourGoal = s.yourGoal,
                                     herGoal = track.herGoal, deadline = s.deadline,
                                     setOn = s.setOn, finishedOn = D(Today),
                                     outcome = outcome,
                                     herProgress = s.progress, rounds = s.rounds,
                                     minutes = s.minutes });
            while (s.history.Count > 50) s.history.RemoveAt(0);
        }

        // ---------- 内部 ----------

        void Store()
        {
            // Writes the whole State, then flushes the save.
            SaveGame.Set(Key, s);
            SaveGame.Flush(false);
        }

        void Publish(string what) => Game.Core.Events.Publish(new TogetherChanged { what = what });

        void Say(string text, float seconds)
        {
            // Empty or null lines raise no event.
            if (!string.IsNullOrEmpty(text))
                Game.Core.Events.Publish(new CharacterSaid { text = text, seconds = seconds });
        }

        /// <summary>
        /// Does nothing when no CharacterFace was found.
        /// </summary>
        void Face(string id, float seconds) { if (face != null) face.Show(id, seconds); }

        /// <summary>
        /// RoundtripKind honours the stored kind, and conversion to UTC lets it be compared with
        /// DateTime.UtcNow.
        /// </summary>
        static DateTime? ParseIso(string v)
            => DateTime.TryParse(v ?? "", CultureInfo.InvariantCulture,
                                 DateTimeStyles.RoundtripKind, out var d) ? d.ToUniversalTime() : (DateTime?)null;

        // ---------- 开发工具 ----------

        internal void DevSet(float progress, bool stuck)
        {
            // Sets progress, stage and stuck directly, with no stuck roll.
            s.progress = Mathf.Clamp01(progress);
            s.stage = Mathf.Min(track.stages.Length - 1, Mathf.FloorToInt(progress * track.stages.Length));
            s.stuck = stuck; s.stuckNeed = stuck ? 1f : 0f;
            Store();
        }
        /// <summary>
        /// Same path as real progress, stuck roll included; nothing is stored until the next Store.
        /// </summary>
        internal void DevAdvance(float days) { Advance(days); }
        internal void DevReset()
        {
            // Also drops history, keepsakes and daily minutes, and mood returns to 60.
            s = new State();
            track = TogetherBook.For(GoalKind.Empty);
            Store();
        }
        internal void DevKeep(int kind, string goal, string outcome)
        {
            // A test keepsake with 3 rounds and herProgress left at 0.
            s.keeps.Add(new Keep { kind = kind, yourGoal = goal,
                herGoal = TogetherBook.For((GoalKind)kind).herGoal,
                outcome = outcome, day = D(Today), rounds = 3 });
            Store();
            Publish("keepsake");
        }
    }
}
