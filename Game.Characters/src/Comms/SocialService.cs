/*
 * Keeps one friends list that mixes three fixed AI personas with real friends. AI threads are
 * stored in the save under one key and get their replies from the chat endpoint, while real friend
 * lists and messages live on the server. Update polls for counts while the player is signed in, a
 * change in those counts triggers a friend-list fetch, and an open real chat is fetched every
 * three seconds. Every visible change increments Version so the UI can redraw. Real-friend calls
 * go through Post, which adds the account token and, on a 401, forgets the account and drops all
 * real-friend data.
 */
using System.Collections.Generic;
using Game.Contracts;
using Game.Core;
using UnityEngine;

namespace Game.Characters.Comms
{
    /// <summary>
    /// 好友。
    ///
    /// AI 好友：消息存在本机，回复由服务器的聊天接口生成。
    ///   没订阅时服务器拒绝，就提示去订阅。
    /// 真人好友：好友码加人、双向确认、消息走服务器。
    /// </summary>
    public sealed class SocialService : MonoBehaviour, ISocial
    {
        [Tooltip("服务器（和聊天同一个）")]
        public string server = "https://rusk-chat.example";
        private const string Key = "social";

        private State st;
        private readonly List<Friend> friends = new List<Friend>();
        private readonly List<Friend> incoming = new List<Friend>();
        private readonly List<Friend> outgoing = new List<Friend>();
        /// <summary>
        /// Display lines per friend id. AI entries are rebuilt by SyncAi from the stored threads,
        /// and real entries come from server messages plus sends still in flight, which carry id 0
        /// until the server confirms them.
        /// </summary>
        private readonly Dictionary<string, List<ChatLine>> lines = new Dictionary<string, List<ChatLine>>();
        /// <summary>
        /// Ids with a request in flight. For an AI this means a reply is pending and new sends are
        /// queued, and for a real friend it means a send has not returned yet.
        /// </summary>
        private readonly HashSet<string> waiting = new HashSet<string>();
        /// <summary>
        /// Texts sent while an AI reply is pending; they are joined with newlines and sent as one
        /// request when that reply finishes.
        /// </summary>
        private readonly Dictionary<string, List<string>> aiQueue = new Dictionary<string, List<string>>();
        private int version;
        private int pollUnread;
        private int pollRequests;
        /// <summary>
        /// The last top value from the poll. A value of -1 makes the next poll count as changed
        /// unless the server also reports -1.
        /// </summary>
        private long pollTop = -1;
        private bool active, polling, fetchingFriends, fetchingMsgs;
        private string openId, notice = "";
        /// <summary>
        /// These are unscaled-time deadlines. A value of zero makes the poll or message fetch due
        /// on the next Update.
        /// </summary>
        private float nextPoll, nextMsgs, noticeUntil;

        // ===================== AI 好友 =====================

        private sealed class AiDef { public string id, nick, tagline, hello; public int avatar; }

        /// <summary>
        /// Array order sets each persona's position in the friends list, through SyncAi. The "ai_"
        /// prefix is what FindThread, Update and Persona use to tell AI friends from real ones.
        /// </summary>
        private static readonly AiDef[] Ai =
        {
            new AiDef { id = "ai_mio", nick = "澪", tagline = "月面咖啡馆 · Rusk 的好朋友", avatar = 1, hello = "你就是 Rusk 天天念叨的地面联络员吧？我是澪，在月面开咖啡馆的，以后多多关照呀。" },
            new AiDef { id = "ai_kai", nick = "凯", tagline = "地面控制中心 · 工程师", avatar = 2, hello = "嗨，我是凯，管轨道站通信和补给的。有什么卡住了可以找我聊聊。" },
            new AiDef { id = "ai_nana", nick = "七七", tagline = "火星中继站 · 游戏迷", avatar = 3, hello = "哇，新朋友！我是七七，在火星中继站值班。信号有点延迟，回慢了别怪我嘿嘿。" },
        };

        [System.Serializable] private class Line { public long id, ts; public bool mine; public string text; }
        [System.Serializable] private class Thread { public string id; public int unread; public List<Line> lines = new List<Line>(); }
        /// <summary>
        /// Only AI threads are saved locally; real-friend messages are never written to the save.
        /// </summary>
        [System.Serializable] private class State { public List<Thread> ai = new List<Thread>(); }

