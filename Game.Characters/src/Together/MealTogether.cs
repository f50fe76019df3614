/*
 * Asks the player once per day in each of three meal windows whether they have eaten, posts the
 * question through the IMessages service, and reacts to the reply by requesting character
 * activities, raising needs and saving follow-ups. Update polls every two seconds after a warmup.
 * It drops stale questions, then prefers a saved "back" check-in, then a saved reminder, then the
 * window's first ask, all kept in SaveGame so they survive a restart. Show fills Title, Sub and
 * Options and bumps Version, and replies come back through MessageReplied to Answer. Separately,
 * ActivityRunner start and end events restyle rack props for Eat and Drink, using a dish chosen
 * per day and per window.
 */
using Game.Characters.Life;
using Game.Characters.Props;
using Game.Contracts;
using Game.Core;
using UnityEngine;

namespace Game.Characters.Together
{
    /// <summary>
    /// She asks if you've eaten. Three asks a day (breakfast, lunch, dinner),
    /// at most once each, and only when you are free. "Me too" and she eats
    /// or has a drink with you, then asks what you had; "not yet" and she
    /// asks again later.
    /// </summary>
    public sealed class MealTogether : MonoBehaviour, ICheckIn
    {
        /// <summary>
        /// Each entry pairs a dish name with a prop look and an eating style flag. LookFor and
        /// StyleFor match by exact name, so these names must equal the ones in Dishes.
        /// </summary>
        static readonly (string name, string look, string style)[] DishLooks =
        {
            ("煎蛋吐司", "Tripo_egg_toast", "fork"),
            ("燕麦粥", "Tripo_oatmeal", "spoon"),
            ("小笼包", "Tripo_xiaolongbao", "chop"),
            ("番茄炒蛋盖饭", "Tripo_tomato_egg_rice", "chop"),
            ("咖喱饭", "Tripo_curry", "spoon"),
            ("拉面", "Tripo_ramen", "chop"),
            ("土豆炖肉", "Tripo_nikujaga", "chop"),
            ("饺子", "Tripo_jiaozi", "chop"),
            ("蛋炒饭", "Tripo_fried_rice", "chop"),
        };
        /// <summary>
        /// Every style flag an Eat activity can carry. All of them are removed before one is added,
        /// so at most one is set at a time.
        /// </summary>
        static readonly string[] EatStyles = { "chop", "spoon", "fork" };

        /// <summary>
        /// Sizes passed to PropRack.Restyle for the bowl and the drink can.
        /// </summary>
        const float DishWidth = 0.155f, DrinkWidth = 0.09f, DrinkHeight = 0.135f;

        [Tooltip("打开游戏多少秒以后才开始问（先让你看看房间）")]
        public float warmup = 90f;

        [Tooltip("说「我也去吃」以后，过多少分钟算你吃完回来了")]
        public float backAfterMinutes = 8f;

        [Tooltip("说「还没空」以后，过多少分钟再问一次")]
        public float remindAfterMinutes = 40f;

        /// <summary>
        /// Kind of the open question; None means nothing is being asked.
        /// </summary>
        enum Q { None, Ask, Remind, Back }

        /// <summary>
        /// Windows in minutes since midnight, inclusive at both ends. For example, 12:00 is 720,
        /// which falls in lunch (690-810). The key also names the save keys built by Key.
        /// </summary>
        static readonly (string key, int start, int end)[] Slots =
        {
            ("breakfast", 420, 570),   // 7:00-9:30
            ("lunch", 690, 810),       // 11:30-13:30
            ("dinner", 1050, 1200),    // 17:30-20:00
        };

        /// <summary>
        /// Dish choices per window index, in the same order as Slots.
        /// </summary>
        static readonly string[][] Dishes =
        {
            new[] { "煎蛋吐司", "燕麦粥", "小笼包" },
            new[] { "番茄炒蛋盖饭", "咖喱饭", "拉面" },
            new[] { "土豆炖肉", "饺子", "蛋炒饭" },
        };

