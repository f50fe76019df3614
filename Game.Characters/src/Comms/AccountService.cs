/*
 * Signs the player in by email and password or through a browser flow tied to a random session id.
 * It keeps the resulting token and profile in one State record, saved under the "account" key, and
 * publishes AccountChanged on each sign-in and sign-out. The browser flow has no callback:
 * SignInWithGoogle sets sid and the poll times, then Update starts one Poll at a time until a
 * token arrives, the server reports expiry, the deadline passes or Cancel clears sid. After a
 * sign-in, FetchMe pulls the nickname and friend code. A 401 from the profile calls goes to
 * Forget, which wipes the saved state.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using Game.Contracts;
using Game.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace Game.Characters.Comms
{
    /// <summary>
    /// Google 账号登录（无密码）：
    ///   · 生成一次性 sid → 开浏览器 /auth/google/start?sid=
    ///   · 服务器验完 Google 给 sid 记上 token → 我们轮询 /auth/poll 拿 token
    ///   · token 存本地（SaveGame account）；Start 里校验一次拿服务器给的昵称
    /// 桌宠没有跳转回来的能力，所以走轮询而不是深链。
    /// </summary>
    public sealed class AccountService : MonoBehaviour, IAccount
    {
        /// <summary>
        /// Base URL for every request; each call trims trailing slashes before appending its path,
        /// so a value with or without a final '/' gives the same URLs.
        /// </summary>
        [Tooltip("服务器（和聊天同一个）")]
        public string server = "https://companion-chat.example";
        /// <summary>
        /// Polling window in real minutes: 15 sets the deadline 900 seconds of unscaled time after
        /// the browser sign-in starts.
        /// </summary>
        [Tooltip("最多等几分钟")]
        public float waitMinutes = 15f;

        const string Key = "account";

        /// <summary>
        /// Fields default to empty strings, so a fresh State reads as signed out; assigning a new
        /// State is how every sign-out path clears the account.
        /// </summary>
        [Serializable] sealed class State { public string token = ""; public string user = ""; public string name = ""; public string email = ""; public string nick = ""; public string code = ""; }
        State st = new State();
        /// <summary>
        /// Non-null only while a browser sign-in is pending; Update, Busy and Poll all key off it,
        /// and setting it to null is how cancel, timeout and success stop polling.
        /// </summary>
        string sid;
        /// <summary>
        /// Deadline and next-request time both use Time.unscaledTime, so a paused or slowed time
        /// scale does not stall or stretch sign-in.
        /// </summary>
        float pollUntil;
        float nextPoll;
        /// <summary>
        /// Set while a Poll request is in flight, so Update never starts a second one.
        /// </summary>
        bool polling;
        bool emailBusy;
        bool meBusy;
        bool deleting;
        string status = "";
        /// <summary>
        /// float.MaxValue means the current status text never expires.
        /// </summary>
        float statusUntil = float.MaxValue;

        /// <summary>
        /// Sign-in is offered only in the editor and on WebGL, iOS and Android; elsewhere every
        /// sign-in entry point returns without doing anything.
        /// </summary>
        public bool Available { get { return Application.isEditor || Application.platform == RuntimePlatform.WebGLPlayer || Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android; } }
        public bool SignedIn { get { return st != null && !string.IsNullOrEmpty(st.token); } }
        /// <summary>
        /// Display name falls back from nick to name to email, and is empty when all three are
        /// empty.
        /// </summary>
        public string Name { get { return st != null && !string.IsNullOrEmpty(st.nick) ? st.nick : (st != null && !string.IsNullOrEmpty(st.name) ? st.name : (st != null ? st.email ?? "" : "")); } }
        public string Email { get { return st != null ? st.email ?? "" : ""; } }
        public string UserId { get { return st != null ? st.user ?? "" : ""; } }
        public string Nick { get { return Name; } }
        public string FriendCode { get { return st != null ? st.code ?? "" : ""; } }
        public string Token { get { return st != null ? st.token ?? "" : ""; } }   // 只给同角色的按需云同步用，别往日志里打
        /// <summary>
        /// Covers a pending browser sign-in, a delete or an email request, but not a profile fetch,
        /// so FetchMe never blocks the sign-in buttons.
        /// </summary>
        public bool Busy { get { return sid != null || deleting || emailBusy; } }
        /// <summary>
        /// An expired message reads as empty without clearing the field.
        /// </summary>
        public string Status { get { return Time.unscaledTime < statusUntil ? status : ""; } }

        public void SignInWithGoogle()
        {
            // On iPhone this returns at once, so email is the only way to sign in there.
            if (Application.platform == RuntimePlatform.IPhonePlayer) return; // 纯邮箱：Google 这条审核先不用，零风险
            if (!Available || Busy) return;
            // 16 random bytes are hex-encoded two digits each into a 32-character sid, e.g. byte
            // 0x0A becomes "0a".
            var bytes = new byte[16];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(bytes);
            var sb = new StringBuilder();
            foreach (var b in bytes) sb.Append(b.ToString("x2"));
            sid = sb.ToString();

            Say(Application.platform == RuntimePlatform.WebGLPlayer ? "在新标签页里登录 Google…登录完回到这个标签页就好。" : "在浏览器里登录 Google…登录完回到这里就好。", float.MaxValue);
            // At unscaled time 100 with 15 minutes, polling stops at 1000; the first poll waits 3
            // seconds to give the browser time to open.
            pollUntil = Time.unscaledTime + waitMinutes * 60f;
            nextPoll = Time.unscaledTime + 3f;
            Application.OpenURL(server.TrimEnd('/') + "/auth/google/start?sid=" + sid);
        }

        /// <summary>
        /// Clearing sid stops Update, and an in-flight Poll discards its reply through its sid
        /// check; a zero duration expires the status at once.
        /// </summary>
        public void Cancel() { sid = null; Say("", 0f); }

        public void SignInWithEmail(string email, string password)
        {
            if (!Available || Busy) return;
            StartCoroutine(EmailAuth("/auth/email/login", email, password));
        }

        public void Register(string email, string password)
        {
            if (!Available || Busy) return;
            StartCoroutine(EmailAuth("/auth/email/register", email, password));
        }

        IEnumerator EmailAuth(string path, string email, string password)
        {
            email = (email ?? "").Trim(); // 输入框可能事件还没回写，这里自己 trim 一次
            if (email.IndexOf('@') < 1 || email.LastIndexOf('.') < email.IndexOf('@')) { Say("邮箱格式不对。", 6f); yield break; }
            // Only a minimum length is checked locally; the server applies its own range and
            // answers bad_password.
            if ((password ?? "").Length < 8) { Say("密码至少要 8 位。", 6f); yield break; }
            // Set only after validation, so a rejected form leaves the service idle.
            emailBusy = true;
            Say(path.EndsWith("register") ? "正在注册…" : "正在登录…", float.MaxValue);
            long code = 0;
            string text = "";
            // The callback copies the status code and body into locals because a coroutine cannot
            // return a value.
            yield return Post(path, JsonUtility.ToJson(new EmailReq { email = email, password = password }), (c, t) => { code = c; text = t; });
            emailBusy = false;
            // Parse yields null for an empty or non-JSON body, so a dropped connection reaches the
            // default branch with code 0.
            var resp = Parse<PollResp>(text);
            if (resp != null && !string.IsNullOrEmpty(resp.token))
            {
                // A new State drops any old nick and friend code, which FetchMe refills; the typed
                // email is used if the server omits one.
                st = new State { token = resp.token, user = resp.user ?? "", name = resp.name ?? "", email = resp.email ?? email };
                Store();
                Say("", 0f);
                Hud.ToastAlways("已登录：" + Name, 4f);
                Events.Publish(new AccountChanged { signedIn = true });
                StartCoroutine(FetchMe());
                yield break;
            }
            var err = resp != null ? resp.error ?? "" : "";
            switch (err)
            {
                case "bad_email": Say("邮箱格式不对。", 6f); break;
                case "bad_password": Say("密码要 8～128 位。", 6f); break;
                case "email_taken": Say("这个邮箱已经注册过了，直接登录吧。", 8f); break;
                case "bad_login": Say("邮箱或密码不对。", 6f); break;
                case "locked": Say("输错太多次了，过 15 分钟再试。", 8f); break;
                // Code 0 means no HTTP response came back at all, so the message points at the
                // network rather than the server.
                default: Say(code == 0 ? "连不上服务器，检查一下网络再试一次。" : "没成功，过一会儿再试一次。", 8f); break;
            }
        }

        /// <summary>改昵称。</summary>
        public void SetNick(string nick)
        {
            // The nick is trimmed, ignored when empty and cut to 16 UTF-16 characters, so a
            // 20-character input keeps its first 16.
            nick = (nick ?? "").Trim();
            if (!SignedIn || nick.Length == 0) return;
            if (nick.Length > 16) nick = nick.Substring(0, 16);
            StartCoroutine(SaveNick(nick));
        }

        IEnumerator SaveNick(string nick)
        {
            long code = 0;
            string text = "";
            yield return Post("/social/profile", JsonUtility.ToJson(new TokenReq { token = st.token, nick = nick }), (c, t) => { code = c; text = t; });
            var resp = Parse<MeResp>(text);
            // Success needs status 200 and a non-empty nick echoed back; 401 means the server
            // rejected the token.
            if (code == 200 && resp != null && !string.IsNullOrEmpty(resp.nick))
            {
                st.nick = resp.nick; Store(); Say("昵称改好了。", 4f);
                Events.Publish(new AccountChanged { signedIn = true }); // 角色把朋友码发到链上
            }
            else if (code == 401) Forget();
            else Say(resp != null && resp.error == "blocked_word" ? "这个昵称不能用，换一个吧。" : "没改成功，过一会儿再试一次。", 6f);
        }

        IEnumerator FetchMe()
        {
            // meBusy keeps a second fetch from starting while one is running.
            if (!SignedIn || meBusy) yield break;
            meBusy = true;
            long code = 0;
            string text = "";
            yield return Post("/social/me", JsonUtility.ToJson(new TokenReq { token = st.token }), (c, t) => { code = c; text = t; });
            meBusy = false;
            var resp = Parse<MeResp>(text);
            // SignedIn is checked again because the user may have signed out while the request was
            // in flight.
            if (code == 200 && resp != null && SignedIn)
            {
                // Missing fields become empty strings, so a stale nick or code is overwritten
                // rather than kept.
                st.nick = resp.nick ?? ""; st.code = resp.code ?? ""; Store();
                Events.Publish(new AccountChanged { signedIn = true }); // 角色把号 + 朋友码发到链上
            }
            else if (code == 401) Forget();
        }

        /// <summary>
        /// Returns null for empty text, a body not starting with '{', or a parse exception; every
        /// caller treats null as no usable reply.
        /// </summary>
        static T Parse<T>(string text) where T : class
        {
            if (string.IsNullOrEmpty(text) || !text.TrimStart().StartsWith("{")) return null;
            try { return JsonUtility.FromJson<T>(text); } catch { return null; }
        }

        /// <summary>
        /// Passes the response code and body to the callback once the request finishes;
        /// responseCode stays 0 when no response arrived. The request is disposed after the
        /// callback returns.
        /// </summary>
        IEnumerator Post(string path, string json, System.Action<long, string> done)
        {
            using (var w = new UnityWebRequest(server.TrimEnd('/') + path, "POST"))
            {
                w.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                w.downloadHandler = new DownloadHandlerBuffer();
                w.SetRequestHeader("Content-Type", "application/json");
                w.timeout = 15;
                yield return w.SendWebRequest();
                done(w.responseCode, w.downloadHandler != null ? w.downloadHandler.text : "");
            }
        }

        [Serializable] sealed class PollResp { public string token; public string user; public string name; public string email; public string error; public bool pending; public bool expired; public int wait; }
        [Serializable] sealed class EmailReq { public string email; public string password; }
        [Serializable] sealed class TokenReq { public string token; public string nick; }
        [Serializable] sealed class MeResp { public string user; public string nick; public string code; public string error; }

        /// <summary>
        /// Local state is cleared at once, without waiting for the server; Logout gets the token
        /// captured before st is replaced.
        /// </summary>
        public void SignOut()
        {
            if (SignedIn) StartCoroutine(Logout(st.token));
            st = new State(); Store();
            Events.Publish(new AccountChanged { signedIn = false });
        }

        /// <summary>删账号：服务器删掉聊天记录和资料；订阅在用户自己的 App Store / Google Play 里管，这里删不了。</summary>
        public void DeleteAccount()
        {
            if (!SignedIn || deleting) return;
            StartCoroutine(Delete(st.token));
        }

        /// <summary>
        /// A 401 is handled like success because the server no longer accepts the token, so the
        /// local account is cleared in both cases.
        /// </summary>
        IEnumerator Delete(string token)
        {
            deleting = true;
            Say("正在删除账号…", float.MaxValue);
            var body = Encoding.UTF8.GetBytes("{\"token\":\"" + token + "\"}");
            using (var w = new UnityWebRequest(server.TrimEnd('/') + "/auth/delete", "POST"))
            {
                w.uploadHandler = new UploadHandlerRaw(body);
                w.downloadHandler = new DownloadHandlerBuffer();
                w.SetRequestHeader("Content-Type", "application/json");
                w.timeout = 15;
                yield return w.SendWebRequest();
                deleting = false;
                if (w.responseCode == 200 || w.responseCode == 401)
                {
                    st = new State(); Store();
                    Say(Application.platform == RuntimePlatform.IPhonePlayer ? "账号已删除。如果订阅过，请在 App Store 里取消订阅。" : "账号已删除。如果订阅过，请在 Google Play 里取消订阅。", 12f);
                    Events.Publish(new AccountChanged { signedIn = false });
                }
                else Say("删除没成功，检查一下网络再试一次。", 8f);
            }
        }

        /// <summary>服务器说 token 不对了（401）→ 清掉</summary>
        internal void Forget()
        {
            // The SignedIn guard means repeated 401s show the expiry message and publish the event
            // only once.
            if (!SignedIn) return;
            st = new State(); Store();
            Say("登录过期了，需要重新登录。", 8f);
            Events.Publish(new AccountChanged { signedIn = false }); // 角色把状态发到链上
        }

        /// <summary>
        /// Loading in Awake means Start already sees any saved token.
        /// </summary>
        void Awake() { st = SaveGame.Get<State>(Key); }

        void Start()
        {
            // The profile is fetched at startup only when the friend code is still missing.
            if (SignedIn && string.IsNullOrEmpty(st.code)) StartCoroutine(FetchMe());
        }

        void OnEnable()
        {
            // The service is registered as IAccount only while enabled.
            Services.Register<IAccount>(this);
            Application.deepLinkActivated += OnDeepLink;
        }
        void OnDisable()
        {
            Services.Unregister<IAccount>(this);
            Application.deepLinkActivated -= OnDeepLink;
        }

        /// <summary>
        /// Writes the whole State under the key and flushes it.
        /// </summary>
        void Store() { SaveGame.Set(Key, st); SaveGame.Flush(false); }
        void Say(string text, float seconds = float.MaxValue)
        {
            status = text;
            // Say("x", 6) at unscaled time 10 shows the text until 16.
            statusUntil = seconds == float.MaxValue ? float.MaxValue : Time.unscaledTime + seconds;
        }

        // 回到前台就马上校验一次（别让用户傻等最多 2 秒）
        void OnApplicationFocus(bool focus) { if (focus && Busy) nextPoll = 0f; }

        // iOS 登录回跳：系统浏览器回到 App（deep link）→ 立刻校验，不等前台轮询
        void OnDeepLink(string url) { if (Busy) nextPoll = 0f; }

        void Update()
        {
            // Update is the only place a Poll starts: there must be a pending sid, no request in
            // flight and the wait must be over.
            if (sid == null || polling || Time.unscaledTime < nextPoll) return;
            // Past the deadline the sign-in is dropped without another request.
            if (Time.unscaledTime > pollUntil) { sid = null; Say("登录超时了，再试一次吧。", 8f); return; }
            StartCoroutine(Poll(sid));
        }

        IEnumerator Poll(string mySid)
        {
            polling = true;
            using (var w = UnityWebRequest.Get(server.TrimEnd('/') + "/auth/poll?sid=" + mySid))
            {
                w.timeout = 15;
                yield return w.SendWebRequest();
                polling = false;
                // The next poll is scheduled 2 seconds after each response, whatever the outcome;
                // focus and deep-link events reset it to 0.
                nextPoll = Time.unscaledTime + 2f;
                if (sid != mySid) yield break; // 这次请求期间用户取消 / 重登了
                PollResp resp = null;
                var text = w.downloadHandler != null ? w.downloadHandler.text : "";
                if (!string.IsNullOrEmpty(text) && text.TrimStart().StartsWith("{"))
                {
                    try { resp = JsonUtility.FromJson<PollResp>(text); } catch { resp = null; }
                }
                if (resp == null) yield break; // 没连上，下一轮再试
                if (!string.IsNullOrEmpty(resp.token))
                {
                    // Same handling as an email sign-in, except the email has no local fallback.
                    st = new State { token = resp.token, user = resp.user ?? "", name = resp.name ?? "", email = resp.email ?? "" };
                    Store();
                    sid = null;
                    Say("", 0f);
                    Hud.ToastAlways("已登录：" + Name, 4f);
                    Events.Publish(new AccountChanged { signedIn = true });
                    StartCoroutine(FetchMe());
                }
                else if (resp.expired) { sid = null; Say("登录超时了，再试一次吧。", 8f); }
            }
        }

        /// <summary>
        /// Fire-and-forget: the response is never read, and local sign-out does not depend on it.
        /// </summary>
        IEnumerator Logout(string token)
        {
            var body = Encoding.UTF8.GetBytes("{\"token\":\"" + token + "\"}");
            using (var w = new UnityWebRequest(server.TrimEnd('/') + "/auth/logout", "POST"))
            {
                w.uploadHandler = new UploadHandlerRaw(body);
                w.downloadHandler = new DownloadHandlerBuffer();
                w.SetRequestHeader("Content-Type", "application/json");
                w.timeout = 10;
                yield return w.SendWebRequest();
            }
        }
    }
}