        // ===================== 对外 =====================

        public int Version => version;
        public bool Online => Acc != null && Acc.SignedIn;
        public int Badge
        {
            get
            {
                // Server counts count only while online, and the local AI unread counts are always
                // added.
                int n = Online ? pollUnread + pollRequests : 0;
                foreach (var t in st.ai) n += t.unread;
                return n;
            }
        }
        /// <summary>
        /// Say keeps a notice visible for six seconds, and after that this returns an empty string.
        /// </summary>
        public string Notice => Time.unscaledTime < noticeUntil ? notice : "";

        public IReadOnlyList<Friend> Friends => friends;
        public IReadOnlyList<Friend> Incoming => incoming;
        public IReadOnlyList<Friend> Outgoing => outgoing;
        /// <summary>
        /// Returns an empty array for a null or unknown id, so callers never get null.
        /// </summary>
        public IReadOnlyList<ChatLine> Lines(string id) => id != null && lines.TryGetValue(id, out var l) ? l : (IReadOnlyList<ChatLine>)System.Array.Empty<ChatLine>();

        public bool Waiting(string id) => id != null && waiting.Contains(id);

        public void SetActive(bool on, string open)
        {
            // Becoming active makes a poll due immediately, and switching threads makes a message
            // fetch due immediately.
            if (on && !active) nextPoll = 0;
            if (open != openId) nextMsgs = 0;
            active = on;
            openId = on ? open : null;
            if (openId != null)
            {
                var t = FindThread(openId);
                // Opening an AI thread clears its stored unread count and saves it at once.
                if (t != null && t.unread > 0) { t.unread = 0; Save(); Bump(); }
                var f = friends.Find(x => x.id == openId);
                // For a real friend, the server's unread total is lowered locally and clamped at
                // zero until the next poll reports the real value.
                if (f != null && f.unread > 0) { pollUnread = Mathf.Max(0, pollUnread - f.unread); f.unread = 0; Bump(); }
            }
        }

        public void Refresh()
        {
            nextPoll = 0;
            // Resets pollTop so the next poll result is treated as changed and refetches the
            // friend list.
            pollTop = -1;
        }

        public void Add(string code)
        {
            if (!Online) return;
            // Normalises the code. For example, " ab-cd 12 34 " becomes "ABCD1234", which passes
            // the length check of 8.
            code = (code ?? "").Trim().ToUpperInvariant().Replace("-", "").Replace(" ", "");
            if (code.Length != 8) { Say("好友码是 8 位字母和数字。"); return; }
            StartCoroutine(Post("/social/add", new TokenReq { code = code }, (c, t) =>
            {
                var r = Parse<AddResp>(t);
                if (r != null && r.state == "ok") Say("加好友成功：" + (r.friend != null ? r.friend.nick : ""));
                else if (r != null && r.state == "pending") Say("已发送好友申请，等对方通过。");
                else Say(Err(r != null ? r.error : null, c));
                // Refreshes whatever the outcome, so the pending or new friend appears after the
                // next poll.
                Refresh();
            }));
        }

        public void Respond(string id, bool accept)
        {
            // Passes a null success message when declining, so Say shows nothing for a successful
            // decline.
            Simple("/social/respond", new TokenReq { id = id, accept = accept }, accept ? "你们已经是好友了。" : null);
        }

        public void Remove(string id)
        {
            Simple("/social/remove", new TokenReq { id = id }, "已删除好友。");
            // Local lines are dropped at once, before the server answers; the friends list only
            // updates after the Refresh triggered in Simple.
            lines.Remove(id);
        }

        public void Block(string id)
        {
            Simple("/social/block", new TokenReq { id = id }, "已拉黑，对方不能再加你或给你发消息。");
            lines.Remove(id);
        }

        public void Report(string id, string reason)
        {
            Simple("/social/report", new TokenReq { id = id, reason = reason ?? "" }, "已举报，我们会尽快处理。");
        }