        readonly System.Random rng = new System.Random();
        Q q;
        /// <summary>
        /// slot is the window index the open question refers to. version rises on every Show and
        /// Clear, so readers of Title and Options can spot a change.
        /// </summary>
        int slot = -1, version;
        string title = "", sub = "";
        string[] options = new string[0];
        LifeDirector life;
        ActivityRunner runner;
        /// <summary>
        /// Id returned by IMessages.Ask for the posted question; null while nothing is posted.
        /// </summary>
        string askId;
        /// <summary>
        /// Mug transform already given the latte look, so it is restyled once per rack instance.
        /// </summary>
        Transform styledMug;
        /// <summary>
        /// Set the first time IMessages is found, so leftover meal asks are closed only once.
        /// </summary>
        bool staleClosed;
        float nextCheck;
        /// <summary>
        /// Drink look picked last, used by PickDrink to avoid an immediate repeat.
        /// </summary>
        string lastDrink = "";

        public bool Asking => q != Q.None;
        public string Title => title;
        public string Sub => sub;
        public string[] Options => options;
        public int Version => version;

        void Awake()
        {
            life = GetComponent<LifeDirector>();
            runner = GetComponent<ActivityRunner>();
        }

        /// <summary>
        /// runner may be absent, so activity hooks are attached only when it exists; OnDisable
        /// mirrors each step.
        /// </summary>
        void OnEnable()
        {
            Services.Register<ICheckIn>(this);
            Events.Subscribe<MessageReplied>(OnReplied);
            if (runner)
            {
                runner.Started += OnActivityStarted;
                runner.Ended += OnActivityEnded;
            }
        }

        void OnDisable()
        {
            Services.Unregister<ICheckIn>(this);
            Events.Unsubscribe<MessageReplied>(OnReplied);
            if (runner)
            {
                runner.Started -= OnActivityStarted;
                runner.Ended -= OnActivityEnded;
            }
        }

        void OnActivityStarted(string id)
        {
            var rack = PropRack.Current;
            if (!rack) return;
            if (id == "Eat")
            {
                // Outside a window, MealSlot picks the nearest meal, so an Eat at 15:00 still gets
                // a lunch dish.
                string dish = DishToday(MealSlot(System.DateTime.Now));
                rack.Restyle("Bowl", LookFor(dish), DishWidth);
                foreach (var e in EatStyles) runner.Flags.Remove(e);
                runner.Flags.Add(StyleFor(dish));
            }
            else if (id == "Drink")
            {
                string pick = PickDrink(System.DateTime.Now.Hour);
                // An empty pick clears the can's look instead of setting one.
                if (string.IsNullOrEmpty(pick)) rack.Restyle("Can", null, 0f);
                else rack.Restyle("Can", pick, DrinkWidth, DrinkHeight);
            }
        }

        /// <summary>
        /// Only Eat is undone here; a Drink restyle stays until the next Drink.
        /// </summary>
        void OnActivityEnded(string id)
        {
            if (id != "Eat") return;
            if (PropRack.Current) PropRack.Current.Restyle("Bowl", null, 0f);
            foreach (var e in EatStyles) runner.Flags.Remove(e);
        }

        /// <summary>
        /// Inside a window it returns that window. Otherwise it maps by hour: before 5:00 is
        /// dinner, before 10:30 is breakfast, before 16:00 is lunch, and anything later is dinner.
        /// Example: 10:45 gives h = 10.75, which gives lunch (1).
        /// </summary>
        static int MealSlot(System.DateTime t)
        {
            int now = SlotNow(t);
            if (now >= 0) return now;
            float h = t.Hour + t.Minute / 60f;
            if (h < 5f) return 2;
            if (h < 10.5f) return 0;
            if (h < 16f) return 1;
            return 2;
        }

        /// <summary>
        /// Reads today's saved dish for the window. If it is missing or not in that window's list,
        /// it picks one at random and saves it, so every call that day returns the same dish.
        /// </summary>
        string DishToday(int s)
        {
            s = Mathf.Clamp(s, 0, Slots.Length - 1);
            string k = Key("dish", s);
            string d = SaveGame.GetString(k, "");
            if (System.Array.IndexOf(Dishes[s], d) < 0)
            {
                d = Dishes[s][rng.Next(Dishes[s].Length)];
                SaveGame.SetString(k, d);
            }
            return d;
        }

        static string LookFor(string dish)
        {
            foreach (var e in DishLooks)
                if (e.name == dish) return e.look;
            // Unknown dishes get no look; Restyle then receives null.
            return null;
        }

        static string StyleFor(string dish)
        {
            foreach (var e in DishLooks)
                if (e.name == dish) return e.style;
            // Dishes not found fall back to the spoon style.
            return "spoon";
        }

