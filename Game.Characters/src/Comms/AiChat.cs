/*
 * Turns the player's free-text messages into companion replies, with a short local path for
 * greetings and a server path for everything else. Send and Typing fill a buffer, and Update
 * flushes it once its due time passes and no reply is pending. A one-message batch may be answered
 * from the Quicks table; otherwise Ask posts the text to the chat endpoint with context and
 * trimmed history. Ask then shows the reply, face and actions, or an error line chosen by status
 * code. Subscription status, the player id and a rolling summary of older messages live in the
 * saved State, which Awake loads and Store writes back.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Game.Core;
using Game.Contracts;
using Game.Characters.Body;

namespace Game.Characters.Comms
{
    /// <summary>
    /// 自由文字聊天：把玩家发出去的字交给聊天服务器，攒出来的回复连同表情一起放出去。
    /// 没联网、没订阅各有各的退法，聊天记录都写进手机。
    /// </summary>
    public sealed class AiChat : MonoBehaviour, IAiChat
    {
        [Tooltip("聊天服务器")]
        public string server = "https://companion-chat.example";
        /// <summary>
        /// Together with mergeMax, this sets the batch due time to min(now + mergeDelay, firstAt +
        /// mergeMax); with the defaults and messages every 1.5 s starting at t=0, each one pushes
        /// the due time out by 2 s, but the batch still goes at t=8.
        /// </summary>
        [Tooltip("停顿几秒没有新的就发")]
        public float mergeDelay = 2f;
        [Tooltip("连发时最多等几秒")]
        public float mergeMax = 8f;
        [Tooltip("每次带最近几条消息")]
        public int historyMax = 10;
        /// <summary>
        /// Must be larger than keepAfterSummary, because MaybeSummarize reads seqs[Count -
        /// keepAfterSummary - 1] once the count reaches this value.
        /// </summary>
        [Tooltip("摘要之后攒了多少条就再压一次")]
        public int summarizeAfter = 24;
        [Tooltip("压完以后留几条原话")]
        public int keepAfterSummary = 8;

        /// <summary>
        /// Save-game key under which State is loaded in Awake and written by Store.
        /// </summary>
        const string Key = "aichat";

        /// <summary>
        /// Loaded in Awake; most members dereference it, so they rely on Awake having run first.
        /// </summary>
        State st;
        MessageDirector dir;
        CharacterFace face;

        /// <summary>
        /// Messages sent but not yet flushed; firstAt is when the first of them arrived and sendAt
        /// is when the batch is due.
        /// </summary>
        readonly List<string> buffer = new List<string>();
        float sendAt, firstAt;
        /// <summary>
        /// waiting covers a pending local or server reply and holds back Update's flush;
        /// summarizing allows one summary request at a time; retried lets Ask retry at most once
        /// after a token failure.
        /// </summary>
        bool waiting, summarizing, retried;
        /// <summary>
        /// The notice text is visible only until this unscaled time.
        /// </summary>
        float noticeUntil;
        string notice = "";
        /// <summary>
        /// Token seen on the previous frame; Update compares it to detect sign-in, sign-out or
        /// token changes.
        /// </summary>
        string lastToken;
        /// <summary>
        /// Stops RefreshSubscription from starting a second status check while one is in flight.
        /// </summary>
        bool checking;

        //编辑器、iOS、Android 和 WebGL 才联网
        public bool Available =>
            Application.isEditor ||
            Application.platform == RuntimePlatform.IPhonePlayer ||
            Application.platform == RuntimePlatform.Android ||
            Application.platform == RuntimePlatform.WebGLPlayer;

        /// <summary>
        /// Besides CheckStatus, a successful chat reply in Ask also sets this flag.
        /// </summary>
        public bool Subscribed => st != null && st.unlocked;

        //问过服务器，确实没订阅
        public bool Paywall => Available && st != null && st.@checked && !st.unlocked;

        public bool Waiting => waiting;

        /// <summary>
        /// Uses unscaled time, so a paused time scale does not keep the notice on screen forever.
        /// </summary>
        public string Notice => Time.unscaledTime < noticeUntil ? notice : "";

        public string PlayerId => st == null ? "" : st.id;

        /// <summary>
        /// Ignores empty text, a missing director and unsupported platforms, shows the message in
        /// the phone at once, then queues it for the next batch.
        /// </summary>
        public void Send(string text)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0 || dir == null || !Available) return;
            // A 350-character message keeps only its first 300 characters.
            if (text.Length > 300) text = text.Substring(0, 300);
            dir.AddYours(text);
            // firstAt is set only when the batch starts, so mergeMax is measured from the oldest
            // unsent message.
            if (buffer.Count == 0) firstAt = Time.unscaledTime;
            buffer.Add(text);
            sendAt = Mathf.Min(Time.unscaledTime + mergeDelay, firstAt + mergeMax);
        }

        //打开手机聊天页的时候重新问一次（账号页挂了/登出了都会再问）
        public void RefreshSubscription()
        {
            // Does nothing while a check is already running, so repeated page opens don't stack
            // requests.
            if (!Available || checking) return;
            StartCoroutine(CheckStatus(false));
        }

        //把坏回复上报到服务器，返回是否确实写进去了
        public void Report(string reply, string prompt, string reason, string persona, Action<bool> done)
        {
            // Without a player id or reply text, done(false) is called right away and no request
            // is made.
            if (st == null || string.IsNullOrEmpty(st.id) || string.IsNullOrEmpty(reply))
            { done?.Invoke(false); return; }
            // A null prompt or persona is sent as empty text, and a null reason as "other".
            var req = new ReportReq
            {
                user = st.id,
                token = Token,
                reply = reply,
                prompt = prompt ?? "",
                reason = reason ?? "other",
                persona = persona ?? "",
                lang = Loc.Lang
            };
            StartCoroutine(PostReport(req, done));
        }

        IEnumerator PostReport(ReportReq req, Action<bool> done)
        {
            var json = JsonUtility.ToJson(req);
            var bytes = Encoding.UTF8.GetBytes(json);
            using (var w = new UnityEngine.Networking.UnityWebRequest(server.TrimEnd('/') + "/chat/report", "POST"))
            {
                w.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(bytes);
                w.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
                w.SetRequestHeader("Content-Type", "application/json");
                w.timeout = 20;
                yield return w.SendWebRequest();
                // Counts as written only if the transport succeeded and the body contains a quoted
                // ok; a 200 with any other body reports false.
                bool ok = w.result == UnityEngine.Networking.UnityWebRequest.Result.Success
                          && w.downloadHandler.text.Contains("\"ok\"");
                if (!ok) Debug.LogWarning("[AiChat] report " + w.responseCode + " " + w.error);
                done?.Invoke(ok);
            }
        }

        //正在输入也算活动，推迟发送
        public void Typing()
        {
            // Has no effect on an empty buffer, and the firstAt + mergeMax cap still holds, so
            // typing cannot postpone a batch indefinitely.
            if (buffer.Count > 0)
                sendAt = Mathf.Min(Time.unscaledTime + mergeDelay, firstAt + mergeMax);
        }

        void Awake()
        {
            st = SaveGame.Get<State>(Key);
            if (string.IsNullOrEmpty(st.id))
            {
                // The "N" format gives 32 hex digits; keeping 24 yields a 26-character id such as
                // "p_" plus 24 hex digits. It is stored at once so the same id is reused later.
                st.id = "p_" + Guid.NewGuid().ToString("N").Substring(0, 24);
                Store();
            }
            // Send, Flush, Ask and Context all write through or read from this director on the
            // same GameObject.
            dir = GetComponent<MessageDirector>();
        }

        /// <summary>
        /// Other code reaches this component through the IAiChat service only while it is enabled.
        /// </summary>
        void OnEnable()  => Services.Register<IAiChat>(this);
        void OnDisable() => Services.Unregister<IAiChat>(this);

        /// <summary>
        /// Writes the state into the save and flushes it, so flags and summary progress survive a
        /// restart.
        /// </summary>
        void Store()
        {
            SaveGame.Set(Key, st);
            SaveGame.Flush(false);
        }

        void Start()
        {
            // Seeding lastToken here keeps Update from starting a second status check on the first
            // frame.
            lastToken = Token;
            RefreshSubscription();
        }

        //充完钱切回来就调它
        void OnApplicationFocus(bool focus)
        {
            // Only re-checks when the server has already said there is no subscription.
            if (focus && Paywall) RefreshSubscription();
        }

        /// <summary>
        /// Skips the save when the status was already checked and is unchanged; the first call
        /// always records checked = true.
        /// </summary>
        void SetUnlocked(bool on)
        {
            if (st.@checked && st.unlocked == on) return;
            st.@checked = true;
            st.unlocked = on;
            Store();
        }

        //401 时忘掉旧令牌，再问一次
        IEnumerator CheckStatus(bool retried)
        {
            checking = true;
            var body = JsonUtility.ToJson(new StatusReq { user = st.id, token = Token });
            var bytes = System.Text.Encoding.UTF8.GetBytes(body);
            using (var w = new UnityEngine.Networking.UnityWebRequest(server.TrimEnd('/') + "/status", "POST"))
            {
                w.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(bytes);
                w.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
                w.SetRequestHeader("Content-Type", "application/json");
                w.timeout = 15;
                yield return w.SendWebRequest();
                // Cleared as soon as the response arrives; a 401 retry started below sets it
                // again.
                checking = false;

                var raw = w.downloadHandler != null ? w.downloadHandler.text : "";
                StatusResp resp = null;
                // Only bodies that start with '{' are parsed; a parse failure leaves resp null,
                // which counts as no answer.
                if (!string.IsNullOrEmpty(raw) && raw.TrimStart().StartsWith("{"))
                    try { resp = JsonUtility.FromJson<StatusResp>(raw); } catch { resp = null; }

                // On the first 401 the stored account token is dropped and the check runs once
                // more with retried = true; a second 401 falls through and changes nothing.
                if (w.responseCode == 401 && !retried)
                {
                    GetComponent<AccountService>()?.Forget();
                    StartCoroutine(CheckStatus(true));
                    yield break;
                }
                // Transport failures or an error field leave the stored status as it was instead
                // of locking the player out.
                if (w.result == UnityEngine.Networking.UnityWebRequest.Result.Success
                    && resp != null && string.IsNullOrEmpty(resp.error))
                    SetUnlocked(resp.subscribed);
            }
        }

        void Update()
        {
            // Any token change, sign-in or sign-out re-asks the server about the subscription.
            var t = Token;
            if (t != lastToken) { lastToken = t; RefreshSubscription(); }

            // Messages sent while a reply is pending stay buffered and go out as the next batch
            // once it finishes.
            if (buffer.Count == 0 || waiting || Time.unscaledTime < sendAt) return;
            Flush();
        }

        void Flush()
        {
            // Copies and clears the buffer first, so messages that arrive during the request start
            // a new batch.
            var batch = buffer.ToArray();
            buffer.Clear();
            // Only a lone message can get a canned reply; batches of two or more always go to the
            // server.
            if (batch.Length == 1 && TryLocal(batch[0])) return;
            StartCoroutine(Ask(batch));
        }

        void Note(string text, float seconds = 8f)
        {
            notice = text;
            noticeUntil = Time.unscaledTime + seconds;
        }

        //——没联网也能打招呼——

        //整句匹配，去掉标点和空白后再比
        static readonly Regex Punct = new Regex(@"[\s\p{P}\p{S}～~]+");

        /// <summary>
        /// The anchors make the whole normalized message match one alternative, so "好" never
        /// matches inside a longer sentence.
        /// </summary>
        static Regex R(string alts) => new Regex("^(?:" + alts + ")$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Lowercases, then strips whitespace, punctuation and symbols; "Good night!!" becomes
        /// "goodnight".
        /// </summary>
        static string Norm(string s) => Punct.Replace((s ?? "").ToLowerInvariant(), "");

        sealed class Quick
        {
            public Regex re;
            public string[] lines;          //随机挑一句
            public string face;
            public bool notAfterQuestion;   //她上一句是问句就让模型来接
            /// <summary>
            /// The entry applies when fromHour &lt;= hour &lt; toHour; the defaults let every hour
            /// through.
            /// </summary>
            public float fromHour = -1f, toHour = 99f;
        }

        /// <summary>
        /// Order matters: the first entry whose pattern matches decides, and if its hour or
        /// question check fails TryLocal gives up rather than trying later entries.
        /// </summary>
        static readonly Quick[] Quicks =
        {
            new Quick { re = R("晚安|晚安安|晚安啦|晚安哦|晚安呀|我睡了|我去睡了|去睡了|睡了|睡觉了|我睡觉了|我去睡觉了|睡啦|gn|goodnight"),
                        lines = new[]{ "晚安～", "嗯，晚安。", "晚安，做个好梦。", "早点睡哦，晚安。", "明天见～" }, face = "smile" },
            new Quick { re = R("早|早安|早上好|早呀|早啊|早早|morning|goodmorning"), toHour = 11f,
                        lines = new[]{ "嘿嘿，早安～", "早！今天也是好天气。", "早～", "早上好。", "早呀。" }, face = "happy" },
            new Quick { re = R("我回来了|我回来啦|回来了|回来啦|我来了|我来啦"),
                        lines = new[]{ "你回来啦！", "欢迎回来。", "啊，你来了！" }, face = "happy" },
            new Quick { re = R("我去学习了|去学习了|学习去了|我去学习啦|开始学习|开始学习了|我要学习了|去写作业了|我去写作业了|开工|开工了|干活了|我去忙了|去忙了"),
                        lines = new[]{ "好，一起专注吧！", "加油，我陪着你。", "好～我也准备开始了。" }, face = "smile" },
            new Quick { re = R("加油|加油哦|加油呀|你也加油|一起加油"),
                        lines = new[]{ "嗯！收到你的加油了。", "你也加油！", "被你一加油，好像真的有力气了。", "嗯！一起加油！" }, face = "happy" },
            new Quick { re = R("抱抱|抱一下|抱一个|抱抱你|要抱抱"),
                        lines = new[]{ "抱抱～", "好暖和。", "嗯，抱一下就好多了。" }, face = "shy" },
            new Quick { re = R("摸摸头|摸摸|摸头|摸摸你"),
                        lines = new[]{ "嘿嘿，再摸一下。", "头发会乱的啦。" }, face = "shy" },
            new Quick { re = R("比心|笔芯"),
                        lines = new[]{ "嘿嘿……", "比心收到～" }, face = "shy" },
            new Quick { re = R("哈+|嘿嘿+|嘻嘻+|h{2,}|lol|233+"),
                        lines = new[]{ "嘿嘿，开心。", "嘿嘿……" }, face = "happy", notAfterQuestion = true },
            new Quick { re = R("辛苦了|辛苦啦|你辛苦了|你也辛苦了"),
                        lines = new[]{ "你也是，辛苦了。", "嘿嘿，你也辛苦啦。" }, face = "happy" },
            //放最后："好""嗯"太容易出现在正经话里
            new Quick { re = R("嗯|嗯嗯|好|好的|好滴|ok|okay|收到|知道了|行"),
                        lines = new[]{ "嗯嗯。" }, face = "smile", notAfterQuestion = true },
        };

        readonly System.Random rng = new System.Random();

        bool TryLocal(string text)
        {
            // With the language set to English, every message goes to the server.
            if (Loc.Lang == "en") return false;
            string n = Norm(text);
            // Length is counted after normalizing; "我去写作业了！" becomes 6 characters and stays local,
            // while anything over 8 goes to the server.
            if (n.Length == 0 || n.Length > 8) return false;    //长句交给模型
            float h = Hour;
            string her = dir.LastHers().TrimEnd();
            // Her last line counts as an open question if it ends with a full-width or ASCII
            // question mark, 吗 or 呢.
            bool questionOpen = her.EndsWith("？") || her.EndsWith("?") || her.EndsWith("吗") || her.EndsWith("呢");

            foreach (var q in Quicks)
            {
                if (!q.re.IsMatch(n)) continue;
                // Example: "早安" at hour 13 matches the morning entry, but 13 >= toHour 11, so the
                // message goes to the server.
                if (h < q.fromHour || h >= q.toHour) return false;
                if (q.notAfterQuestion && questionOpen) return false;
                string line = q.lines[rng.Next(q.lines.Length)];
                StartCoroutine(ReplyLocal(line, q.face));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Holds waiting for a random 1–2.2 s so the reply feels typed and Update keeps new
        /// messages buffered, then adds the line with the "local" tag and sets the face.
        /// </summary>
        IEnumerator ReplyLocal(string line, string faceId)
        {
            waiting = true;
            yield return new WaitForSecondsRealtime(UnityEngine.Random.Range(1.0f, 2.2f));
            waiting = false;
            dir.AddHers("local", line);
            Face(faceId);
        }

        IEnumerator Ask(string[] texts)
        {
            waiting = true;

            // Asks for texts.Length extra entries from after the summarized part, because the
            // batch just sent is already in the log; Key true marks the player's own lines.
            var msgs = dir.Recent(st.summaryUpTo, historyMax + texts.Length);
            //最后 N 条里已经包括了这次发的，别重复塞一遍
            int drop = 0;
            // Removes the newest player lines, one per batched text, since they travel in the text
            // field. With historyMax 10 and 3 texts, 13 are fetched, 3 are dropped, and the oldest
            // are trimmed until 10 remain.
            for (int i = msgs.Count - 1; i >= 0 && drop < texts.Length; i--)
            {
                if (msgs[i].Key) { msgs.RemoveAt(i); drop++; }
            }
            while (msgs.Count > historyMax) msgs.RemoveAt(0);

            var history = new Item[msgs.Count];
            for (int i = 0; i < msgs.Count; i++)
                history[i] = new Item { role = msgs[i].Key ? "user" : "assistant", content = msgs[i].Value };

            var tools = Services.Get<IAssistantTools>();
            // The batched messages are joined with newlines into one text, and the tool catalog is
            // sent only when the tools service exists.
            var req = new Req
            {
                user = st.id,
                token = Token,
                text = string.Join("\n", texts),
                context = Context(),
                history = history,
                task = "",
                lang = Loc.Lang,
                tools = tools != null ? tools.Catalog : ""
            };

            Resp resp = null; long code = 0; string err = null;
            yield return Post(req, 30, (c, r, e) => { code = c; resp = r; err = e; });
            waiting = false;

            // A non-empty reply is taken as proof of an active subscription and resets the retry
            // flag.
            if (resp != null && !string.IsNullOrEmpty(resp.reply))
            {
                retried = false;
                SetUnlocked(true);
                dir.AddHers("chat", resp.reply);
                Face(EmotionFace(resp.emotion));
                // Actions are not run when the reply is flagged as a crisis; a fixed help message
                // is added after the reply instead.
                if (resp.actions != null && resp.actions.Length > 0 && !resp.crisis)
                    StartCoroutine(Act_(resp.actions));
                if (resp.crisis)
                    dir.AddHers("system", "如果你现在很难受，或者有危险，请马上联系身边信任的人，或拨打当地的急救电话 / 心理援助热线。在 findahelpline.com 可以查到你所在地区的免费热线。");
                MaybeSummarize();
                yield break;
            }

            //令牌过期：忘掉旧的，再试一次；已经试过一次就算了
            string er = resp != null ? resp.error : null;
            // A 401 or bad_token drops the account token and retries the same batch once, keeping
            // waiting true so Update cannot flush in between; a second failure resets retried and
            // falls to the branches below, where it lands in the generic one.
            if (code == 401 || er == "bad_token")
            {
                GetComponent<AccountService>()?.Forget();
                if (!retried)
                {
                    retried = true;
                    waiting = true;
                    StartCoroutine(Ask(texts));
                    yield break;
                }
            }
            retried = false;

            // This branch locks the chat, so Paywall becomes true and the next focus or page open
            // re-checks.
            if (code == 402 || er == "no_subscription")
            {
                SetUnlocked(false);
                dir.AddHers("system", "（没发出去：订阅以后才能和她自由聊天。）");
                Note("需要订阅");
            }
            else if (code == 429 || er == "daily_limit")
            {
                dir.AddHers("system", "（今天聊得太多啦，明天再来找她聊吧。）");
                Note("今天的聊天次数用完了");
            }
            else
            {
                dir.AddHers("system", "（信号不好，她没收到。过一会儿再发一次吧。）");
                Note("信号不好，没发出去");
                // Only transport failures carry err, so server-side errors shown here are not
                // logged.
                if (!string.IsNullOrEmpty(err)) Debug.LogWarning("[AiChat] " + code + " " + err);
            }
        }

        //——动作——
        //模型要求的动作，最多执行三个
        IEnumerator Act_(Act[] acts)
        {
            // Without the tools service no action runs. Null or unnamed entries are skipped
            // without counting, at most three are run 0.6 s apart, and any text returned through
            // said is added as a system line.
            var svc = Services.Get<IAssistantTools>();
            if (svc == null) yield break;
            int n = 0;
            foreach (var a in acts)
            {
                if (a == null || string.IsNullOrEmpty(a.a) || n >= 3) continue;
                n++;
                yield return new WaitForSecondsRealtime(0.6f);
                svc.Run(a.a, a.v, out string said);
                if (!string.IsNullOrEmpty(said)) dir.AddHers("system", said);
            }
        }

        /// <summary>
        /// summaryUpTo is the message sequence number up to which history is covered by summary;
        /// Ask and MaybeSummarize start reading after it.
        /// </summary>
        [Serializable] class State
        {
            public int summaryUpTo;
            public bool unlocked;
            public bool @checked;
            public string id = "";
            public string summary = "";
        }

        /// <summary>
        /// a is passed to IAssistantTools.Run as its first argument and v as its second.
        /// </summary>
        [Serializable] class Act { public string a; public string v; }

        [Serializable] class Item { public string role; public string content; }
        [Serializable] class Req
        {
            public string user, token, text, context, task, lang, tools;
            public Item[] history;
        }
        [Serializable] class Resp
        {
            public string reply, emotion, error, summary;
            public bool crisis;
            public int left;
            public Act[] actions;
        }
        [Serializable] class StatusReq { public string user, token; }
        [Serializable] class ReportReq
        {
            public string user, token, reply, prompt, reason, persona, lang;
        }
        [Serializable] class StatusResp { public bool subscribed; public string error; }

        /// <summary>
        /// Example with summarizeAfter 24 and keepAfterSummary 8: once 24 messages are
        /// unsummarized, until = seqs[15], so the 8 newest stay verbatim. An over-long transcript
        /// keeps only its last 6000 characters.
        /// </summary>
        void MaybeSummarize()
        {
            if (summarizing) return;
            var seqs = dir.SeqsSince(st.summaryUpTo);
            if (seqs.Count < summarizeAfter) return;

            int until = seqs[seqs.Count - keepAfterSummary - 1];
            string transcript = dir.Transcript(st.summaryUpTo, until);
            if (transcript.Length > 6000) transcript = transcript.Substring(transcript.Length - 6000);
            StartCoroutine(Summarize(transcript, until));
        }

        /// <summary>
        /// Sends the old summary as context and the transcript as text with no history. The result
        /// is capped at 400 characters, and summaryUpTo moves forward only on success, so a failed
        /// attempt is retried after a later reply.
        /// </summary>
        IEnumerator Summarize(string transcript, int until)
        {
            summarizing = true;
            var req = new Req
            {
                user = st.id,
                token = Token,
                task = "summary",
                text = transcript,
                context = st.summary ?? "",
                history = new Item[0]
            };
            Resp resp = null;
            yield return Post(req, 40, (c, r, e) => resp = r);
            summarizing = false;
            if (resp == null || string.IsNullOrEmpty(resp.summary)) yield break;

            st.summary = resp.summary.Length > 400 ? resp.summary.Substring(0, 400) : resp.summary;
            st.summaryUpTo = until;
            Store();
        }

        /// <summary>
        /// Shared by Ask and Summarize. done is always called with the HTTP code, the parsed body
        /// (or null) and an error string that is null on success, otherwise the error plus at most
        /// 200 characters of the body.
        /// </summary>
        IEnumerator Post(Req req, int timeout, Action<long, Resp, string> done)
        {
            var body = JsonUtility.ToJson(req);
            var bytes = Encoding.UTF8.GetBytes(body);
            using (var w = new UnityEngine.Networking.UnityWebRequest(server.TrimEnd('/') + "/chat", "POST"))
            {
                w.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(bytes);
                w.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
                w.SetRequestHeader("Content-Type", "application/json");
                w.timeout = timeout;

                yield return w.SendWebRequest();

                Resp r = null;
                var raw = w.downloadHandler != null ? w.downloadHandler.text : "";
                if (!string.IsNullOrEmpty(raw) && raw.TrimStart().StartsWith("{"))
                    try { r = JsonUtility.FromJson<Resp>(raw); } catch { r = null; }

                //请求没成功时即使解析出了回复也不算数，别把它当成已订阅
                if (w.result != UnityEngine.Networking.UnityWebRequest.Result.Success && r != null && !string.IsNullOrEmpty(r.reply))
                    r.reply = null;
                done(w.responseCode, r,
                    w.result == UnityEngine.Networking.UnityWebRequest.Result.Success
                        ? null
                        : w.error + " " + (raw.Length > 200 ? raw.Substring(0, 200) : raw));
            }
        }

        /// <summary>
        /// Empty when no account service is registered or the player is not signed in.
        /// </summary>
        static string Token
        {
            get
            {
                IAccount a = Services.Get<IAccount>();
                return a == null || !a.SignedIn ? "" : a.Token;
            }
        }

        /// <summary>
        /// Fractional hours from the game clock if one is registered, otherwise from the device
        /// clock.
        /// </summary>
        static float Hour
        {
            get
            {
                IDayClock c = Services.Get<IDayClock>();
                return c == null ? (float)DateTime.Now.TimeOfDay.TotalHours : c.Hour;
            }
        }

        /// <summary>
        /// Builds the Chinese context block for the chat request line by line, adding each section
        /// only when its service is registered or its data is non-empty, and ending with memory
        /// notes and the stored summary.
        /// </summary>
        string Context()
        {
            var sb = new StringBuilder();

            ICalendar cal = Services.Get<ICalendar>();
            DateTime today = cal != null ? cal.Today : DateTime.Now.Date;
            // Repeat wraps the hour into [0, 24); an hour of 25.5 becomes 1.5, which is 90 minutes
            // and prints as 01:30.
            int m = Mathf.FloorToInt(Mathf.Repeat(Hour, 24f) * 60f);
            // Indexed by DayOfWeek, where Sunday is 0.
            string[] wk = { "日", "一", "二", "三", "四", "五", "六" };
            sb.Append(string.Format("时间：{0} 月 {1} 日 星期{2}，{3:00}:{4:00}", today.Month, today.Day, wk[(int)today.DayOfWeek], m / 60, m % 60));
            if (cal != null) sb.Append("，" + cal.SeasonName(cal.Season));
            sb.Append("。\n");

            IDestinations dest = Services.Get<IDestinations>();
            if (dest != null && dest.Count > 0) sb.Append("窗外：" + dest.Label(dest.Current) + "。\n");

            ILifeStatus life = Services.Get<ILifeStatus>();
            if (life != null)
            {
                sb.Append("她现在：").Append(string.IsNullOrEmpty(life.ActivityLabel) ? "没在做什么特别的事" : life.ActivityLabel);
                if (life.Asleep) sb.Append("（本来在睡觉，被你的消息吵醒了）");
                float en = life.NeedValue("energy"), hu = life.NeedValue("hunger");
                // NaN means the need is not tracked, so that part is left out.
                if (!float.IsNaN(en)) sb.Append("；精力 " + Mathf.RoundToInt(en) + "/100");
                if (!float.IsNaN(hu)) sb.Append("；饱腹 " + Mathf.RoundToInt(hu) + "/100");
                sb.Append("。\n");
            }

            IPomodoro pom = Services.Get<IPomodoro>();
            if (pom != null && pom.Phase == PomodoroPhase.Focus)
                sb.Append("你正在番茄钟专注中").Append(string.IsNullOrEmpty(pom.Task) ? "" : "（任务：" + pom.Task + "）").Append("，现在跑来聊天。\n");
            else if (pom != null && pom.Phase != PomodoroPhase.Idle)
                sb.Append("你在番茄钟的休息时间。\n");

            IFocusLog focus = Services.Get<IFocusLog>();
            if (focus != null)
                sb.Append(string.Format("你今天专注了 {0} 分钟，连续专注 {1} 天，一共 {2} 小时。\n",
                    Mathf.RoundToInt(focus.MinutesOn(today)), focus.Streak, Mathf.RoundToInt(focus.TotalMinutes / 60f)));

            ITogether tog = Services.Get<ITogether>();
            if (tog != null && tog.HasGoal)
            {
                sb.Append("你的目标：「" + tog.YourGoal + "」（" + tog.KindLabel(tog.Kind) + "）");
                if (tog.Deadline.HasValue)
                {
                    var d = tog.Deadline.Value;
                    sb.Append(string.Format("，{0} 月 {1} 日截止", d.Month, d.Day));
                    // A negative DaysLeft means the deadline has passed.
                    if (tog.DaysLeft >= 0) sb.Append(string.Format("，还剩 {0} 天", tog.DaysLeft));
                    else sb.Append("，已经过了截止日");
                }
                sb.Append(string.Format("。她的对等目标：「{0}」，进度 {1}%", tog.HerGoal, Mathf.RoundToInt(tog.HerProgress * 100f)));
                if (!string.IsNullOrEmpty(tog.HerStage)) sb.Append("，现在在「" + tog.HerStage + "」");
                if (tog.HerStuck) sb.Append("，卡住了");
                sb.Append(string.Format("；她的心情 {0}/100。\n", Mathf.RoundToInt(tog.HerMood)));
            }
            else if (tog != null)
                sb.Append("你还没告诉她你在为什么努力。\n");

            IAssistantTools tools = Services.Get<IAssistantTools>();
            if (tools != null)
            {
                string game = tools.State;
                if (game.Length > 0) sb.Append("游戏里：").Append(game).Append('\n');
            }

            string notes = dir.MemoryNotes(6);
            if (notes.Length > 0) sb.Append("记住的日子：").Append(notes).Append('\n');

            if (!string.IsNullOrEmpty(st.summary)) sb.Append("之前聊过的要点：").Append(st.summary).Append('\n');

            return sb.ToString();
        }

        /// <summary>
        /// Both sad and worried map to the troubled face; null or unknown emotions fall back to
        /// smile.
        /// </summary>
        static string EmotionFace(string emotion)
        {
            switch (emotion)
            {
                case "happy": return "happy";
                case "shy": return "shy";
                case "tease": return "tease";
                case "surprised": return "surprised";
                case "pout": return "pout";
                case "sad":
                case "worried": return "troubled";   //没有单独的担心脸
                case "sleepy": return "sleepy";
                default: return "smile";
            }
        }

        /// <summary>
        /// Caches the face, searching this object's children (including inactive ones) and then the
        /// whole scene; if none is found the expression is silently skipped. The expression is
        /// shown for 7 seconds.
        /// </summary>
        void Face(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            if (!face) face = GetComponentInChildren<CharacterFace>(true);
            if (!face) face = FindFirstObjectByType<CharacterFace>();
            if (face) face.Show(id, 7f);
        }
    }
}
