/*
 * Exposes the desk's optional services to an assistant: the music player, ceiling lamp, window
 * destinations, decor slots, wardrobe, pomodoro timer and the planner. Catalog lists the commands
 * that work right now and the ids they accept. State describes the current condition of each
 * service. Run takes an action and value pair, normalizes it, dispatches it through Do to a
 * handler, and publishes an AssistantActed event. Every handler looks its service up at call time
 * and fails with a note when the service is absent. A failed Run is kept in lastFail and reported
 * once by the next State read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Game.Contracts;
using Game.Core;
using Game.Presentation.UI;

namespace Game.Presentation
{
    /// <summary>
    /// 个人助手的「手」（IAssistantTools）——桌面上那些不是小站的东西。
    /// 歌、窗外的地方、番茄钟都采用可选服务；有的有、有的没有，房间不用关心。
    /// </summary>
    public sealed class PersonalAgent : MonoBehaviour, IAssistantTools
    {
        /// <summary>
        /// Cached player. It can be null or destroyed, in which case the Music property searches
        /// for it again.
        /// </summary>
        MusicPlayer music;

        void Awake() => music = GetComponent<MusicPlayer>();

        /// <summary>
        /// Registration follows the enabled state, pairing each Register with an Unregister of the
        /// same instance.
        /// </summary>
        void OnEnable() => Services.Register<IAssistantTools>(this);

        void OnDisable() => Services.Unregister<IAssistantTools>(this);

        MusicPlayer Music
        {
            get
            {
                // Unity's overloaded bool check treats a destroyed player as missing as well as a
                // null one. The lookup tries this GameObject first, then the whole scene, and
                // returns null if neither has a MusicPlayer.
                if (!music)
                {
                    music = GetComponent<MusicPlayer>();
                }
                if (!music)
                {
                    music = FindFirstObjectByType<MusicPlayer>();
                }
                return music;
            }
        }

        // ------------------------------------------------------------ catalog

        public string Catalog
        {
            // Each feature adds one line only when its service exists and has something to offer.
            // An empty result means nothing on the desk can be controlled.
            get
            {
                var builder = new StringBuilder();

                var player = Music;
                if (player != null && player.HasTracks)
                {
                    builder.Append("音乐（music.play 加曲目 id，或 mood:氛围，或 any = 随便放一首；music.pause 暂停；music.next 下一首；music.volume 加 up / down）：");
                    bool first = true;
                    // Tracks that are not ready or are locked are left out. `first` is only
                    // cleared after a track is written, so no leading separator appears even when
                    // the first tracks are skipped.
                    for (int i = 0; i < player.Count; i++)
                    {
                        var t = player.Get(i);
                        if (t == null || !t.Ready || player.Locked(i))
                        {
                            continue;
                        }
                        // Each entry is written as id《title》mood, and entries are separated by a
                        // full-width semicolon.
                        builder.Append(first ? "" : "；").Append(t.id).Append("《").Append(t.title)
                            .Append("》").Append(t.mood);
                        first = false;
                    }
                    builder.Append('\n');
                }

                if (Services.Get<IRoomLights>() != null)
                {
                    builder.Append("顶灯（lamp.on 开 / lamp.off 关 / lamp.auto 自动 = 天黑就亮）\n");
                }

                var places = Services.Get<IDestinations>();
                if (places != null && places.Count > 0)
                {
                    builder.Append("窗外的地方（place.go 加地方 id，只能去去过的）：");
                    var unseen = new StringBuilder();
                    bool first = true;
                    // Visited places are listed with their id, which place.go can use. Unvisited
                    // ones are listed by label only, so the assistant can mention them but has no
                    // id to send.
                    for (int i = 0; i < places.Count; i++)
                    {
                        if (places.Visited(i))
                        {
                            builder.Append(first ? "" : "；").Append(places.Id(i)).Append(' ')
                                .Append(places.Label(i));
                            first = false;
                        }
                        else
                        {
                            unseen.Append(unseen.Length > 0 ? "、" : "").Append(places.Label(i));
                        }
                    }
                    if (unseen.Length > 0)
                    {
                        builder.Append("。还没去过（要对方自己在「小站」里用补给额度解锁）：")
                            .Append(unseen);
                    }
                    builder.Append('\n');
                }

                var decor = Services.Get<ISupply>();
                if (decor != null && decor.SlotCount > 0)
                {
                    var slots = new StringBuilder();
                    // For each slot, the owned items belonging to it are collected. Each item
                    // chunk starts with "、", so the line reads "- slotId slotLabel：original X、id1
                    // label1、id2 label2".
                    for (int s = 0; s < decor.SlotCount; s++)
                    {
                        var items = new StringBuilder();
                        for (int i = 0; i < decor.Count; i++)
                        {
                            if (decor.SlotOf(i) == s && decor.Owned(i))
                            {
                                items.Append("、").Append(decor.Id(i)).Append(' ')
                                    .Append(decor.Label(i));
                            }
                        }
                        // A slot with no owned items offers nothing to swap, so it produces no
                        // line at all.
                        if (items.Length == 0)
                        {
                            continue;
                        }
                        slots.Append("- ").Append(decor.SlotId(s)).Append(' ').Append(decor.SlotLabel(s))
                            .Append("：original ").Append(decor.SlotOriginal(s)).Append(items).Append('\n');
                    }
                    // The decor header is written only when at least one slot produced a line.
                    if (slots.Length > 0)
                    {
                        builder.Append("摆设（decor.set 加「格位 id:东西 id」，东西写 original = 换回原来的 / 收起来；只能换对方已经寄给她的）：\n")
                            .Append(slots);
                    }
                }

                var closet = Services.Get<IWardrobe>();
                if (closet != null && closet.Count > 0)
                {
                    builder.Append("她的衣服（outfit.wear 加衣服 id，auto = 跟着季节换）：");
                    for (int i = 0; i < closet.Count; i++)
                    {
                        builder.Append(i > 0 ? "；" : "").Append(closet.Id(i)).Append(' ').Append(closet.Label(i));
                    }
                    builder.Append('\n');
                }

                if (Services.Get<IPomodoro>() != null)
                {
                    builder.Append("番茄钟（focus.start 开始专注，可以加对方要做的事当任务名；focus.stop 停下）\n");
                }

                // The reminder wording depends on SystemReminders, so the assistant describes how
                // the reminder will actually reach the user.
                if (Planner.Instance)
                {
                    builder.Append("备忘录（memo.add 加文字 = 记一条备忘；remind.add 加「yyyy-MM-dd HH:mm|要提醒的事」= 到点提醒对方，时间按「现在真实时间」推算，对方说「明早」没说几点就用 08:00；")
                        .Append(Planner.SystemReminders
                            ? "提醒会弹在对方真手机的通知栏，关掉游戏也会响"
                            : "游戏开着时到点你会发消息提醒")
                        .Append("）\n");
                }

                return builder.ToString();
            }
        }

        public string State
        {
            get
            {
                // The sentences come out in a fixed order: music, lamp, outfit, decor, focus,
                // clock, weather, agenda, last failure. A missing service simply leaves its
                // sentence out.
                var builder = new StringBuilder();

                var player = Music;
                if (player != null && player.HasTracks)
                {
                    // Volume is in the range 0 to 1 and is shown as a percentage, so 0.65 gives
                    // "65%".
                    builder.Append(player.Playing && player.Current != null
                        ? $"音乐：在放《{player.Current.title}》（{player.Current.mood}），音量 {Mathf.RoundToInt(player.Volume * 100f)}%。"
                        : "音乐：没在放。");
                }

                var lights = Services.Get<IRoomLights>();
                if (lights != null)
                {
                    builder.Append(lights.LampOn ? "顶灯开着。" : "顶灯关着。");
                }

                var closet = Services.Get<IWardrobe>();
                // An outfit index outside 0..Count-1, such as -1, drops the outfit sentence
                // instead of throwing.
                if (closet != null && closet.Current >= 0 && closet.Current < closet.Count)
                {
                    builder.Append("她穿着「" + closet.Label(closet.Current) + "」"
                        + (closet.Auto ? "（跟着季节）" : "") + "。");
                }

                var decor = Services.Get<ISupply>();
                if (decor != null)
                {
                    var used = new StringBuilder();
                    for (int s = 0; s < decor.SlotCount; s++)
                    {
                        // A negative InUse result means the slot shows its original piece. Only
                        // slots with a swapped-in item are reported.
                        int o = decor.InUse(s);
                        if (o >= 0)
                        {
                            used.Append(used.Length > 0 ? "，" : "").Append(decor.SlotLabel(s))
                                .Append(" = ").Append(decor.Label(o));
                        }
                    }
                    if (used.Length > 0)
                    {
                        builder.Append("摆着的：").Append(used).Append('。');
                    }
                }

                var pomo = Services.Get<IPomodoro>();
                if (pomo != null && pomo.Phase == PomodoroPhase.Focus)
                {
                    // Remaining is divided by 60 and rounded up, so 61 gives 2 minutes and 60
                    // gives 1.
                    builder.Append($"番茄钟：专注中，还剩 {Mathf.CeilToInt(pomo.Remaining / 60f)} 分钟。");
                }

                // 现在真实几点/几号——备忘和提醒都按它算
                var now = DateTime.Now;
                // DayOfWeek numbers Sunday as 0, which is why the array starts with 日.
                string[] week = { "日", "一", "二", "三", "四", "五", "六" };
                builder.Append($"现在真实时间：{now:yyyy-MM-dd HH:mm} 星期{week[(int)now.DayOfWeek]}。");

                var weather = WeatherService.Instance;
                if (weather != null && weather.ForAi.Length > 0)
                {
                    builder.Append("天气：").Append(weather.ForAi);
                }

                var agenda = Planner.Instance;
                if (agenda != null)
                {
                    var today = new StringBuilder();
                    // Only today's notes that are not done are listed, in the order On sorts them.
                    // A time prefix is added only when the note has one.
                    foreach (var n in agenda.On(now.Date))
                    {
                        if (!n.done)
                        {
                            today.Append(today.Length > 0 ? "；" : "").Append(
                                string.IsNullOrEmpty(n.time) ? "" : n.time + " ").Append(n.text);
                        }
                    }
                    if (today.Length > 0)
                    {
                        builder.Append("对方今天的备忘：").Append(today).Append('。');
                    }

                    // At most three pending reminders are listed, the earliest first.
                    var coming = agenda.Upcoming(3);
                    if (coming.Count > 0)
                    {
                        builder.Append("设好的提醒：");
                        for (int i = 0; i < coming.Count; i++)
                        {
                            builder.Append(i > 0 ? "；" : "").Append(coming[i].day).Append(' ')
                                .Append(coming[i].time).Append(' ').Append(coming[i].text);
                        }
                        builder.Append('。');
                    }
                }

                // Reading State clears the failure after reporting it, so each failure is
                // mentioned once.
                if (lastFail.Length > 0)
                {
                    builder.Append("你上次想帮对方做、但没做成：").Append(lastFail).Append('。');
                    lastFail = "";
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// Written by Run when an action fails. Read and cleared by State.
        /// </summary>
        string lastFail = "";

        // --------------------------------------------------------------- run

        public bool Run(string action, string value, out string note)
        {
            // The action is trimmed and lowercased so the switch in Do matches. The value is only
            // trimmed, because memo and reminder text keep their case.
            action = (action ?? "").Trim().ToLowerInvariant();
            value = (value ?? "").Trim();

            bool ok;
            // Any exception from a handler becomes an ordinary failure with a generic note, so
            // callers always get a bool and a note.
            try
            {
                ok = Do(action, value, out note);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Agent] {action} {value}: {ex.Message}");
                note = Loc.T("没做成，出了点问题。");
                ok = false;
            }

            // Stored as "action value（note）", for example "place.go moon（没做成：…）".
            if (!ok)
            {
                lastFail = action + " " + value + "（" + note + "）";
            }
            // The event is published for both successes and failures, carrying the normalized
            // action and value.
            Events.Publish(new Contracts.AssistantActed { action = action, value = value, ok = ok });
            return ok;
        }

        /// <summary>
        /// Sets the note and returns false, so a handler can fail with a single `return Fail(...)`.
        /// </summary>
        bool Fail(string why, out string note)
        {
            note = Loc.F("没做成：{0}", Loc.T(why));
            return false;
        }

        /// <summary>
        /// Every case returns its own result. An unknown action falls through to the default
        /// failure.
        /// </summary>
        bool Do(string a, string v, out string note)
        {
            switch (a)
            {
                case "music.play":
                    return MusicPlay(v, out note);

                case "music.pause":
                case "music.stop":
                {
                    var player = Music;
                    if (player == null)
                    {
                        return Fail("没有音乐", out note);
                    }
                    // Toggle flips the play state, so it is called only while playing. Stopping
                    // music that is already stopped still reports success.
                    if (player.Playing)
                    {
                        player.Toggle();
                    }
                    note = Loc.T("她把音乐停了");
                    return true;
                }

                case "music.next":
                {
                    var player = Music;
                    if (player == null || !player.HasTracks)
                    {
                        return Fail("没有音乐", out note);
                    }
                    // Step(1) is followed by starting playback if needed, so next always leaves
                    // music playing. The title is read after stepping.
                    player.Step(1);
                    if (!player.Playing)
                    {
                        player.Toggle();
                    }
                    note = Loc.F("她换到下一首《{0}》", player.Title);
                    return true;
                }

                case "music.volume":
                {
                    var player = Music;
                    if (player == null)
                    {
                        return Fail("没有音乐", out note);
                    }
                    // Anything other than "up", "+" or "louder", including an empty value, turns
                    // the volume down.
                    bool up = v == "up" || v == "+" || v == "louder";
                    // Each step is 0.15, clamped to 0.05 to 1. From 0.1, turning down gives -0.05,
                    // which is clamped to 0.05. From 0.95, turning up gives 1.1, which becomes 1.
                    player.Volume = Mathf.Clamp(player.Volume + (up ? 0.15f : -0.15f), 0.05f, 1f);
                    note = Loc.F(up ? "她把音乐调大了（{0}%）" : "她把音乐调小了（{0}%）",
                        Mathf.RoundToInt(player.Volume * 100f));
                    return true;
                }

                case "lamp.on":
                case "lamp.off":
                case "lamp.auto":
                {
                    var lights = Services.Get<IRoomLights>();
                    if (lights == null)
                    {
                        return Fail("这里没有灯", out note);
                    }
                    if (a == "lamp.on")
                    {
                        lights.SetLamp(true);
                        note = Loc.T("她开了灯");
                    }
                    else if (a == "lamp.off")
                    {
                        lights.SetLamp(false);
                        note = Loc.T("她关了灯");
                    }
                    else
                    {
                        // Null selects the automatic mode that the note describes.
                        lights.SetLamp(null);
                        note = Loc.T("灯回到自动（天黑就亮）");
                    }
                    return true;
                }

                case "place.go":
                    return PlaceGo(v, out note);

                case "decor.set":
                    return DecorSet(v, out note);

                case "outfit.wear":
                {
                    var closet = Services.Get<IWardrobe>();
                    if (closet == null)
                    {
                        return Fail("找不到她的衣柜", out note);
                    }
                    if (v == "auto" || v == "season")
                    {
                        // Choose(-1) is how "auto" or "season" hands the outfit back to seasonal
                        // selection.
                        closet.Choose(-1);
                        note = Loc.T("她的衣服回到跟着季节换");
                        return true;
                    }
                    int index = FindIndex(closet.Count, closet.Id, closet.Label, v);
                    if (index < 0)
                    {
                        return Fail("没有这套衣服", out note);
                    }
                    closet.Choose(index);
                    note = Loc.F("她换上了「{0}」", Loc.T(closet.Label(index)));
                    return true;
                }

                case "focus.start":
                {
                    var pomo = Services.Get<IPomodoro>();
                    if (pomo == null)
                    {
                        return Fail("没有番茄钟", out note);
                    }
                    // The task name changes only for values of 1 to 40 characters. Otherwise the
                    // previous Task stays and still appears in the note.
                    if (v.Length > 0 && v.Length <= 40)
                    {
                        pomo.Task = v;
                    }
                    // A focus that is already running is not restarted.
                    if (pomo.Phase != PomodoroPhase.Focus)
                    {
                        pomo.StartFocus();
                    }
                    note = string.IsNullOrEmpty(pomo.Task)
                        ? Loc.F("她帮你开始了专注（{0} 分钟）", Mathf.RoundToInt(pomo.FocusMinutes))
                        : Loc.F("她帮你开始了专注：{0}（{1} 分钟）", pomo.Task, Mathf.RoundToInt(pomo.FocusMinutes));
                    return true;
                }

                case "memo.add":
                {
                    var agenda = Planner.Instance;
                    if (agenda == null)
                    {
                        return Fail("没有备忘录", out note);
                    }
                    if (v.Length == 0)
                    {
                        return Fail("没写要记什么", out note);
                    }
                    // A plain memo has no date, no time and no reminder.
                    agenda.Add(v, null, false, false);
                    note = Loc.F("她帮你记了一条备忘：{0}", v);
                    return true;
                }

                case "remind.add":
                {
                    var agenda = Planner.Instance;
                    if (agenda == null)
                    {
                        return Fail("没有备忘录", out note);
                    }
                    // Accepts an ASCII or a full-width bar. With no bar, the whole value becomes
                    // the text and `when` is empty, which then fails to parse.
                    int bar = v.IndexOf('|');
                    if (bar < 0)
                    {
                        bar = v.IndexOf('｜');
                    }
                    string when = bar >= 0 ? v.Substring(0, bar).Trim() : "";
                    string text = bar >= 0 ? v.Substring(bar + 1).Trim() : v.Trim();
                    if (text.Length == 0)
                    {
                        return Fail("没写要提醒什么", out note);
                    }
                    // The three formats accept zero-padded, unpadded, and ISO-style "T"-separated
                    // date and time, all under the invariant culture.
                    if (!DateTime.TryParseExact(when, new[] { "yyyy-MM-dd HH:mm", "yyyy-M-d H:mm", "yyyy-MM-ddTHH:mm" },
                            System.Globalization.CultureInfo.InvariantCulture, 0, out var at))
                    {
                        return Fail("看不懂提醒的时间", out note);
                    }
                    // Times equal to or earlier than now are rejected, so every accepted reminder
                    // lies in the future.
                    if (at <= DateTime.Now)
                    {
                        return Fail("这个时间已经过了", out note);
                    }
                    // hasTime and remind are both true, so Planner's Set keeps the reminder flag.
                    agenda.Add(text, at, true, true);
                    note = Loc.F("她帮你设了提醒：{0} {1}", PhoneMemoApp.DayName(at.Date) + " " + at.ToString("HH:mm"), text);
                    return true;
                }

                case "focus.stop":
                {
                    var pomo = Services.Get<IPomodoro>();
                    if (pomo == null)
                    {
                        return Fail("没有番茄钟", out note);
                    }
                    // Stop is called only when the timer is not idle. The note reports success
                    // either way.
                    if (pomo.Phase != PomodoroPhase.Idle)
                    {
                        pomo.Stop();
                    }
                    note = Loc.T("她帮你停了番茄钟");
                    return true;
                }

                default:
                    return Fail("看不懂要做什么", out note);
            }
        }

        bool MusicPlay(string v, out string note)
        {
            var player = Music;
            if (player == null || !player.HasTracks)
            {
                return Fail("没有音乐", out note);
            }

            int index = -1;
            // The "mood:" prefix is matched case-sensitively, and whatever follows it is trimmed.
            string mood = v.StartsWith("mood:") ? v.Substring(5).Trim() : "";

            // "any" and an empty value skip the name search and go straight to the random pool
            // with no mood filter.
            if (mood.Length == 0 && v != "any" && v != "")
            {
                // The `index < 0` condition stops the loop at the first match. Locked tracks are
                // still matched, so asking for one produces the members-only message.
                for (int i = 0; i < player.Count && index < 0; i++)
                {
                    var t = player.Get(i);
                    if (t == null || !t.Ready)
                    {
                        continue;
                    }
                    if (Same(t.id, v) || Same(t.title, v))
                    {
                        index = i;
                    }
                }
                if (index >= 0 && player.Locked(index))
                {
                    return Fail("这首是会员曲，开通会员才能放", out note);
                }
                if (index < 0)
                {
                    // An unmatched name is reused as a mood query.
                    mood = v; // 记不起名字——当作氛围查
                }
            }

            if (index < 0)
            {
                var pool = new List<int>();
                for (int i = 0; i < player.Count; i++)
                {
                    var t = player.Get(i);
                    if (t == null || !t.Ready || player.Locked(i))
                    {
                        continue;
                    }
                    // A mood matches in either direction: the track mood contains the query, or
                    // the query contains the track mood. A null track mood becomes a one-character
                    // string rather than "", because every string contains "" and would match.
                    if (mood.Length > 0 && !(t.mood ?? "").Contains(mood) && !mood.Contains(t.mood ?? "\u0001"))
                    {
                        continue;
                    }
                    pool.Add(i);
                }
                if (pool.Count == 0)
                {
                    return Fail(mood.Length > 0 ? "没有这种氛围的歌" : "还没有下载好的歌", out note);
                }
                // With more than one candidate, the current track is removed so the random pick
                // changes the song. Remove does nothing if the current index is not in the pool.
                if (pool.Count > 1)
                {
                    pool.Remove(player.Index);
                }
                // The integer Random.Range excludes its upper bound, so the pick is a valid pool
                // index.
                index = pool[UnityEngine.Random.Range(0, pool.Count)];
            }

            player.Play(index);
            note = Loc.F("她放了《{0}》", player.Get(index).title);
            return true;
        }

        bool PlaceGo(string v, out string note)
        {
            var places = Services.Get<IDestinations>();
            if (places == null)
            {
                return Fail("窗外换不了", out note);
            }
            // Checks run in order: the place exists, it is already current (success even during a
            // warp), no warp is running, it was visited, and Go accepts it.
            int index = FindIndex(places.Count, places.Id, places.Label, v);
            if (index < 0)
            {
                return Fail("没有这个地方", out note);
            }
            if (index == places.Current)
            {
                note = Loc.F("窗外本来就是{0}", Loc.T(places.Label(index)));
                return true;
            }
            if (places.Warping)
            {
                return Fail("正在跃迁", out note);
            }
            if (!places.Visited(index))
            {
                return Fail("还没去过那里，要在「小站」里用额度解锁", out note);
            }
            if (!places.Go(index))
            {
                return Fail("现在去不了", out note);
            }
            note = Loc.F("小站跃迁去{0}", Loc.T(places.Label(index)));
            return true;
        }

        bool DecorSet(string v, out string note)
        {
            var decor = Services.Get<ISupply>();
            if (decor == null)
            {
                return Fail("换不了摆设", out note);
            }

            // The value is "slot:item" with an ASCII or full-width colon. Without a colon, the
            // whole value is the item and the slot is inferred from it.
            int colon = v.IndexOf(':');
            if (colon < 0)
            {
                colon = v.IndexOf('：');
            }
            string slot = colon >= 0 ? v.Substring(0, colon).Trim() : "";
            string item = colon >= 0 ? v.Substring(colon + 1).Trim() : v;

            // With the "original" keywords the item index stays -1, so a slot must be named
            // explicitly.
            bool original = item == "original" || item == "none" || item == "原来的";
            int itemIndex = -1;
            if (!original)
            {
                itemIndex = FindIndex(decor.Count, decor.Id, decor.Label, item);
                if (itemIndex < 0)
                {
                    return Fail("没有这件摆设", out note);
                }
                if (!decor.Owned(itemIndex))
                {
                    // Two different messages separate an item that is still being shipped from one
                    // that was never sent.
                    return Fail(decor.InTransit(itemIndex) ? "这件还在补给船上" : "还没有这件，要先在「小站」里寄给她", out note);
                }
            }

            int slotIndex = slot.Length > 0 ? FindIndex(decor.SlotCount, decor.SlotId, decor.SlotLabel, slot) : -1;
            // Only a real item can supply its own slot.
            if (slotIndex < 0 && itemIndex >= 0)
            {
                slotIndex = decor.SlotOf(itemIndex); // 没说换哪格：这件属于哪格就换哪格
            }
            if (slotIndex < 0)
            {
                return Fail("不知道要换哪一格", out note);
            }
            // An explicitly named slot must be the item's own slot.
            if (itemIndex >= 0 && decor.SlotOf(itemIndex) != slotIndex)
            {
                return Fail("这件放不到那里", out note);
            }
            // An item index of -1 asks Use to restore the slot's original piece.
            if (!decor.Use(slotIndex, itemIndex))
            {
                return Fail("现在换不了", out note);
            }

            note = itemIndex >= 0
                ? Loc.F("{0}换成了{1}", Loc.T(decor.SlotLabel(slotIndex)), Loc.T(decor.Label(itemIndex)))
                : Loc.F("{0}换回了{1}", Loc.T(decor.SlotLabel(slotIndex)), Loc.T(decor.SlotOriginal(slotIndex)));
            return true;
        }

        // ------------------------------------------------------------- match

        static int FindIndex(int count, Func<int, string> id, Func<int, string> label, string key)
        {
            // Three passes run in priority order: exact id, then exact label, both
            // case-insensitive after trimming, then a label that contains the key. The substring
            // pass needs a key of at least 2 characters, so a single character never partially
            // matches. Ids and labels are passed as delegates so wardrobe, destinations, decor
            // items and slots all share this matcher.
            if (string.IsNullOrEmpty(key))
            {
                return -1;
            }
            for (int i = 0; i < count; i++)
            {
                if (Same(id(i), key))
                {
                    return i;
                }
            }
            for (int i = 0; i < count; i++)
            {
                if (Same(label(i), key))
                {
                    return i;
                }
            }
            for (int i = 0; i < count; i++)
            {
                string l = label(i) ?? "";
                if (key.Length >= 2 && l.Contains(key))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Null counts as empty. Both sides are trimmed and compared ordinally, ignoring case.
        /// </summary>
        static bool Same(string a, string b)
            => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