        /// <summary>
        /// The pool depends on the hour, and empty entries mean no drink look. A pick equal to
        /// lastDrink steps to the next entry. Example: in the morning pool, if orange juice was
        /// last and is drawn again, index (0+1)%2 gives strawberry milk. The late-night pool has
        /// one entry, so it repeats.
        /// </summary>
        string PickDrink(int hour)
        {
            string[] pool = hour >= 5 && hour < 11
                ? new[] { "Tripo_orange_juice", "Tripo_strawberry_milk" }
                : hour >= 11 && hour < 17
                    ? new[] { "Tripo_bubble_tea", "Tripo_orange_juice", "" }
                    : hour >= 17 && hour < 22
                        ? new[] { "Tripo_strawberry_milk", "Tripo_bubble_tea", "" }
                        : new[] { "Tripo_strawberry_milk" };
            string pick = pool[rng.Next(pool.Length)];
            if (pick == lastDrink && pool.Length > 1) pick = pool[(System.Array.IndexOf(pool, pick) + 1) % pool.Length];
            lastDrink = pick;
            return pick;
        }

        static string Today => System.DateTime.Now.ToString("yyyyMMdd");

        /// <summary>
        /// Converts the time to minutes since midnight and returns the first window containing it,
        /// or -1.
        /// </summary>
        static int SlotNow(System.DateTime t)
        {
            int now = t.Hour * 60 + t.Minute;
            for (int i = 0; i < Slots.Length; i++)
                if (now >= Slots[i].start && now <= Slots[i].end) return i;
            return -1;
        }

        /// <summary>
        /// Keys look like meal.&lt;what&gt;.&lt;yyyyMMdd&gt;.&lt;window key&gt;, so the asked flag
        /// and dish reset each calendar day.
        /// </summary>
        static string Key(string what, int s) => "meal." + what + "." + Today + "." + Slots[s].key;

        void Update()
        {
            // Runs every frame, before the throttle. styledMug is stored only when Restyle reports
            // success, so a failed restyle is retried.
            var rack = PropRack.Current;
            if (rack && rack.Get("Mug") && rack.Get("Mug") != styledMug
                && rack.Restyle("Mug", "Tripo_latte", 0f))
                styledMug = rack.Get("Mug");

            // Throttles the question logic to once every 2 s of unscaled time.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 2f;

            // Once IMessages exists, closes any "ask.meal" asks this instance did not post.
            if (!staleClosed && Services.Get<IMessages>() is { } msgs)
            {
                staleClosed = true;
                if (askId == null) msgs.CloseAsks("ask.meal");
            }
            if (Time.realtimeSinceStartup < warmup) return;

            var now = System.DateTime.Now;
            // A question whose meal time has passed is dropped.
            if (q == Q.Ask || q == Q.Remind)
            {
                // An Ask is dropped as soon as the current window differs from its slot. A Remind
                // survives until 90 min after its window ends; a lunch reminder, for example,
                // lasts until 810+90 = 900 minutes, which is 15:00.
                if (SlotNow(now) != slot && (q != Q.Remind || now > RemindDeadline())) Clear();
            }

            // No new question while one is open or while the character is not free.
            if (q != Q.None || !Free()) return;

            // A scheduled check-in first.
            string back = SaveGame.GetString("meal.back", "");
            // "meal.back" holds "stamp|slot" from an eat-now answer and is discarded after 4 h. It
            // is shown once backAfterMinutes have passed, and then only within 30 s after warmup,
            // on a tap, or after 2.5 times the wait (20 min at the default 8).
            if (back.Length > 0 && TryParse(back, out var at, out int bs))
            {
                var gone = now - at;
                if (gone.TotalHours > 4) SaveGame.Remove("meal.back");
                else if (gone.TotalMinutes >= backAfterMinutes
                         && (Time.realtimeSinceStartup < warmup + 30f || GameInput.Tapped() || gone.TotalMinutes >= backAfterMinutes * 2.5f))
                { Show(Q.Back, bs); return; }
            }
            // A saved reminder is discarded if more than 3 h overdue; otherwise it is removed and
            // shown once its time arrives.
            string rem = SaveGame.GetString("meal.remind", "");
            if (rem.Length > 0 && TryParse(rem, out var again, out int rs))
            {
                if ((now - again).TotalHours > 3) SaveGame.Remove("meal.remind");
                else if (now >= again) { SaveGame.Remove("meal.remind"); Show(Q.Remind, rs); return; }
            }

            // The first ask sets the window's asked flag before Show, so each window asks at most
            // once a day even if posting fails.
            int s = SlotNow(now);
            if (s < 0 || SaveGame.GetBool(Key("asked", s), false)) return;
            SaveGame.SetBool(Key("asked", s), true);
            Show(Q.Ask, s);
        }

