/*
 * Keeps the user's notes and reminders in one list persisted through SaveGame, read and edited by
 * the calendar, the phone memo app and the assistant. Day and time are stored as invariant-format
 * strings, and When and Day parse them back. Every change goes through Store, which bumps Version,
 * writes the state and flushes it. Update polls every two seconds of unscaled time. It marks due
 * reminders as fired and announces those no more than twelve hours late.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Game.Contracts;
using Game.Core;
using Game.Presentation.UI;

namespace Game.Presentation
{
    /// <summary>
    /// 备忘录与日历。
    ///
    /// 两样东西：一个日历，上面每一天记几条备忘；给备忘定一个时间，它就是个提醒。
    /// 桌面上的日历和手机上的备忘录看的是同一份表——记在哪边都行。
    ///
    /// 游戏开着时到点会弹提醒，并发一条消息。
    /// </summary>
    public sealed class Planner : MonoBehaviour
    {
        /// <summary>
        /// The SaveGame key under which the whole State is stored.
        /// </summary>
        const string Key = "planner";

        /// <summary>
        /// Set in Awake to the instance that awoke most recently.
        /// </summary>
        public static Planner Instance { get; private set; }

        [Serializable]
        public sealed class Note
        {
            /// <summary>
            /// Assigned from State.next, which only increases, so ids of removed notes are not
            /// reused.
            /// </summary>
            public int id;
            public string text = "";
            public string day = ""; // yyyy-MM-dd；空 = 不定日子
            public string time = ""; // HH:mm；空 = 不定时间
            public bool remind;
            public bool done;
            /// <summary>
            /// Set once a due reminder has been handled, whether or not it was announced. Edit
            /// clears it.
            /// </summary>
            public bool fired;
            /// <summary>
            /// Creation time as UTC Unix seconds.
            /// </summary>
            public long created;
        }

        [Serializable]
        sealed class State
        {
            public List<Note> notes = new List<Note>();
            /// <summary>
            /// The next id to hand out, starting at 1.
            /// </summary>
            public int next = 1;
            public bool askedPermission;
        }

        State st;
        /// <summary>
        /// Unscaled time of the next reminder poll, so pausing or slowing game time does not delay
        /// reminders.
        /// </summary>
        float nextCheck;
        public int Version { get; private set; }

        void Awake()
        {
            Instance = this;
            st = SaveGame.Get<State>(Key);
            // The loaded state may carry a null list, which is replaced so the rest of the code
            // can iterate it without checks.
            if (st.notes == null)
            {
                st.notes = new List<Note>();
            }
        }

        void Start() => SyncAlarms();

        // 存一次就动一次——PhoneMemoApp 靠这个发现桌面上改了备忘
        void Store()
        {
            // Version changes on every save, letting readers detect edits by comparing numbers.
            Version++;
            SaveGame.Set(Key, st);
            SaveGame.Flush();
        }

        public IReadOnlyList<Note> Notes => st.notes;

        public Note Find(int id)
        {
            foreach (var n in st.notes)
            {
                if (n.id == id)
                {
                    return n;
                }
            }
            return null;
        }

        /// <summary>
        /// 这条备忘落在哪一刻——定了时间看几点，没定时间按全天算。
        /// 没定日子就返回 null（只是一条记着玩的，不会提醒）。
        /// </summary>
        public static DateTime? When(Note n)
        {
            // An empty or malformed day gives null. A missing or malformed time leaves midnight of
            // that day, so "09:05" adds 9 h 5 min but "9:05" adds nothing, because hh needs two
            // digits.
            if (n == null || string.IsNullOrEmpty(n.day))
            {
                return null;
            }
            if (!DateTime.TryParseExact(n.day, "yyyy-MM-dd", CultureInfo.InvariantCulture, 0, out var day))
            {
                return null;
            }
            TimeSpan t;
            if (!string.IsNullOrEmpty(n.time) &&
                TimeSpan.TryParseExact(n.time, @"hh\:mm", CultureInfo.InvariantCulture, out t))
            {
                day = day.Add(t);
            }
            return day;
        }

        /// <summary>只有这一天（全天算）——给日历判断「这天有没有备忘」用。</summary>
        public static DateTime? Day(Note n)
        {
            if (n == null || string.IsNullOrEmpty(n.day))
            {
                return null;
            }
            return DateTime.TryParseExact(n.day, "yyyy-MM-dd", CultureInfo.InvariantCulture, 0, out var day)
                ? day
                : (DateTime?)null;
        }

        public Note Add(string text, DateTime? when, bool hasTime, bool remind)
        {
            // Empty text after trimming returns null with nothing saved. Longer text is cut to 200
            // characters.
            text = (text ?? "").Trim();
            if (text.Length == 0)
            {
                return null;
            }
            if (text.Length > 200)
            {
                text = text.Substring(0, 200);
            }
            var n = new Note
            {
                id = st.next++,
                text = text,
                created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            };
            Set(n, when, hasTime, remind);
            st.notes.Add(n);
            Store();
            Arm(n);
            return n;
        }

        public void Edit(Note n, string text, DateTime? when, bool hasTime, bool remind)
        {
            if (n == null)
            {
                return;
            }
            text = (text ?? "").Trim();
            // Empty text keeps the old text, but the date, time and reminder flag are always
            // replaced.
            if (text.Length > 0)
            {
                n.text = text.Length > 200 ? text.Substring(0, 200) : text;
            }
            Set(n, when, hasTime, remind);
            // Clearing fired lets an edited reminder go off again at its new time.
            n.fired = false;
            Store();
            Arm(n);
        }

        static void Set(Note n, DateTime? when, bool hasTime, bool remind)
        {
            // Remind survives only when both a date and a time are set. A date without hasTime
            // stores the day, an empty time and remind false.
            n.day = when.HasValue ? when.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
            n.time = when.HasValue && hasTime ? when.Value.ToString("HH:mm", CultureInfo.InvariantCulture) : "";
            n.remind = remind && when.HasValue && hasTime;
        }

        public void SetDone(Note n, bool done)
        {
            // An unchanged flag returns early without saving.
            if (n == null || n.done == done)
            {
                return;
            }
            n.done = done;
            Store();
            Arm(n);
        }

        public void Remove(Note n)
        {
            if (n == null)
            {
                return;
            }
            st.notes.Remove(n);
            Store();
            Cancel(n.id);
        }

        /// <summary>这一天的备忘，按时间排（定了时间的在前，没定的垫底）。</summary>
        public List<Note> On(DateTime date)
        {
            var list = new List<Note>();
            // Matching compares the stored day string with the same invariant format.
            string d = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            foreach (var n in st.notes)
            {
                if (n.day == d)
                {
                    list.Add(n);
                }
            }
            list.Sort(Compare);
            return list;
        }

        /// <summary>还没做完、定了时间、到点会弹的那些——小助手读这份清单。</summary>
        public List<Note> Upcoming(int max)
        {
            var list = new List<Note>();
            var now = DateTime.Now;
            foreach (var n in st.notes)
            {
                // Only reminders that are not done, not fired and still in the future qualify.
                // After sorting, the list is cut to `max`.
                if (!n.remind || n.done || n.fired)
                {
                    continue;
                }
                var at = When(n);
                if (at.HasValue && at.Value > now)
                {
                    list.Add(n);
                }
            }
            list.Sort(Compare);
            if (list.Count > max)
            {
                list.RemoveRange(max, list.Count - max);
            }
            return list;
        }

        /// <summary>
        /// Dated notes come before undated ones. Dated notes are ordered by instant, and ties fall
        /// back to id. A day with no time counts as midnight of that day.
        /// </summary>
        public static int Compare(Note a, Note b)
        {
            var x = When(a);
            var y = When(b);
            if (x.HasValue != y.HasValue)
            {
                return x.HasValue ? -1 : 1;
            }
            if (x.HasValue && x.Value != y.Value)
            {
                return x.Value.CompareTo(y.Value);
            }
            return a.id.CompareTo(b.id);
        }

        // --------------------------------------------------------- reminders

        void Update()
        {
            if (Time.unscaledTime < nextCheck)
            {
                return;
            }
            // Limits the scan to once every two seconds.
            nextCheck = Time.unscaledTime + 2f;

            var now = DateTime.Now;
            bool changed = false;
            foreach (var n in st.notes)
            {
                if (!n.remind || n.done || n.fired)
                {
                    continue;
                }
                var at = When(n);
                if (!at.HasValue || at.Value > now)
                {
                    continue;
                }
                // Fired is set even for reminders that are too late to announce, so they are
                // skipped on later polls.
                n.fired = true;
                changed = true;

                // 隔了很久才开游戏的老提醒不再发消息弹窗（十二小时外就不发）
                if ((now - at.Value).TotalHours > 12)
                {
                    continue;
                }
                string say = Loc.F("提醒你：{0}", n.text);
                // The message service is optional; without it the toast and event still go out.
                Services.Get<IMessages>()?.Tell("remind", say);
                Hud.ToastAlways(say, 6f);
                Events.Publish(new ReminderFired { id = n.id, text = n.text });
            }
            // One save after the loop covers every reminder marked in this pass.
            if (changed)
            {
                Store();
            }
        }

        void SyncAlarms()
        {
            foreach (var n in st.notes)
            {
                Arm(n);
            }
        }

        void Arm(Note n)
        {
            var at = When(n);
            if (!n.remind || n.done || n.fired || !at.HasValue || at.Value <= DateTime.Now)
            {
                Cancel(n.id);
                return;
            }
        }

        void Cancel(int id)
        {
        }

        /// <summary>
        /// 能发系统通知的平台（Android、iOS）。
        /// 别的平台退回「游戏开着时到点弹」。
        /// </summary>
        public static bool SystemReminders
        {
            get
            {
                // True only on Android and iOS players.
                return Application.platform == RuntimePlatform.Android ||
                       Application.platform == RuntimePlatform.IPhonePlayer;
            }
        }
    }
}
