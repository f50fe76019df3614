/*
 * Runs the in-game companion's message feed. Timed checks in Update send morning and night
 * greetings, goal questions, holiday, meteor and milestone notes, and game events send stuck,
 * weekly, gift and arrival notes. Most outgoing text goes through Send, which holds it while
 * Modes.Busy and otherwise appends it to the saved State, counts it as unread and publishes
 * MessageArrived. Replies choose follow-up lines and send them after a delay through the pending
 * queue. A diary entry is written once per day and memories are stored for anniversaries and chat
 * context. Awake must load the state before any other member runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Game.Characters.Life;
using Game.Characters.Together;
using Game.Contracts;
using Game.Core;
using UnityEngine;

namespace Game.Characters.Comms
{
    // 「对面的人」消息流水：早安 / 晚安、卡住与突破、周报、里程碑、节日与流星雨、截止后的结果询问；
    // 每天写一篇日记，记下一起经历的事；忙碌模式下消息先攒着，空下来再逐条发出。
    public sealed class MessageDirector : MonoBehaviour, IMessages
    {
        /// <summary>
        /// Save key under which the whole State is read and written by SaveGame.
        /// </summary>
        private const string Key = "comms";

        /// <summary>
        /// Compared against Hour, a fractional 24-hour value: 7.5 means 07:30.
        /// </summary>
        [Tooltip("早上消息最早几点（她醒着才发）")]
        public float morningFrom = 7.5f;
        /// <summary>
        /// 22.25 means 22:15. The night check in CheckDaily runs before the morning check, so it
        /// wins when both windows are open.
        /// </summary>
        [Tooltip("几点以后发睡前消息")]
        public float nightFrom = 22.25f;

        private readonly System.Random rng = new System.Random();
        /// <summary>
        /// Delayed callbacks queued by Later and run by Update once Time.unscaledTime reaches their
        /// time. They are not saved, so they are lost when the object is destroyed.
        /// </summary>
        private readonly List<Pending> pending = new List<Pending>();
        /// <summary>
        /// Send and SendSticker calls made while Modes.Busy. Update replays them in FIFO order, one
        /// every 3 seconds, once busy mode ends.
        /// </summary>
        private readonly List<Action> held = new List<Action>();
        private State s;
        private LifeDirector life;
        /// <summary>
        /// Unscaled-time deadlines for the next daily/goal-ask check (every 2 s) and the next
        /// milestone check (every 60 s).
        /// </summary>
        private float nextCheck;
        private float nextMilestone;
        /// <summary>
        /// Time.unscaledTime at Start. Several handlers compare against it to ignore events that
        /// fire during the first seconds after loading.
        /// </summary>
        private float startedAt;
        /// <summary>
        /// Earliest unscaled time at which the next held message may be released.
        /// </summary>
        private float releaseAt;

        /// <summary>
        /// Thresholds for one-off milestones. A reached mark is stored in State.milestones as "h" +
        /// hours or "d" + streak days, so it is never sent twice.
        /// </summary>
        private static readonly int[] HourMarks = { 1, 5, 10, 25, 50, 100, 200, 300, 500, 1000 };
        private static readonly int[] StreakMarks = { 3, 7, 14, 30, 60, 100, 200, 365 };
        /// <summary>
        /// Ages in days at which a memory is mentioned in the morning message. 730 has no case of
        /// its own in AnniversaryLine and falls to the default wording.
        /// </summary>
        private static readonly int[] AnnivDays = { 7, 30, 100, 180, 365, 730 };

        [Serializable]
        private class Msg
        {
            public string id;
            public string day;      // yyyyMMdd
            public string time;     // HH:mm
            public string text;
            public string photo;    // 照片文件名（相对照片目录）
            public string kind;     // 内部用：决定反应台词
            public string sticker;  // 表情贴纸 id
            public bool you;
            public List<string> replies = new List<string>();
            /// <summary>
            /// Reply stores the chosen option index here, and ReplySticker stores 99.
            /// </summary>
            public int replied = -1; // -1 没回；否则是选中的项（贴纸回复为 99）
        }

        [Serializable]
        private class Diary
        {
            public string day;
            public string title;    // 显示用
            public string text;
            public string photo;
        }

        [Serializable]
        private class Memory
        {
            public string day;      // yyyyMMdd
            public string key;      // 去重用
            public string text;     // 「第一次一起专注」
        }

        [Serializable]
        private class State
        {
            public int unread;
            /// <summary>
            /// Ever-increasing counter behind message ids ("m" + seq) and photo file names. It is
            /// not reduced when old messages are trimmed.
            /// </summary>
            public int seq;
            public List<Msg> msgs = new List<Msg>();
            public List<Diary> diary = new List<Diary>();
            public List<string> milestones = new List<string>();
            public string morningDay = "";
            public string nightDay = "";
            /// <summary>
            /// Key "kind.reply" of the last answer to her message. The next morning or night
            /// message reads it for a follow-up line and then clears it.
            /// </summary>
            public string lastReply = "";
            public string holidayDay = "";
            public string meteorDay = "";
            /// <summary>
            /// False until CheckMilestones has run once, so marks already reached in an existing
            /// save are recorded without sending messages.
            /// </summary>
            public bool milestonesInit;
            public List<Memory> memories = new List<Memory>();
            public string resultAskDay = "";
            public string goalAskDay = "";
        }

        private sealed class Pending
        {
            public float at;
            public Action send;
        }

        /// <summary>
        /// Date key used everywhere in State. The invariant culture keeps the digits stable
        /// whatever the system locale.
        /// </summary>
        private static string D(DateTime d) => d.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

        /// <summary>
        /// Uses the ICalendar service when it is registered, otherwise the system date. All day
        /// keys and "today" comparisons go through this.
        /// </summary>
        private DateTime Today
        {
            get
            {
                var c = Services.Get<ICalendar>();
                return c == null ? DateTime.Now.Date : c.Today;
            }
        }

        /// <summary>
        /// Fractional hour of day from IDayClock, or the system clock when that service is missing.
        /// For example, 14:45 gives 14.75.
        /// </summary>
        private float Hour
        {
            get
            {
                var c = Services.Get<IDayClock>();
                return c == null ? (float)DateTime.Now.TimeOfDay.TotalHours : c.Hour;
            }
        }

        private static string PhotoFolder => Path.Combine(SaveGame.Folder, "Photos");

        // ---- 查询 ----
        public int Count => s.msgs.Count;

        /// <summary>
        /// Builds a read-only view for the UI. The photo name becomes a full path under
        /// PhotoFolder, and replies become null when there are none, which the UI can take as "no
        /// buttons".
        /// </summary>
        public MessageView Get(int i)
        {
            var m = s.msgs[i];
            return new MessageView
            {
                id = m.id, fromYou = m.you, text = m.text, day = m.day, time = m.time,
                photo = string.IsNullOrEmpty(m.photo) ? "" : Path.Combine(PhotoFolder, m.photo),
                replies = m.replies != null && m.replies.Count > 0 ? m.replies.ToArray() : null,
                replied = m.replied, sticker = m.sticker ?? "", kind = m.kind ?? ""
            };
        }

        public int Unread => s.unread;
        public int DiaryCount => s.diary.Count;

        public DiaryView GetDiary(int i)
        {
            var d = s.diary[i];
            return new DiaryView
            {
                day = d.day, title = d.title, text = d.text,
                photo = string.IsNullOrEmpty(d.photo) ? "" : Path.Combine(PhotoFolder, d.photo)
            };
        }

        /// <summary>
        /// Skips saving when nothing is unread, so calling it every frame from the UI costs
        /// nothing.
        /// </summary>
        public void MarkRead()
        {
            if (s.unread == 0) return;
            s.unread = 0;
            Store();
        }

        /// <summary>
        /// Answers her message i with reply button option. It refuses the player's own messages,
        /// out-of-range options and questions already answered or closed (closed questions have an
        /// empty list). On success it marks the choice, posts the player's bubble and records
        /// lastReply. It then triggers side effects by kind, schedules her reaction 4–9 s later and
        /// saves.
        /// </summary>
        public bool Reply(int i, int option)
        {
            if (i < 0 || i >= s.msgs.Count) return false;
            var m = s.msgs[i];
            // A closed question has replies cleared, so option >= Count rejects it here.
            if (m.you || m.replies == null || option < 0 || option >= m.replies.Count || m.replied >= 0) return false;

            m.replied = option;
            Add(new Msg { you = true, text = m.replies[option], kind = "reply" }, false);
            // For example, option 1 on a morning message stores "morning.together", and option 3
            // on a "week" message stores "week.3".
            s.lastReply = m.kind + "." + ReplyKey(m.kind, option);
            if (m.kind == "stuck" && option == 0) Services.Get<ITogether>()?.Encourage();
            if (m.kind == "result")
            {
                var tg = Services.Get<ITogether>();
                // Result replies: option 0 finishes the goal as "pass" and 1 as "fail" after 12 s.
                // Any later option leaves the goal open.
                if (tg != null && tg.HasGoal && option < 2)
                    Later(12f, () => { tg.FinishGoal(option == 0 ? "pass" : "fail"); });
            }
            // Reaction lists line up with reply options by index, so an option past the end of the
            // list gets no reaction.
            var reacts = Reacts(m.kind);
            if (reacts != null && option < reacts.Length)
            {
                var line = MessageBook.Pick(rng, reacts[option]);
                Later(UnityEngine.Random.Range(4f, 9f), () => Send("react", line, null, false));
            }
            if (m.kind == "ask.goal" && option == 1)
            {
                Services.Get<ITogether>()?.PostponeAsk();
                Later(UnityEngine.Random.Range(3f, 6f), () => Send("react", "好～等你想说的时候再告诉我。", null, false));
            }
            Store();
            Events.Publish(new MessageReplied { id = m.id, kind = m.kind ?? "", option = option });
            return true;
        }

        /// <summary>
        /// Answers with a sticker instead of a text option. The sticker must be in Stickers.Ids,
        /// the message must still be an open question, and questions whose kind starts with "ask."
        /// reject stickers, so goal questions need a real answer. Sets replied to 99 and may
        /// schedule a reaction at 4–9 s. With 50% odds it also schedules a sticker back at 10–14 s,
        /// so the reaction normally comes first.
        /// </summary>
        public bool ReplySticker(int i, string sticker)
        {
            if (i < 0 || i >= s.msgs.Count) return false;
            if (Array.IndexOf(Stickers.Ids, sticker) < 0) return false;
            var m = s.msgs[i];
            if (m.you || m.replies == null || m.replies.Count == 0 || m.replied >= 0) return false;
            if ((m.kind ?? "").StartsWith("ask.")) return false;
            m.replied = 99;

            Add(new Msg { you = true, text = Stickers.Label(sticker), sticker = sticker, kind = "reply" }, false);
            s.lastReply = m.kind + ".sticker." + sticker;
            if (m.kind == "stuck" && Array.IndexOf(MessageBook.EncourageStickers, sticker) >= 0) Services.Get<ITogether>()?.Encourage();

            if (MessageBook.StickerReacts.TryGetValue(sticker, out var reacts))
            {
                var line = MessageBook.Pick(rng, reacts);
                Later(UnityEngine.Random.Range(4f, 9f), () => Send("react", line, null, false));
                if (rng.NextDouble() < 0.5 && MessageBook.StickerBack.TryGetValue(sticker, out var backs))
                {
                    var back = MessageBook.Pick(rng, backs);
                    Later(UnityEngine.Random.Range(10f, 14f), () => SendSticker(back));
                }
            }
            Store();
            return true;
        }

        /// <summary>
        /// Posts an open question from outside this class and returns its id, or null. Unlike Send
        /// it is not held while busy, so callers must retry. An optional hint follows as a "system"
        /// message that does not count as unread.
        /// </summary>
        public string Ask(string kind, string text, string[] replies, string hint = null)
        {
            if (string.IsNullOrEmpty(text) || Modes.Busy) return null;
            var m = new Msg { kind = kind, text = text };
            if (replies != null) m.replies = new List<string>(replies);
            Add(m, true);
            if (!string.IsNullOrEmpty(hint)) Add(new Msg { kind = "system", text = hint }, false);
            Store();
            Events.Publish(new MessageArrived { id = m.id, text = text });
            return m.id;
        }

        public void Tell(string kind, string text)
        {
            Send(kind, text, null, false);
        }

        /// <summary>
        /// An open question is her message, not yet answered, with at least one reply option left.
        /// </summary>
        private static bool Open(Msg m) => !m.you && m.replied < 0 && m.replies != null && m.replies.Count > 0;

        // 关掉自己这一条开放的问题（按 id）。
        public void CloseAsk(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            foreach (var m in s.msgs)
                if (m.id == id && Open(m)) { m.replies.Clear(); Store(); return; }
        }

        // 关掉某个种类的所有开放问题。
        public void CloseAsks(string kind)
        {
            var any = false;
            foreach (var m in s.msgs)
                if (m.kind == kind && Open(m)) { m.replies.Clear(); any = true; }
            if (any) Store();
        }

        /// <summary>
        /// Scans newest first, since open questions are most likely near the end.
        /// </summary>
        private bool HasOpenAsk(string kind)
        {
            for (int i = s.msgs.Count - 1; i >= 0; i--)
                if (s.msgs[i].kind == kind && Open(s.msgs[i]))
                    return true;
            return false;
        }

        /// <summary>
        /// Runs every 2 s from Update. Closes stale goal questions as soon as ITogether no longer
        /// wants one. Otherwise it asks at most once per calendar day and never while busy, asleep,
        /// in a focus phase or in the first 20 s after start.
        /// </summary>
        private void CheckGoalAsk()
        {
            var t = Services.Get<ITogether>();
            if (t == null) return;
            if (!t.ShouldAskGoal) { CloseAsks("ask.goal"); return; }
            var key = D(Today);
            if (s.goalAskDay == key || HasOpenAsk("ask.goal")) return;
            if (Modes.Busy || Time.unscaledTime - startedAt < 20f || life != null && life.Asleep) return;
            var pm = Services.Get<IPomodoro>();
            if (pm != null && pm.Phase == PomodoroPhase.Focus) return;
            // The day is claimed before asking. If Ask returns null the claim is undone so the
            // next check can try again.
            s.goalAskDay = key;
            if (Ask("ask.goal", "对了……你最近在为什么努力？告诉我好不好，我也想跟你一起。", new[] { "好，我告诉你", "下次再说吧" }, "告诉她，她会给自己找一个对等的目标，和你同一天截止。") == null)
                s.goalAskDay = "";
        }

        // 发一张表情贴纸
        private void SendSticker(string sticker)
        {
            if (Modes.Busy)
            {
                held.Add(() => SendSticker(sticker));
                return;
            }
            var m = new Msg { kind = "sticker", text = Stickers.Label(sticker), sticker = sticker };
            Add(m, true);
            Store();
            Events.Publish(new MessageArrived { id = m.id, text = "[" + m.text + "]" });
        }

        /// <summary>
        /// Turns a reply into the key suffix used by the follow-up tables. Morning and night map
        /// their button positions to named keys (2/1/other → tired/together/hi for morning,
        /// together/tired/gn for night). Every other kind uses the number itself.
        /// </summary>
        private static string ReplyKey(string kind, int option)
        {
            if (kind == "morning")
            {
                switch (option)
                {
                    case 2: return "tired";
                    case 1: return "together";
                }
                return "hi";
            }
            if (kind == "night")
            {
                switch (option)
                {
                    case 2: return "together";
                    case 1: return "tired";
                }
                return "gn";
            }
            return option.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reaction line tables per message kind, indexed by reply option. Kinds not listed, such
        /// as "reply", "chat" or "ask.goal", get null and so no automatic reaction.
        /// </summary>
        private static string[][] Reacts(string kind)
        {
            switch (kind)
            {
                case "morning": return MessageBook.MorningReacts;
                case "night": return MessageBook.NightReacts;
                case "stuck": return MessageBook.StuckReacts;
                case "breakthrough": return MessageBook.BreakthroughReacts;
                case "unboxed": return MessageBook.UnboxedReacts;
                case "arrived": return MessageBook.ArrivedReacts;
                case "week": return MessageBook.WeeklyReacts;
                case "goal": return MessageBook.GoalSetReacts;
                case "milestone": return MessageBook.MilestoneReacts;
                case "season": return MessageBook.SeasonReacts;
                case "holiday": return MessageBook.HolidayReacts;
                case "meteor": return MessageBook.MeteorReacts;
                case "anniv": return MessageBook.AnnivReacts;
                case "result": return MessageBook.ResultReacts;
                case "gift": return MessageBook.GiftReacts;
                case "selfie": return SelfieBook.CuteReacts;
                case "selfie2": return SelfieBook.FlirtyReacts;
                default: return null;
            }
        }

        /// <summary>
        /// Sends a selfie message with a photo. The flirty flag only switches the kind ("selfie2")
        /// and the text and reply tables.
        /// </summary>
        public void SendSelfie(bool flirty)
        {
            if (flirty)
            {
                Send("selfie2", MessageBook.Pick(rng, SelfieBook.Flirty), SelfieBook.FlirtyReplies, true);
                return;
            }
            Send("selfie", MessageBook.Pick(rng, SelfieBook.Cute), SelfieBook.CuteReplies, true);
        }

        /// <summary>
        /// Sends any message kind at once for testing, skipping the daily once-per-day keys and
        /// timing rules. Several cases force content that would normally be skipped, such as a
        /// stuck note without being stuck or a meteor note with no shower.
        /// </summary>
        public void DebugSend(string kind)
        {
            switch (kind)
            {
                case "selfie": SendSelfie(false); break;
                case "selfie2": SendSelfie(true); break;
                case "morning": SendMorning(Hour >= 12f); break;
                case "night": SendNight(); break;
                case "stuck": SendStuck(true); break;
                case "breakthrough": SendBreakthrough(); break;
                case "photo":
                    Send("arrived", MessageBook.Pick(rng, MessageBook.Arrived).Replace("{dest}", DestLabel()), MessageBook.ArrivedReplies, true);
                    break;
                case "milestone":
                    Send("milestone", MessageBook.HoursMilestone(rng, 10), MessageBook.MilestoneReplies, false);
                    break;
                case "season": SendSeason(); break;
                case "holiday":
                {
                    var cal = Services.Get<ICalendar>();
                    SendHoliday(cal != null && cal.Holiday.Length > 0 ? cal.Holiday : "christmas");
                    break;
                }
                case "meteor": SendMeteor(true); break;
                case "result": SendResultAsk(); break;
                case "anniv":
                    // Stores a 30-day-old memory so the morning message just after has an
                    // AnnivDays match to mention. The "test" key is left out of the diary and
                    // MemoryNotes.
                    Remember("test", "我们第一次一起专注", Today.AddDays(-30));
                    s.memories[s.memories.Count - 1].key = "test";
                    SendMorning(false);
                    break;
            }
        }

        // ---- 生命周期 ----
        private void Awake()
        {
            if (!GetComponent<AccountService>()) gameObject.AddComponent<AccountService>();
            if (!GetComponent<SocialService>()) gameObject.AddComponent<SocialService>();
            s = SaveGame.Get<State>(Key);
            if (s.msgs == null) s.msgs = new List<Msg>();
            if (s.diary == null) s.diary = new List<Diary>();
            if (s.milestones == null) s.milestones = new List<string>();
            if (s.memories == null) s.memories = new List<Memory>();
        }

        /// <summary>
        /// Registers as the IMessages service and listens to game events while enabled. OnDisable
        /// mirrors each call and saves once more.
        /// </summary>
        private void OnEnable()
        {
            Services.Register<IMessages>(this);
            Events.Subscribe<TogetherChanged>(OnTogether);
            Events.Subscribe<SupplyChanged>(OnSupply);
            Events.Subscribe<DestinationChanged>(OnDestination);
            Events.Subscribe<DateChanged>(OnDate);
            Events.Subscribe<SeasonChanged>(OnSeason);
        }

        private void OnDisable()
        {
            Services.Unregister<IMessages>(this);
            Events.Unsubscribe<TogetherChanged>(OnTogether);
            Events.Unsubscribe<SupplyChanged>(OnSupply);
            Events.Unsubscribe<DestinationChanged>(OnDestination);
            Events.Unsubscribe<DateChanged>(OnDate);
            Events.Unsubscribe<SeasonChanged>(OnSeason);
            Store();
        }

        /// <summary>
        /// The first daily check comes 12 s and the first milestone check 30 s after start, giving
        /// other services time to register.
        /// </summary>
        private void Start()
        {
            life = GetComponent<LifeDirector>();
            if (!GetComponent<PhotoPoser>()) gameObject.AddComponent<PhotoPoser>();
            if (!GetComponent<AiChat>()) gameObject.AddComponent<AiChat>();
            startedAt = Time.unscaledTime;
            nextCheck = Time.unscaledTime + 12f;
            nextMilestone = Time.unscaledTime + 30f;
        }

        /// <summary>
        /// Each frame it runs due delayed actions, releases one held message, and runs the daily
        /// check every 2 s and the milestone check every 60 s.
        /// </summary>
        private void Update()
        {
            var now = Time.unscaledTime;
            // Walks backwards so RemoveAt does not shift entries still to be visited. Actions
            // added by a callback land at the end and wait for a later frame. Each callback is
            // isolated so one exception does not stop the rest.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                if (now < pending[i].at) continue;
                var p = pending[i];
                pending.RemoveAt(i);
                try { p.send(); }
                catch (Exception e) { Debug.LogException(e); }
            }

            // 忙碌时攒下的消息，空下来后每 3 秒放出一条
            if (held.Count > 0 && !Modes.Busy && now >= releaseAt)
            {
                releaseAt = now + 3f;
                var a = held[0];
                held.RemoveAt(0);
                try { a(); }
                catch (Exception e) { Debug.LogException(e); }
            }

            if (now >= nextCheck)
            {
                nextCheck = now + 2f;
                CheckDaily();
                CheckGoalAsk();
            }
            if (now >= nextMilestone)
            {
                nextMilestone = now + 60f;
                CheckMilestones();
            }
        }

        /// <summary>
        /// Picks at most one daily event per call, in priority order: night, morning, deadline
        /// result question, holiday, meteor shower. Each earlier branch returns, so for example a
        /// holiday note waits until after the morning message has gone out.
        /// </summary>
        private void CheckDaily()
        {
            var today = D(Today);
            var h = Hour;
            var asleep = life != null && life.Asleep;

            // Night is sent from nightFrom, or from 20:00 if she is already asleep. It also claims
            // the morning slot, so a first check late in the evening sends no morning greeting
            // that day.
            if (s.nightDay != today && (h >= nightFrom || asleep && h >= 20f))
            {
                s.nightDay = today;
                s.morningDay = today;
                SendNight();
                return;
            }
            // Morning needs her awake and the hour between morningFrom and 21.5. A morning sent
            // after 12:00 uses the noon opening.
            if (s.morningDay != today && !asleep && h >= morningFrom && h < 21.5f)
            {
                s.morningDay = today;
                SendMorning(h >= 12f);
                return;
            }

            var t = Services.Get<ITogether>();
            // After the deadline has passed (DaysLeft < 0) the result question is asked only on a
            // day whose morning message already went out, then again at most every 3 days. A
            // never-set resultAskDay parses as 9999 days ago.
            if (t != null && t.HasGoal && t.Deadline.HasValue && t.DaysLeft < 0 && !asleep && h >= morningFrom
                && s.morningDay == today && DaysSince(s.resultAskDay) >= 3)
            {
                s.resultAskDay = today;
                Later(15f, SendResultAsk);
                Store();
                return;
            }

            var cal = Services.Get<ICalendar>();
            if (cal != null && s.holidayDay != today && !asleep && h >= morningFrom)
            {
                var id = cal.Holiday;
                if (id.Length > 0)
                {
                    s.holidayDay = today;
                    Later(8f, () => SendHoliday(id));
                    Store();
                    return;
                }
            }

            // Meteor notes go out at most once per date, in the evening window 19:00–23:30, while
            // the calendar reports an active shower.
            if (cal != null && s.meteorDay != today && h >= 19f && h < 23.5f && cal.MeteorShower(out _).Length > 0)
            {
                s.meteorDay = today;
                SendMeteor(false);
                Store();
            }
        }

        /// <summary>
        /// Season changes in the first 15 s after start are ignored, so a season set while loading
        /// does not send a message.
        /// </summary>
        private void OnSeason(SeasonChanged e)
        {
            if (Time.unscaledTime - startedAt < 15f) return;
            Later(20f, SendSeason);
        }

        /// <summary>
        /// Uses cal.Season here, while ViewLine names cal.RealSeason.
        /// </summary>
        private void SendSeason()
        {
            var cal = Services.Get<ICalendar>();
            if (cal == null) return;
            var name = cal.SeasonName(cal.Season);
            Send("season", MessageBook.Pick(rng, MessageBook.SeasonChanged).Replace("{season}", name), MessageBook.SeasonReplies, true);
        }

        /// <summary>
        /// HolidayLine returns null for unknown ids, and then nothing is sent. A photo is taken
        /// only for the four ids checked here, and a birthday also asks LifeDirector for a "Cheer"
        /// action.
        /// </summary>
        private void SendHoliday(string id)
        {
            var line = MessageBook.HolidayLine(rng, id);
            if (line == null) return;
            Send("holiday", line, MessageBook.HolidayReplies, id == "christmas" || id == "springeve" || id == "spring" || id == "birthday");
            if (id == "birthday" && life != null) life.Request("Cheer", "你的生日");
        }

        /// <summary>
        /// Without force it does nothing when no shower is active. With force it falls back to a
        /// fixed shower name and the peak wording.
        /// </summary>
        private void SendMeteor(bool force)
        {
            var cal = Services.Get<ICalendar>();
            if (cal == null) return;
            var name = cal.MeteorShower(out var peak);
            if (name.Length == 0)
            {
                if (!force) return;
                name = "英仙座流星雨";
                peak = true;
            }
            Send("meteor", MessageBook.Pick(rng, peak ? MessageBook.MeteorPeak : MessageBook.Meteor).Replace("{name}", name), MessageBook.MeteorReplies, false);
        }

        // 跨过一天却没发过晚安：补写前一天的日记
        private void OnDate(DateChanged e)
        {
            var days = (e.date - e.previous).TotalDays;
            if (e.previous.Year < 2000 || days < 0.5 || days > 1.5) return;
            var prev = D(e.previous);
            if (s.nightDay != prev && Time.unscaledTime - startedAt > 60f)
            {
                WriteDiary(e.previous, null);
                Store();
            }
        }

        /// <summary>
        /// Builds one long morning message from parts joined with no separator: opening, follow-up
        /// to yesterday's last reply, yesterday's focus, her plan, then deadline or view line,
        /// anniversary and sometimes a season line. Null or empty parts are dropped by Join.
        /// </summary>
        private void SendMorning(bool noon)
        {
            var t = Services.Get<ITogether>();
            var log = Services.Get<IFocusLog>();
            var parts = new List<string>();
            parts.Add(MessageBook.Pick(rng, noon ? MessageBook.NoonOpen : MessageBook.MorningOpen));
            if (MessageBook.MorningAfterReply.TryGetValue(s.lastReply, out var after) && after.Length > 0)
                parts.Add(after);
            // lastReply is used once: after this it is cleared, so the night message does not
            // repeat the morning's follow-up.
            s.lastReply = "";

            var yesterday = log != null ? log.MinutesOn(Today.AddDays(-1)) : 0f;
            // Yesterday's minutes choose the line: 90 gives the "big" line with {h} = "1.5", 20
            // gives the "small" line, and under 5 gives the rest line.
            parts.Add(yesterday >= 60f ? Fill(MessageBook.Pick(rng, MessageBook.YesterdayFocusBig), yesterday)
                : yesterday >= 5f ? MessageBook.Pick(rng, MessageBook.YesterdayFocusSmall)
                : MessageBook.Pick(rng, MessageBook.YesterdayRest));

            if (t != null && t.HasGoal && t.Kind != GoalKind.Free)
                parts.Add(MessageBook.Pick(rng, t.HerStuck ? MessageBook.PlanStuck : MessageBook.PlanNormal).Replace("{stage}", StageName(t)));
            else
                parts.Add(MessageBook.Pick(rng, MessageBook.PlanNoGoal));

            // On the deadline day (DaysLeft == 0) a special line replaces the countdown. When
            // neither applies, a view line is added with 40% odds.
            var deadline = t != null && t.HasGoal && t.Deadline.HasValue && t.DaysLeft == 0
                ? MessageBook.Pick(rng, MessageBook.DeadlineDayMorning)
                : DeadlineLine(t);
            if (deadline != null) parts.Add(deadline);
            else if (rng.NextDouble() < 0.4) parts.Add(ViewLine());

            var anniv = AnniversaryLine();
            if (anniv != null) parts.Add(anniv);

            var cal = Services.Get<ICalendar>();
            if (cal != null && rng.NextDouble() < 0.35)
                parts.Add(MessageBook.Pick(rng, MessageBook.SeasonLine[(int)cal.Season]));

            // A photo is attached with 25% odds. Only the first set of morning reply options is
            // used.
            Send("morning", Join(parts), MessageBook.MorningReplies[0], rng.NextDouble() < 0.25);
        }

        /// <summary>
        /// Builds the goodnight message, sends it with 50% photo odds, then writes today's diary
        /// with that photo. Send returns null while busy, so in that case the diary has no photo
        /// even after the message is released later.
        /// </summary>
        private void SendNight()
        {
            var t = Services.Get<ITogether>();
            var log = Services.Get<IFocusLog>();
            var today = Today;
            var parts = new List<string>();
            parts.Add(MessageBook.Pick(rng, MessageBook.NightOpen));

            var mins = log != null ? log.MinutesOn(today) : 0f;
            var rounds = log != null ? log.RoundsOn(today) : 0;
            // If the player answered the morning message with "together" but focused under 20
            // minutes, the follow-up looks up the ".rest" variant instead.
            var replyKey = s.lastReply == "morning.together" && mins < 20f ? "morning.together.rest" : s.lastReply;
            if (MessageBook.NightAfterReply.TryGetValue(replyKey, out var after) && after.Length > 0)
                parts.Add(after);
            s.lastReply = "";

            // The rounds line is added only when today's focus reached 20 minutes and at least one
            // round counted.
            if (mins >= 20f)
            {
                parts.Add(Fill(MessageBook.Pick(rng, MessageBook.TodayFocusBig), mins));
                if (rounds >= 1)
                    parts.Add(MessageBook.Pick(rng, MessageBook.TodayTogether).Replace("{r}", rounds.ToString(CultureInfo.InvariantCulture)));
            }
            else
            {
                parts.Add(MessageBook.Pick(rng, MessageBook.TodayNoFocus));
            }

            if (t != null)
            {
                var her = t.HerMinutesOn(today);
                var line = her >= 30f ? MessageBook.Pick(rng, t.HerStuck ? MessageBook.HerDayStuck : MessageBook.HerDay) : MessageBook.Pick(rng, MessageBook.HerDayLight);
                parts.Add(Fill(line, her).Replace("{stage}", StageName(t)));
            }

            var deadline = t != null && t.HasGoal && t.Deadline.HasValue && t.DaysLeft == 0
                ? MessageBook.Pick(rng, MessageBook.DeadlineDayNight)
                : DeadlineLine(t);
            if (deadline != null) parts.Add(deadline);

            parts.Add(Goodnight(t));
            var photo = Send("night", Join(parts), MessageBook.NightReplies[0], rng.NextDouble() < 0.5);
            WriteDiary(today, photo);
            Store();
        }

        /// <summary>
        /// With a language goal and at least 5 rounds together, the goodnight closes in the goal
        /// language. The first time it also adds a note that she is learning it, using "lang-first"
        /// in the milestones list as a flag. The caller saves.
        /// </summary>
        private string Goodnight(ITogether t)
        {
            var line = MessageBook.Pick(rng, MessageBook.NightClose);
            if (t == null || !t.HasGoal || t.Kind != GoalKind.Language || t.RoundsTogether < 5) return line;
            var lang = MessageBook.LanguageGoodnight(t.YourGoal);
            if (lang == null) return line;
            if (!s.milestones.Contains("lang-first"))
            {
                s.milestones.Add("lang-first");
                return lang + "（我在偷偷学你学的语言。）";
            }
            return lang;
        }

        /// <summary>
        /// Writes one diary entry per date from her schedule, her study minutes, the player's
        /// focus, her mood, the deadline and that day's memories, then a closing line. The title
        /// carries date, weekday, season and destination. It returns at once if the day already has
        /// an entry, so a late OnDate call cannot overwrite a night entry.
        /// </summary>
        private void WriteDiary(DateTime day, string photo)
        {
            var key = D(day);
            if (s.diary.Exists(x => x.day == key)) return;

            var t = Services.Get<ITogether>();
            var log = Services.Get<IFocusLog>();
            var cal = Services.Get<ICalendar>();
            var lines = new List<string>();
            var labels = new List<string>();
            var items = new List<ScheduleItem>();

            // For today the live schedule is read. For any other day the history entry at index 0
            // is used.
            if (life != null && key == D(Today)) life.GetSchedule(items);
            else if (life != null && life.HistoryCount > 0) life.GetHistory(0, items);

            // Keeps distinct, non-empty labels with state <= 1, skipping any label that contains
            // the sleep character.
            foreach (var it in items)
                if (it.state <= 1 && !string.IsNullOrEmpty(it.label) && !it.label.Contains("睡") && !labels.Contains(it.label))
                    labels.Add(it.label);

            if (labels.Count > 0)
            {
                var picked = new List<string>();
                // Picks up to three labels spread across the day: 7 labels give step 2 and indexes
                // 0, 2, 4, while 2 labels give step 1 and both are kept.
                var step = Mathf.Max(1, labels.Count / 3);
                for (int i = 0; i < labels.Count && picked.Count < 3; i += step)
                    picked.Add(labels[i]);
                lines.Add("今天" + string.Join("、", picked.ToArray()) + "。");
            }

            if (t != null)
            {
                var her = t.HerMinutesOn(day);
                if (her >= 10f)
                    lines.Add(t.HerStuck
                        ? "在书桌前待了 " + H(her) + " 小时，还是卡在「" + StageName(t) + "」。"
                        : string.Format("在书桌前学了 {0} 小时，现在做到「{1}」，进度 {2}%。", H(her), StageName(t), Mathf.RoundToInt(t.HerProgress * 100f)));
            }

            var mins = log != null ? log.MinutesOn(day) : 0f;
            var rounds = log != null ? log.RoundsOn(day) : 0;
            if (mins >= 5f)
            {
                lines.Add("你今天专注了 " + H(mins) + " 小时。" + MessageBook.Pick(rng, MessageBook.DiaryTogetherLine).Replace("{r}", rounds.ToString(CultureInfo.InvariantCulture)));
            }
            else
            {
                var alone = MessageBook.Pick(rng, MessageBook.DiaryAloneLine);
                if (alone.Length > 0) lines.Add(alone);
            }

            if (t != null)
            {
                var mood = t.HerMood;
                // Mood buckets: 80 → first line, 60 → second, 40 → third, 20 → last.
                lines.Add(MessageBook.DiaryMood[mood >= 75f ? 0 : mood >= 55f ? 1 : mood >= 35f ? 2 : 3]);
                var left = t.DaysLeft;
                // int.MinValue is excluded here as a DaysLeft value that carries no day count.
                if (t.HasGoal && left != int.MinValue && left > 0)
                    lines.Add(string.Format("离截止还有 {0} 天。", left));
            }

            foreach (var mem in s.memories)
                if (mem.day == key && mem.key != "test")
                    lines.Add("今天" + mem.text + "，要记下来。");

            if (t != null && t.HasGoal && t.Deadline.HasValue && D(t.Deadline.Value) == key)
                lines.Add("今天是截止日。不管结果怎么样，这段时间我们都很努力。");

            lines.Add(MessageBook.Pick(rng, MessageBook.DiaryClose));

            var season = cal != null ? cal.SeasonName(cal.Season) : "";
            var title = string.Format("{0} 月 {1} 日 · {2}", day.Month, day.Day, WeekDay(day))
                        + (season.Length > 0 ? " · " + season : "") + " · " + DestLabel();
            s.diary.Add(new Diary { day = key, title = title, text = string.Join("\n", lines.ToArray()), photo = photo ?? "" });
            while (s.diary.Count > 400) s.diary.RemoveAt(0);
        }

        /// <summary>
        /// DayOfWeek is 0 for Sunday, which matches index 0 of the weekday string.
        /// </summary>
        private static string WeekDay(DateTime d) => "星期" + "日一二三四五六"[(int)d.DayOfWeek];

        /// <summary>
        /// Reacts to ITogether notices. Most send a message after a delay, and some only store a
        /// memory. "finish" reads the goal from TogetherDirector on the same object, so without
        /// that component no memory is made.
        /// </summary>
        private void OnTogether(TogetherChanged e)
        {
            switch (e.what)
            {
                case "stuck":
                    Later(25f, SendStuck);
                    break;
                case "breakthrough":
                    Later(20f, SendBreakthrough);
                    break;
                case "week":
                    Later(10f, SendWeek);
                    break;
                case "round-end":
                    if (!HasMemory("first-round")) Remember("first-round", "我们第一次一起专注", Today);
                    break;
                case "breakthrough-mem":
                    break;
                case "finish":
                {
                    var td = GetComponent<TogetherDirector>();
                    var goal = td != null ? td.LastFinishedGoal : "";
                    if (!string.IsNullOrEmpty(goal))
                        Remember("finish:" + goal + ":" + D(Today), "「" + goal + "」画上了句号", Today);
                    break;
                }
                case "goal":
                {
                    var t = Services.Get<ITogether>();
                    if (t != null && t.HasGoal && t.Kind != GoalKind.Free)
                    {
                        Later(30f, () => Send("goal", MessageBook.Pick(rng, MessageBook.GoalSet), MessageBook.GoalSetReplies, false));
                        if (!string.IsNullOrEmpty(t.YourGoal))
                            Remember("goal:" + t.YourGoal, "你定下了目标「" + t.YourGoal + "」", Today);
                    }
                    break;
                }
            }
        }

        private void SendStuck()
        {
            SendStuck(false);
        }

        /// <summary>
        /// Returns without sending unless she is still stuck when the delayed call runs, so a stuck
        /// state that cleared during the 25 s delay sends nothing. force skips that check.
        /// </summary>
        private void SendStuck(bool force)
        {
            var t = Services.Get<ITogether>();
            if (t == null || !t.HerStuck && !force) return;
            Send("stuck", MessageBook.Pick(rng, MessageBook.Stuck).Replace("{stage}", StageName(t)), MessageBook.StuckReplies, false);
        }

        private void SendBreakthrough()
        {
            var t = Services.Get<ITogether>();
            if (t == null) return;
            var line = MessageBook.Pick(rng, MessageBook.Breakthrough).Replace("{stage}", StageName(t));
            // The "together" add-on needs at least one shared round and then has 60% odds. A photo
            // is attached with 30% odds.
            if (t.RoundsTogether > 0 && rng.NextDouble() < 0.6)
                line += MessageBook.Pick(rng, MessageBook.BreakthroughTogether);
            Send("breakthrough", line, MessageBook.BreakthroughReplies, rng.NextDouble() < 0.3);
        }

        /// <summary>
        /// Sums the last 7 days including today for both sides and counts days on which each side
        /// had at least 1 minute. It sends nothing if both totals are under 6 minutes.
        /// </summary>
        private void SendWeek()
        {
            var t = Services.Get<ITogether>();
            var log = Services.Get<IFocusLog>();
            var you = 0f;
            var her = 0f;
            var both = 0;
            for (int i = 0; i < 7; i++)
            {
                var day = Today.AddDays(-i);
                var y = log != null ? log.MinutesOn(day) : 0f;
                you += y;
                var h = t != null ? t.HerMinutesOn(day) : 0f;
                her += h;
                if (y >= 1f && h >= 1f) both++;
            }
            if (you < 6f && her < 6f) return;
            var line = MessageBook.Pick(rng, MessageBook.Weekly)
                .Replace("{you}", H(you))
                .Replace("{her}", H(her))
                .Replace("{days}", both.ToString(CultureInfo.InvariantCulture));
            Send("week", line, MessageBook.WeeklyReplies, false);
        }

        /// <summary>
        /// A gift sends after 10 s and an unboxing after 8 s, both with a photo. The item is copied
        /// to a local so the delayed closure does not keep the event object.
        /// </summary>
        private void OnSupply(SupplyChanged e)
        {
            if (e.what == "gift" && !string.IsNullOrEmpty(e.item))
            {
                var gift = e.item;
                Later(10f, () => Send("gift", MessageBook.Pick(rng, MessageBook.Gift).Replace("{item}", gift), MessageBook.GiftReplies, true));
                return;
            }
            if (e.what != "unboxed" || string.IsNullOrEmpty(e.item)) return;
            var item = e.item;
            Later(8f, () => Send("unboxed", MessageBook.Pick(rng, MessageBook.Unboxed).Replace("{item}", item), MessageBook.UnboxedReplies, true));
        }

        private void OnDestination(DestinationChanged e)
        {
            // Departures, and arrivals in the first 15 s after start, are ignored.
            if (!e.arrived || Time.unscaledTime - startedAt < 15f) return;
            Later(12f, () => Send("arrived", MessageBook.Pick(rng, MessageBook.Arrived).Replace("{dest}", DestLabel()), MessageBook.ArrivedReplies, true));
        }

        // 第一次检查只记下已达成的里程碑，不发消息；之后每次最多发一条
        private void CheckMilestones()
        {
            var log = Services.Get<IFocusLog>();
            if (log == null) return;
            // Whole hours are floored: 119 minutes counts as 1 hour.
            var hours = Mathf.FloorToInt(log.TotalMinutes / 60f);
            var streak = log.Streak;

            // For example, with 12 hours already logged, the first call records h1, h5 and h10
            // silently, and only h25 will later send a message.
            if (!s.milestonesInit)
            {
                s.milestonesInit = true;
                foreach (var h in HourMarks)
                    if (hours >= h) s.milestones.Add("h" + h);
                foreach (var d in StreakMarks)
                    if (streak >= d) s.milestones.Add("d" + d);
                Store();
                return;
            }

            foreach (var h in HourMarks)
            {
                if (hours >= h && !s.milestones.Contains("h" + h))
                {
                    s.milestones.Add("h" + h);
                    Remember("h" + h, string.Format("你的专注满了 {0} 小时", h), Today);
                    Send("milestone", MessageBook.HoursMilestone(rng, h), MessageBook.MilestoneReplies, false);
                    return;
                }
            }
            foreach (var d in StreakMarks)
            {
                if (streak >= d && !s.milestones.Contains("d" + d))
                {
                    s.milestones.Add("d" + d);
                    Remember("d" + d, string.Format("你连续专注到了第 {0} 天", d), Today);
                    Send("milestone", MessageBook.StreakMilestone(rng, d), MessageBook.MilestoneReplies, false);
                    return;
                }
            }
        }

        private bool HasMemory(string key) => s.memories.Exists(x => x.key == key);

        /// <summary>
        /// Ignores duplicates by key and keeps the newest 300, dropping the oldest, which also
        /// drops their anniversaries. Saves right away.
        /// </summary>
        private void Remember(string key, string text, DateTime day)
        {
            if (HasMemory(key)) return;
            s.memories.Add(new Memory { day = D(day), key = key, text = text });
            while (s.memories.Count > 300) s.memories.RemoveAt(0);
            Store();
        }

        /// <summary>
        /// Returns the wording for the first stored memory whose age in whole days is exactly one
        /// of AnnivDays, or null. Only one anniversary is mentioned per morning. Memories with
        /// unparsable dates are skipped.
        /// </summary>
        private string AnniversaryLine()
        {
            var today = Today;
            foreach (var mem in s.memories)
            {
                if (!DateTime.TryParseExact(mem.day, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) continue;
                var days = (int)(today - d).TotalDays;
                if (Array.IndexOf(AnnivDays, days) < 0) continue;
                string when;
                switch (days)
                {
                    case 365: when = "一年前"; break;
                    case 180: when = "半年前"; break;
                    case 100: when = "一百天前"; break;
                    case 30: when = "一个月前"; break;
                    case 7: when = "一周前"; break;
                    default: when = "两年前"; break;
                }
                return MessageBook.Pick(rng, MessageBook.Anniversary).Replace("{when}", when).Replace("{text}", mem.text);
            }
            return null;
        }

        /// <summary>
        /// Returns 9999 for an empty or unparsable key, so "never" always counts as long ago.
        /// </summary>
        private int DaysSince(string day)
        {
            if (!DateTime.TryParseExact(day ?? "", "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return 9999;
            return (int)(Today - d).TotalDays;
        }

        private void SendResultAsk()
        {
            var t = Services.Get<ITogether>();
            if (t == null || !t.HasGoal) return;
            var goal = string.IsNullOrEmpty(t.YourGoal) ? "那件事" : "「" + t.YourGoal + "」";
            Send("result", MessageBook.Pick(rng, MessageBook.ResultAsk).Replace("{goal}", goal), MessageBook.ResultReplies, false);
        }

        /// <summary>
        /// Schedules an action relative to unscaled time, so it still fires while the game's time
        /// scale is 0.
        /// </summary>
        private void Later(float seconds, Action a)
        {
            pending.Add(new Pending { at = Time.unscaledTime + seconds, send = a });
        }

        // 返回随消息拍下的照片文件名（没有照片时为 null）
        private string Send(string kind, string text, string[] replies, bool photo)
        {
            if (string.IsNullOrEmpty(text)) return null;
            if (Modes.Busy)
            {
                held.Add(() => Send(kind, text, replies, photo));
                return null;
            }
            var m = new Msg { kind = kind, text = text };
            if (replies != null) m.replies = new List<string>(replies);
            string file = null;
            if (photo)
            {
                // Uses seq + 1 because Add increments seq next. With seq 41 the photo is
                // "<date>_0042.jpg" and the message id "m42".
                file = string.Format("{0}_{1:0000}.jpg", D(Today), s.seq + 1);
                m.photo = file;
                // A failure to create the folder is swallowed, and the photo request is still
                // published.
                try { Directory.CreateDirectory(PhotoFolder); }
                catch { }
                Events.Publish(new PhotoRequested { path = Path.Combine(PhotoFolder, file) });
            }
            Add(m, true);
            Store();
            Events.Publish(new MessageArrived { id = m.id, text = text });
            return file;
        }

        /// <summary>
        /// Gives a message its id, date and HH:mm stamp from the game clock, then appends it. Only
        /// her messages raise unread. The list keeps the newest 300.
        /// </summary>
        private void Add(Msg m, bool fromHer)
        {
            s.seq++;
            m.id = "m" + s.seq.ToString(CultureInfo.InvariantCulture);
            m.day = D(Today);
            // Repeat wraps the hour into 0–24: 25.5 gives 1.5, so 90 minutes and the time "01:30".
            var minutes = Mathf.FloorToInt(Mathf.Repeat(Hour, 24f) * 60f);
            m.time = string.Format("{0:00}:{1:00}", minutes / 60, minutes % 60);
            if (m.replies == null) m.replies = new List<string>();
            s.msgs.Add(m);
            if (fromHer) s.unread++;
            while (s.msgs.Count > 300) s.msgs.RemoveAt(0);
        }

        /// <summary>
        /// A countdown line is given only for 1 to 60 days left. On the deadline day, after it, or
        /// when no deadline is set, it returns null.
        /// </summary>
        private string DeadlineLine(ITogether t)
        {
            if (t == null || !t.HasGoal || !t.Deadline.HasValue) return null;
            var left = t.DaysLeft;
            if (left <= 0 || left > 60) return null;
            var d = t.Deadline.Value;
            return MessageBook.Pick(rng, MessageBook.DeadlineLine)
                .Replace("{n}", left.ToString(CultureInfo.InvariantCulture))
                .Replace("{date}", string.Format("{0} 月 {1} 日", d.Month, d.Day));
        }

        private string ViewLine()
        {
            var cal = Services.Get<ICalendar>();
            return MessageBook.Pick(rng, MessageBook.ViewLine)
                .Replace("{dest}", DestLabel())
                .Replace("{season}", cal != null ? cal.SeasonName(cal.RealSeason) : "");
        }

        private static string DestLabel()
        {
            var dest = Services.Get<IDestinations>();
            // Fallback label when no destination service is registered or it lists none.
            if (dest == null || dest.Count <= 0) return "地球轨道";
            return dest.Label(dest.Current);
        }

        /// <summary>
        /// Keeps only the text after the last '·', trimmed. For example, "Part A · Reading" gives
        /// "Reading", and text without a dot is returned unchanged.
        /// </summary>
        private static string StageName(ITogether t)
        {
            var stage = t.HerStage ?? "";
            var dot = stage.LastIndexOf('·');
            if (dot < 0) return stage;
            return stage.Substring(dot + 1).Trim();
        }

        /// <summary>
        /// Minutes as hours with at most one decimal: 90 gives "1.5" and 60 gives "1".
        /// </summary>
        private static string H(float minutes) => (minutes / 60f).ToString("0.#", CultureInfo.InvariantCulture);

        private static string Fill(string line, float minutes) => line.Replace("{h}", H(minutes));

        /// <summary>
        /// Joins without separators, so each part carries its own punctuation. Null and empty parts
        /// are skipped.
        /// </summary>
        private static string Join(List<string> parts)
        {
            var kept = parts.FindAll(p => !string.IsNullOrEmpty(p));
            return string.Join("", kept.ToArray());
        }

        /// <summary>
        /// Writes the whole state back and asks SaveGame to flush. Almost every state change calls
        /// this.
        /// </summary>
        private void Store()
        {
            SaveGame.Set(Key, s);
            SaveGame.Flush(false);
        }

        // ---- 聊天窗用 ----
        internal int AddYours(string text)
        {
            Add(new Msg { you = true, text = text, kind = "chat" }, false);
            Store();
            return s.seq;
        }

        /// <summary>
        /// Her chat output. "system" messages stay silent: no unread count and no MessageArrived.
        /// ai is set only for the "chat" kind.
        /// </summary>
        internal void AddHers(string kind, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            var m = new Msg { kind = kind, text = text };
            Add(m, kind != "system");
            Store();
            if (kind != "system")
                Events.Publish(new MessageArrived { id = m.id, text = text, ai = kind == "chat" });
        }

        /// <summary>
        /// Returns up to max non-system messages newer than sinceSeq, oldest first, as (fromPlayer,
        /// text) pairs. It walks back from the end and stops at the first older message, which
        /// relies on seq rising along the list.
        /// </summary>
        internal List<KeyValuePair<bool, string>> Recent(int sinceSeq, int max)
        {
            var list = new List<KeyValuePair<bool, string>>();
            for (int i = s.msgs.Count - 1; i >= 0 && list.Count < max; i--)
            {
                var m = s.msgs[i];
                if (SeqOf(m) <= sinceSeq) break;
                if (m.kind != "system" && !string.IsNullOrEmpty(m.text))
                    list.Insert(0, new KeyValuePair<bool, string>(m.you, m.text));
            }
            return list;
        }

        internal List<int> SeqsSince(int sinceSeq)
        {
            var list = new List<int>();
            foreach (var m in s.msgs)
            {
                var seq = SeqOf(m);
                if (seq > sinceSeq && m.kind != "system" && !string.IsNullOrEmpty(m.text))
                    list.Add(seq);
            }
            return list;
        }

        /// <summary>
        /// Text of messages with seq in (sinceSeq, untilSeq], one per line, written from her side:
        /// the player's lines take the first prefix and hers the second.
        /// </summary>
        internal string Transcript(int sinceSeq, int untilSeq)
        {
            var sb = new StringBuilder();
            foreach (var m in s.msgs)
            {
                var seq = SeqOf(m);
                if (seq > sinceSeq && seq <= untilSeq && m.kind != "system" && !string.IsNullOrEmpty(m.text))
                    sb.Append(m.you ? "对方：" : "我：").Append(m.text).Append('\n');
            }
            return sb.ToString();
        }

        internal string LastHers()
        {
            for (int i = s.msgs.Count - 1; i >= 0; i--)
            {
                var m = s.msgs[i];
                if (!m.you && m.kind != "system") return m.text ?? "";
            }
            return "";
        }

        /// <summary>
        /// The last max memories as "month day: text;" notes, skipping "test" entries and
        /// unparsable dates, so the result can hold fewer than max notes.
        /// </summary>
        internal string MemoryNotes(int max)
        {
            var sb = new StringBuilder();
            for (int i = Math.Max(0, s.memories.Count - max); i < s.memories.Count; i++)
            {
                var mem = s.memories[i];
                if (mem.key != "test" && DateTime.TryParseExact(mem.day, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                    sb.Append(string.Format("{0} 月 {1} 日：{2}；", d.Month, d.Day, mem.text));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads the number after the leading "m" of an id. A missing or malformed id gives 0,
        /// which every seq filter above treats as older than anything.
        /// </summary>
        private static int SeqOf(Msg m)
        {
            if (m.id != null && m.id.Length > 1
                && int.TryParse(m.id.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var seq))
                return seq;
            return 0;
        }

        /// <summary>
        /// Replaces the whole saved state with a fresh one. Pending and held actions already queued
        /// still run afterwards.
        /// </summary>
        internal void DevReset()
        {
            s = new State();
            Store();
        }
    }
}