        /// <summary>
        /// Today's midnight plus the window end plus 90 minutes; the clamp keeps slot -1 in range.
        /// </summary>
        System.DateTime RemindDeadline()
        {
            var d = System.DateTime.Now.Date;
            return d.AddMinutes(Slots[Mathf.Clamp(slot, 0, Slots.Length - 1)].end + 90);
        }

        /// <summary>
        /// Not free while Modes.Busy is set, during a Pomodoro focus phase, or while she is asleep;
        /// missing services count as free.
        /// </summary>
        bool Free()
        {
            if (Modes.Busy) return false;
            if (Services.Get<IPomodoro>() is { Phase: PomodoroPhase.Focus }) return false;
            if (Services.Get<ILifeStatus>() is { Asleep: true }) return false;
            return true;
        }

        void Show(Q kind, int s)
        {
            // Any posted question is closed before a new one replaces it.
            if (askId != null)
            {
                Services.Get<IMessages>()?.CloseAsk(askId);
                askId = null;
            }
            q = kind;
            slot = s;
            version++;
            // Without a LifeDirector, hunger counts as 50, so the Ask sub line is the "a bit
            // hungry" one.
            float hunger = life ? life.Needs.Get("hunger") : 50f;
            switch (kind)
            {
                case Q.Ask:
                    title = s == 0 ? "早上好，你吃早饭了吗？"
                        : s == 1 ? "到午饭时间啦，你吃饭了吗？" : "该吃晚饭了，你吃了吗？";
                    sub = EatingNow ? "我正吃着呢，也想问问你。"
                        : hunger < 60f ? "我也有点饿了。" : "我刚吃过一点，不过还是想问问你。";
                    // Option order is read by Answer: 0 means eat now, 1 means not yet, 2 means
                    // already ate. For Remind, 0 means eat now and 1 means already ate.
                    options = new[] { "我也去吃", "还没空", "吃过了" };
                    break;
                case Q.Remind:
                    title = "忙完了吗？记得吃饭哦。";
                    sub = "";
                    options = new[] { "这就去吃", "吃过了" };
                    break;
                case Q.Back:
                    title = "回来啦！你吃了什么？";
                    sub = "";
                    options = new[] { "自己做的", "外卖", "随便吃了点", "没吃成" };
                    break;
            }
            var msgs = Services.Get<IMessages>();
            askId = msgs?.Ask("ask.meal", title + sub, options);
            // With no IMessages, or a null id, the state is cleared so no question stays open
            // without being posted.
            if (askId == null) Clear();
        }

        bool EatingNow => runner && (runner.Current == "Eat" || runner.Current == "Cook");

        public void Answer(int i)
        {
            // Kind and slot are captured before Clear resets them.
            var was = q;
            int s = Mathf.Clamp(slot, 0, Slots.Length - 1);
            Clear();
            Cheer(4f);
            if (was == Q.Ask || was == Q.Remind)
            {
                bool eatNow = was == Q.Ask ? i == 0 : i == 0;     // ask:0 now, remind:0 now
                bool alreadyAte = was == Q.Ask ? i == 2 : i == 1; // ask:2 done, remind:1 done
                if (eatNow)
                {
                    // Saves the time and window so Update can ask "what did you have" later.
                    SaveGame.SetString("meal.back", Stamp(System.DateTime.Now, s));
                    if (EatingNow) Tell("好～我正吃着呢，我们一起吃！");
                    else if (HerHungerHigh())
                    {
                        Tell("我刚吃饱，就泡杯茶等你回来～快去吧。");
                        Request("Drink");
                    }
                    else
                    {
                        Tell("好～那我也去做饭，一会儿见！");
                        Request("Cook,Eat");
                    }
                }
                else if (alreadyAte)
                {
                    if (EatingNow) Tell("那就好～我也正吃着呢。");
                    else if (HerHungerHigh()) Tell("那就好～我也刚吃过，我们都饱饱的。");
                    else
                    {
                        Tell("那我也去吃饭啦～");
                        Request("Cook,Eat");
                    }
                }
                else
                {
                    // Not yet: schedules a Remind remindAfterMinutes from now for the same window.
                    SaveGame.SetString("meal.remind", Stamp(System.DateTime.Now.AddMinutes(remindAfterMinutes), s));
                    if (EatingNow) Tell("那我先吃啦，你忙完记得吃饭哦。");
                    else
                    {
                        Tell("那我先垫一口，你忙完记得吃饭哦。");
                        Request("Drink");
                    }
                }
            }
            else if (was == Q.Back)
            {
                // Clears the pending check-in and names the dish she had for that window. Any
                // option past 2 counts as not having eaten.
                SaveGame.Remove("meal.back");
                string dish = DishToday(s);
                switch (i)
                {
                    case 0: Tell("好厉害！我今天做了" + dish + "，下次交换菜谱吧。", 6f); break;
                    case 1: Tell("外卖也不错～我做了" + dish + "，有点想尝尝你那份。", 6f); break;
                    case 2: Tell("随便吃也要吃饱哦。我做了" + dish + "，假装分你一半。", 6f); break;
                    default: Tell("啊……那等下一定要补上，我会一直念叨的。", 6f); break;
                }
                // Together with the Cheer at the start of Answer, a Back reply adds 8 fun and 12
                // social.
                Cheer(4f);
            }
        }