        /// <summary>只清 AI 好友的聊天记录——真人消息以服务器为准，清不掉。</summary>
        public void ClearAi(string id)
        {
            // FindThread returns null for non-AI ids, so real-friend history is never touched
            // here.
            var t = FindThread(id);
            if (t == null) return;
            t.lines.Clear();
            t.unread = 0;
            Save();
            // SyncAi rebuilds the display lines from the now-empty thread, which would otherwise
            // still show the old messages.
            SyncAi();
            Bump();
        }

        public void Send(string id, string text)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0 || id == null) return;
            // Caps the text at 300 characters, so a 350-character message is cut to its first 300.
            if (text.Length > 300) text = text.Substring(0, 300);
            long now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            var ai = FindThread(id);
            if (ai != null)
            {
                ai.lines.Add(new Line { mine = true, text = text, ts = now });
                Trim(ai);
                Save();
                SyncAi();
                Bump();
                // Only one AI request runs per friend at a time; later texts wait in aiQueue for
                // AskAi to send.
                if (!waiting.Contains(id)) StartCoroutine(AskAi(id, text));
                else
                {
                    if (!aiQueue.TryGetValue(id, out var q)) aiQueue[id] = q = new List<string>();
                    q.Add(text);
                }
                return;
            }

            // Real friends need a sign-in, while AI sends are checked separately inside AskAi.
            if (!Online) return;
            // This line is shown optimistically with id 0, which keeps it sorted last in
            // FetchMessages until the server assigns an id.
            var line = new ChatLine { mine = true, text = text, ts = now };
            if (!lines.TryGetValue(id, out var l)) lines[id] = l = new List<ChatLine>();
            l.Add(line);
            Bump();
            waiting.Add(id);
            StartCoroutine(Post("/social/send", new TokenReq { to = id, text = text }, (c, body) =>
            {
                waiting.Remove(id);
                var r = Parse<SendResp>(body);
                // Counts as success only with status 200 and a positive server id.
                if (c == 200 && r != null && r.id > 0)
                {
                    line.id = r.id;
                    line.ts = r.ts;
                    var f = friends.Find(x => x.id == id);
                    if (f != null) { f.last = text; f.lastMine = true; f.lastTs = r.ts; }
                }
                else
                {
                    // The optimistic line is removed on failure, so the text disappears and an
                    // error notice is shown instead.
                    l.Remove(line);
                    Say(Err(r != null ? r.error : null, c));
                }
                Bump();
            }));
        }

        // ===================== 生命周期 =====================

        private static IAccount Acc => Services.Get<IAccount>();

        private void Awake()
        {
            // Loads the saved threads, adds a greeting-only thread for any persona not yet stored,
            // repairs null lists left by deserialisation, then builds the display entries.
            st = SaveGame.Get<State>(Key);
            if (st.ai == null) st.ai = new List<Thread>();
            foreach (var d in Ai)
            {
                // Existing threads are kept as they are, so earlier chat history survives
                // restarts.
                if (st.ai.Find(x => x.id == d.id) != null) continue;
                st.ai.Add(new Thread { id = d.id, lines = new List<Line>
                {
                    new Line { mine = false, text = d.hello, ts = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() },
                }});
            }
            foreach (var t in st.ai) if (t.lines == null) t.lines = new List<Line>();
            SyncAi();
        }

        private void OnEnable()
        {
            Services.Register<ISocial>(this);
            Events.Subscribe<AccountChanged>(OnAccount);
        }

        private void OnDisable()
        {
            Services.Unregister<ISocial>(this);
            Events.Unsubscribe<AccountChanged>(OnAccount);
        }

        private void Save()
        {
            // Flushes on every save, so each AI message is written out immediately.
            SaveGame.Set(Key, st);
            SaveGame.Flush();
        }

        private void Bump() { version++; }

        private void Say(string s)
        {
            // Null or empty messages are ignored, which lets callers pass null to show nothing.
            if (string.IsNullOrEmpty(s)) return;
            notice = s;
            noticeUntil = Time.unscaledTime + 6f;
            Bump();
        }

        private void OnAccount(AccountChanged e)
        {
            // Signing out removes all real-friend data; any account change forces a fresh poll.
            if (!e.signedIn) ClearReal();
            Refresh();
        }

        private void ClearReal()
        {
            // Iterates over a copy because entries are removed from the list during the loop; AI
            // entries stay.
            foreach (var f in friends.ToArray())
                if (!f.ai) { friends.Remove(f); lines.Remove(f.id); }
            incoming.Clear();
            outgoing.Clear();
            pollUnread = 0;
            pollRequests = 0;
            pollTop = -1;
            Bump();
        }

        // ===================== 轮询 =====================

        private void Update()
        {
            // Nothing is polled while signed out. Message fetches run only for an open thread that
            // is not an AI one.
            if (!Online) return;
            float now = Time.unscaledTime;
            if (!polling && now >= nextPoll) StartCoroutine(Poll());
            if (active && openId != null && !openId.StartsWith("ai_") && !fetchingMsgs && now >= nextMsgs)
                StartCoroutine(FetchMessages(openId));
        }

        private System.Collections.IEnumerator Poll()
        {
            polling = true;
            long code = 0;
            string text = "";
            yield return Post("/social/poll", new TokenReq(), (c, t) => { code = c; text = t; });
            polling = false;
            // The next poll is scheduled even when this one failed: 6 seconds while the UI is
            // active, 30 seconds otherwise.
            nextPoll = Time.unscaledTime + (active ? 6f : 30f);

            var r = Parse<PollResp>(text);
            if (code != 200 || r == null) yield break;
            // For example, with stored counts 2, 0, 15 and a reply of 2, 0, 16, only top differs,
            // which still counts as a change and refetches friends.
            bool changed = r.unread != pollUnread || r.requests != pollRequests || r.top != pollTop;
            pollUnread = r.unread;
            pollRequests = r.requests;
            if (changed)
            {
                pollTop = r.top;
                Bump();
                if (!fetchingFriends) StartCoroutine(FetchFriends());
            }
        }

        private System.Collections.IEnumerator FetchFriends()
        {
            fetchingFriends = true;
            long code = 0;
            string text = "";
            yield return Post("/social/friends", new TokenReq(), (c, t) => { code = c; text = t; });
            fetchingFriends = false;

            var r = Parse<FriendsResp>(text);
            // Drops the result if the player signed out during the request, so stale friends do
            // not reappear.
            if (code != 200 || r == null || !Online) yield break;

            // Keeps AI entries at the front and appends the real friends after them.
            friends.RemoveAll(f => !f.ai);
            if (r.friends != null) foreach (var f in r.friends) friends.Add(ToFriend(f));
            incoming.Clear();
            if (r.incoming != null) foreach (var f in r.incoming) incoming.Add(ToFriend(f));
            outgoing.Clear();
            if (r.outgoing != null) foreach (var f in r.outgoing) outgoing.Add(ToFriend(f));

            var open = openId != null ? friends.Find(x => x.id == openId) : null;
            // An open, active chat counts as read, so its unread count is not shown again.
            if (open != null && active) open.unread = 0;
            Bump();
        }

        /// <summary>
        /// Missing text, nick or code become empty strings, and a missing last message gives empty
        /// text and timestamp 0.
        /// </summary>
        private static Friend ToFriend(FriendJson f) => new Friend
        {
            id = f.id, nick = f.nick ?? "", code = f.code ?? "", avatar = f.avatar, unread = f.unread,
            last = f.last != null ? (f.last.text ?? "") : "",
            lastMine = f.last != null && f.last.mine,
            lastTs = f.last != null ? f.last.ts : 0,
        };

        private System.Collections.IEnumerator FetchMessages(string id)
        {
            fetchingMsgs = true;
            lines.TryGetValue(id, out var have);
            long after = 0;
            // Sets the cursor to the highest confirmed id; pending lines with id 0 never move it.
            if (have != null) foreach (var l in have) if (l.id > after) after = l.id;

            long code = 0;
            string text = "";
            yield return Post("/social/messages", new TokenReq { with = id, after = after }, (c, t) => { code = c; text = t; });
            fetchingMsgs = false;
            // The next fetch is scheduled three seconds on, even after a failed fetch.
            nextMsgs = Time.unscaledTime + 3f;

            var r = Parse<MsgResp>(text);
            if (code != 200 || r == null || r.messages == null) yield break;
            if (!lines.TryGetValue(id, out var list)) lines[id] = list = new List<ChatLine>();

            bool added = false;
            foreach (var m in r.messages)
            {
                // Skips ids already present, so overlapping replies do not duplicate lines.
                if (list.Exists(x => x.id == m.id)) continue;
                list.Add(new ChatLine { id = m.id, ts = m.ts, mine = m.mine, text = m.text ?? "" });
                added = true;
            }
            if (added)
            {
                // Treats id 0 as the largest value, so pending sends stay last; for example, ids
                // 5, 0, 7 sort to 5, 7, 0.
                list.Sort((a, b) => (a.id == 0 ? long.MaxValue : a.id).CompareTo(b.id == 0 ? long.MaxValue : b.id));
                var f = friends.Find(x => x.id == id);
                if (f != null)
                {
                    var last = list[list.Count - 1];
                    f.last = last.text;
                    f.lastMine = last.mine;
                    f.lastTs = last.ts;
                    // Lines fetched for an open chat count as read, so the friend's unread count
                    // is taken off the total.
                    if (f.unread > 0) { pollUnread = Mathf.Max(0, pollUnread - f.unread); f.unread = 0; }
                }
                Bump();
            }
        }

        // ===================== 请求 =====================

        private void Simple(string path, TokenReq req, string ok)
        {
            // Shows the success text on 200, otherwise the server's error read through SendResp,
            // and always refreshes afterwards.
            if (!Online) return;
            StartCoroutine(Post(path, req, (code, text) =>
            {
                if (code == 200) Say(ok);
                else { var r = Parse<SendResp>(text); Say(Err(r != null ? r.error : null, code)); }
                Refresh();
            }));
        }

        private static string Err(string e, long code)
        {
            // Maps known server error codes to messages; an unknown or missing code falls through
            // to the status-based text.
            switch (e ?? "")
            {
                case "bad_code": return "好友码是 8 位字母和数字。";
                case "no_such_code": return "没有找到这个好友码。";
                case "self": return "这是你自己的好友码哦。";
                case "too_many": return "申请太多了，等对方通过一些再加。";
                case "not_friends": return "你们还不是好友，发不了消息。";
                case "blocked_word": return "这句话里有不能发的词。";
                case "slow_down": return "发太快了，歇一会儿再发。";
                case "no_request": return "这条申请已经处理过了。";
            }
            // A nonzero status means the server answered; status 0 is reported as a signal
            // problem.
            if (code != 0) return "没成功，过一会儿再试一次。";
            return "信号不好，没发出去。";
        }

        // ===================== AI 好友 =====================

        private Thread FindThread(string id)
        {
            // Only ids with the "ai_" prefix search the stored threads.
            return id != null && id.StartsWith("ai_") ? st.ai.Find(x => x.id == id) : null;
        }

        /// <summary>
        /// For example, "ai_mio" gives "mio", and any id without the prefix gives an empty string.
        /// </summary>
        private static string Persona(string id) => id.StartsWith("ai_") ? id.Substring(3) : "";

        private static void Trim(Thread t)
        {
            // Keeps the newest 80 lines; with 83 lines, the first 3 are removed.
            if (t.lines.Count > 80) t.lines.RemoveRange(0, t.lines.Count - 80);
        }

        /// <summary>
        /// Ensures each persona has a friend entry at its array index, copies its profile and
        /// unread count, and rebuilds its display lines. A greeting from the other side that still
        /// equals the stored hello text is passed through Loc.T, so the save keeps the source text
        /// while the display is localised.
        /// </summary>
        private void SyncAi()
        {
            for (int i = 0; i < Ai.Length; i++)
            {
                var d = Ai[i];
                var thread = st.ai.Find(x => x.id == d.id);
                var f = friends.Find(x => x.id == d.id);
                if (f == null)
                {
                    f = new Friend { id = d.id, ai = true };
                    // Clamps the insert index so it stays valid when the list is shorter than i.
                    friends.Insert(Mathf.Min(i, friends.Count), f);
                }
                f.nick = d.nick;
                f.tagline = d.tagline;
                f.avatar = d.avatar;
                f.unread = thread != null ? thread.unread : 0;
                var list = new List<ChatLine>();
                if (thread != null)
                    foreach (var l in thread.lines)
                        list.Add(new ChatLine { ts = l.ts, mine = l.mine,
                            text = !l.mine && l.text == d.hello ? Loc.T(d.hello) : l.text });
                lines[d.id] = list;
                var last = list.Count > 0 ? list[list.Count - 1] : null;
                f.last = last != null ? last.text : "";
                f.lastMine = last != null && last.mine;
                f.lastTs = last != null ? last.ts : 0;
            }
        }

        private System.Collections.IEnumerator AskAi(string id, string text)
        {
            var chat = Services.Get<IAiChat>();
            // The chat service must be present, available and have a player id; otherwise a notice
            // is shown and nothing is queued.
            if (chat == null || !chat.Available || string.IsNullOrEmpty(chat.PlayerId))
            {
                Say("这台设备上还不能和 AI 好友聊天。");
                yield break;
            }
            var t = FindThread(id);
            waiting.Add(id);
            Bump();

            var items = new List<Item>();
            // Skips the newest player lines that make up the text, since the request carries it
            // separately, then takes the 16 newest remaining lines.
            var skip = new HashSet<int>();
            string acc = null;
            // For example, if the newest player lines are "a" then "b" and the text is "a\nb" from
            // a queued join, the loop builds "b", then "a\nb", and stops after marking both lines.
            for (int k = t.lines.Count - 1; k >= 0 && acc != text; k--)
                if (t.lines[k].mine) { acc = acc == null ? t.lines[k].text : t.lines[k].text + "\n" + acc; skip.Add(k); }
            // If the newest player lines never add up to the text, nothing is skipped and every
            // line can enter the history.
            if (acc != text) skip.Clear();
            // Inserting at the front keeps the collected history in chronological order.
            for (int k = t.lines.Count - 1; k >= 0 && items.Count < 16; k--)
                if (!skip.Contains(k))
                    items.Insert(0, new Item { role = t.lines[k].mine ? "user" : "assistant", content = t.lines[k].text });

            var req = new ChatReq
            {
                user = chat.PlayerId,
                token = Acc != null && Acc.SignedIn ? Acc.Token : "",
                text = text,
                context = Context(),
                lang = Loc.Lang,
                persona = Persona(id),
                task = "",
                history = items.ToArray(),
            };
            long code = 0;
            string body = "";
            // Uses PostJson directly rather than Post, so a signed-out player can still ask,
            // sending an empty token.
            yield return PostJson("/chat", JsonUtility.ToJson(req), (c, b) => { code = c; body = b; });
            waiting.Remove(id);

            var r = Parse<ChatResp>(body);
            if (code == 200 && r != null && !string.IsNullOrEmpty(r.reply))
            {
                t.lines.Add(new Line { mine = false, text = r.reply, ts = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
                // The unread count grows only when this thread is not the one currently open.
                if (!(active && openId == id)) t.unread++;
                Trim(t);
                Save();
                SyncAi();
            }
            else if (code == 402) Say("AI 好友和「和她聊天」用同一个订阅，订阅以后就能聊。");
            else if (code == 429) Say("今天聊太多啦，明天再来吧。");
            else if (code == 401) { GetComponent<AccountService>()?.Forget(); Say("登录过期了，需要重新登录。"); }
            else Say("信号不好，没发出去。");
            Bump();

            // Queued texts sent during this request go out as one newline-joined message, which
            // keeps the one-request-per-friend rule.
            if (aiQueue.TryGetValue(id, out var q) && q.Count > 0)
            {
                string join = string.Join("\n", q);
                q.Clear();
                StartCoroutine(AskAi(id, join));
            }
        }

        /// <summary>对方当下的语境——世界时间、Rusk 在做什么、专注、目标。</summary>
        private static string Context()
        {
            var s = new System.Text.StringBuilder();
            var now = System.DateTime.Now;
            // DayOfWeek counts from Sunday as 0, which matches the first entry of this array.
            string[] wd = { "日", "一", "二", "三", "四", "五", "六" };
            s.Append($"对方那边的时间：{now.Month} 月 {now.Day} 日 星期{wd[(int)now.DayOfWeek]}，{now.Hour:00}:{now.Minute:00}。\n");
            var life = Services.Get<ILifeStatus>();
            // Each part is added only when its service exists and has data.
            if (life != null && !string.IsNullOrEmpty(life.ActivityLabel))
                s.Append("Rusk 现在：").Append(life.ActivityLabel).Append(life.Asleep ? "（在睡觉）" : "").Append("。\n");
            var focus = Services.Get<IFocusLog>();
            if (focus != null)
                s.Append($"对方今天专注了 {Mathf.RoundToInt(focus.MinutesOn(System.DateTime.Now.Date))} 分钟，连续专注 {focus.Streak} 天。\n");
            var together = Services.Get<ITogether>();
            if (together != null && together.HasGoal)
                s.Append("对方的目标：「" + together.YourGoal + "」。\n");
            return s.ToString();
        }

        // ===================== HTTP =====================

        private static T Parse<T>(string text) where T : class
        {
            // Returns null for an empty body, a body that is not a JSON object, or a parse
            // exception, so callers handle these like a failed request.
            if (string.IsNullOrEmpty(text) || !text.TrimStart().StartsWith("{")) return null;
            try { return JsonUtility.FromJson<T>(text); } catch { return null; }
        }

        /// <summary>
        /// When the player is not signed in, this reports 401 with an empty body without any
        /// network call and without forgetting the account.
        /// </summary>
        private System.Collections.IEnumerator Post(string path, TokenReq req, System.Action<long, string> done)
        {
            if (Acc == null || !Acc.SignedIn) { done(401, ""); yield break; }
            req.token = Acc.Token;
            long code = 0;
            string text = "";
            yield return PostJson(path, JsonUtility.ToJson(req), (c, t) => { code = c; text = t; });
            // A 401 from the server signs the player out and clears real-friend data before the
            // callback runs.
            if (code == 401)
            {
                GetComponent<AccountService>()?.Forget();
                ClearReal();
            }
            done(code, text);
        }

        /// <summary>
        /// Trims a trailing slash from the server so paths join cleanly. It sends UTF-8 JSON with a
        /// 20-second timeout and passes on the status code and body text.
        /// </summary>
        private System.Collections.IEnumerator PostJson(string path, string json, System.Action<long, string> done)
        {
            using (var w = new UnityEngine.Networking.UnityWebRequest(server.TrimEnd('/') + path, "POST"))
            {
                w.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json));
                w.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
                w.SetRequestHeader("Content-Type", "application/json");
                w.timeout = 20;
                yield return w.SendWebRequest();
                done(w.responseCode, w.downloadHandler != null ? w.downloadHandler.text : "");
            }
        }

        // ===================== 请求体 =====================

        [System.Serializable] private class TokenReq { public string token, id, to, with, code, text, reason; public bool accept; public long after; }
        [System.Serializable] private class Item { public string role, content; }
        [System.Serializable] private class ChatReq { public string user, token, text, context, lang, persona, task; public Item[] history; }
        [System.Serializable] private class ChatResp { public string reply, emotion, error; }
        /// <summary>
        /// top is compared with pollTop to detect changes that the unread and request counts alone
        /// would miss.
        /// </summary>
        [System.Serializable] private class PollResp { public int unread, requests; public long top; public string error; }
        [System.Serializable] private class Last { public string text; public long ts; public bool mine; }
        [System.Serializable] private class FriendJson { public string id, nick, code; public int avatar, unread; public Last last; }
        [System.Serializable] private class FriendsResp { public FriendJson[] friends, incoming, outgoing; public string error; }
        /// <summary>
        /// id serves both as the deduplication key and as the after cursor for the next fetch.
        /// </summary>
        [System.Serializable] private class MessageJson { public long id, ts; public bool mine; public string text; }
        [System.Serializable] private class MsgResp { public MessageJson[] messages; public string error; }
        [System.Serializable] private class AddResp { public string state; public string error; public FriendJson friend; }
        /// <summary>
        /// A positive id means the server accepted the message; Simple also parses error responses
        /// through this class.
        /// </summary>
        [System.Serializable] private class SendResp { public long id, ts; public string error; }
    }
}