        /// <summary>
        /// Resets the question and bumps version even when nothing was open.
        /// </summary>
        void Clear()
        {
            q = Q.None;
            version++;
            title = sub = "";
            options = new string[0];
            if (askId != null)
            {
                Services.Get<IMessages>()?.CloseAsk(askId);
                askId = null;
            }
        }

        void OnReplied(MessageReplied e)
        {
            // Replies to other ids, or any reply while nothing is posted, are ignored.
            if (askId != null && e.id == askId) Answer(e.option);
        }

        /// <summary>
        /// Lines go out through IMessages after a random 2-3.5 s real-time delay, via a coroutine
        /// on this component.
        /// </summary>
        void Tell(string text, float seconds = 0f) => StartCoroutine(TellLater(text));
        System.Collections.IEnumerator TellLater(string text)
        {
            yield return new WaitForSecondsRealtime(Random.Range(2f, 3.5f));
            Services.Get<IMessages>()?.Tell("meal", text);
        }

        /// <summary>
        /// True only with a LifeDirector and hunger above 85.
        /// </summary>
        bool HerHungerHigh() => life && life.Needs.Get("hunger") > 85f;

        void Request(string ids)
        {
            if (life) life.Request(ids, "和你一起吃饭");
        }

        /// <summary>
        /// Social gets 1.5 times the amount; Cheer(4) adds 4 fun and 6 social.
        /// </summary>
        void Cheer(float v)
        {
            if (!life) return;
            life.Needs.Set("fun", life.Needs.Get("fun") + v);
            life.Needs.Set("social", life.Needs.Get("social") + v * 1.5f);
        }

        /// <summary>
        /// Publishes a CharacterSaid event with the text and duration.
        /// </summary>
        static void Say(string text, float seconds = 4.5f)
            => Events.Publish(new CharacterSaid { text = text, seconds = seconds });

        /// <summary>
        /// Invariant-culture timestamp plus "|" and the window index; TryParse reads the same
        /// format back.
        /// </summary>
        static string Stamp(System.DateTime t, int s) => t.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "|" + s;

        /// <summary>
        /// Splits at the first '|', clamps the window into range, and parses the time exactly. It
        /// returns false when the separator is missing or either part fails to parse.
        /// </summary>
        static bool TryParse(string v, out System.DateTime t, out int s)
        {
            t = default;
            s = 0;
            int i = v.IndexOf('|');
            if (i < 0) return false;
            if (!int.TryParse(v.Substring(i + 1), out s)) return false;
            s = Mathf.Clamp(s, 0, Slots.Length - 1);
            return System.DateTime.TryParseExact(v.Substring(0, i), "yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out t);
        }

        /// <summary>
        /// Uses the current window, or lunch outside all windows. "back" and "remind" pick those
        /// kinds, and anything else asks. The asked flag is not set.
        /// </summary>
        public void DebugAsk(string kind)
        {
            int s = Mathf.Max(0, SlotNow(System.DateTime.Now));
            if (SlotNow(System.DateTime.Now) < 0) s = 1;
            Show(kind == "back" ? Q.Back : kind == "remind" ? Q.Remind : Q.Ask, s);
        }
    }
}
