// Stand-in for the game's own servers (not their code): one small program on 127.0.0.1 answering the
// endpoints and JSON shapes the game calls, with plain behaviour computed from each request and from the
// state it keeps while it runs (accounts, tokens, friends, messages; nothing is written to disk).
//
//   dotnet run --project stubs/Servers -- --urls http://127.0.0.1:5100      (default address without --urls)
//
// UnityWebRequest's stand-in sends a mapped host to "mapped base URL + the request's path", so the Host
// header names this program, not the game's host. The friends server uses /chat too, with another
// meaning, so the Player's host mapping gives it the path prefix /rusk:
//   --hosts companion-chat.example=http://127.0.0.1:5100,rusk-chat.example=http://127.0.0.1:5100/rusk,weather-proxy.example=http://127.0.0.1:5100
//
// Chat and accounts (companion-chat.example); JSON POST unless marked GET; 401 {error:"bad_token"} for a
// token that is unknown or expired (tokens last 30 days):
//   /status {user,token} -> {subscribed}
//   /chat {user,token,text,context,task,lang,tools,history} -> {reply,emotion,crisis,actions:[{a,v}]}
//         task "summary" -> {summary};  402 {error:"no_subscription"}, 429 {error:"daily_limit"}
//   /chat/report {user,token,reply,prompt,reason,persona,lang} -> {ok:true}
//   GET /auth/google/start?sid=  the stand-in sign-in page: opening it signs the session in with a new Google-like account
//   GET /auth/poll?sid= -> {token,user,name,email} | {pending:true} | {expired:true} (15 minutes after the sid is first seen)
//   /auth/email/register, /auth/email/login {email,password} -> {token,user,name,email}
//         | {error: bad_email|bad_password|email_taken|bad_login|locked (5 misses lock the account 15 minutes)}
//   /auth/logout {token}, /auth/delete {token} -> {}
//   /social/me {token,nick}, /social/profile {token,nick} -> {user,nick,code} | {error:"blocked_word"}
// Friends (rusk-chat.example, under /rusk); body {token,id,to,with,code,text,reason,accept,after}:
//   /rusk/social/poll -> {unread,requests,top}  (top changes whenever the player's friends, requests or messages change)
//   /rusk/social/friends -> {friends,incoming,outgoing: [{id,nick,code,avatar,unread,last:{text,ts,mine}}]}
//   /rusk/social/messages {with,after} -> {messages:[{id,ts,mine,text}]}
//   /rusk/social/add {code} -> {state:"ok",friend} | {state:"pending"};  /rusk/social/send {to,text} -> {id,ts}
//   /rusk/social/respond {id,accept}, remove {id}, block {id}, report {id,reason} -> {}
//   errors {error: bad_code|no_such_code|self|too_many|not_friends|blocked_word|slow_down|no_request}
//   /rusk/chat {user,token,text,context,lang,persona,task,history} -> {reply,emotion} (the same quota as /chat)
// Weather proxy (weather-proxy.example):
//   GET /weather?lat=&lon=&tz= -> {current,hourly,daily,utc_offset_seconds,offset_ok} (Open-Meteo names)
//
// Nobody is subscribed: /status answers false, and /chat and /rusk/chat answer 402 (no free replies); a
// subscribed player gets 429 past the daily limit. Test-only calls, under /test, exist only when the server
// is started with --test-calls on, which only tests/Game.Tests/OnlineTests.cs passes (stubs/run-game.sh does not):
//   POST /test/subscribe {user,subscribed}  user = a player id (p_...) or an account id (u_...)
//   POST /test/limits {daily}                replies per player a day (default 100)
//   POST /test/expire {token}                the token expires now
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.IncludeFields = true);
var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5100";
if (urls.Split(';').Any(u => !u.StartsWith("http://127.0.0.1:"))) throw new ArgumentException("the stand-in listens on http://127.0.0.1:PORT only, not " + urls);
builder.WebHost.UseUrls(urls);
var app = builder.Build();
var db = new Db();
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("Servers stand-in listening on " + string.Join(", ", app.Urls)));

app.MapPost("/status", (ChatReq r) => db.Status(r));
app.MapPost("/chat", (ChatReq r) => db.Chat(r, false));
app.MapPost("/chat/report", (ChatReq r) => db.Report(r));
app.MapGet("/auth/google/start", (string sid) => db.GoogleStart(sid));
app.MapGet("/auth/poll", (string sid) => db.Poll(sid));
app.MapPost("/auth/email/register", (AuthReq r) => db.Email(r, true));
app.MapPost("/auth/email/login", (AuthReq r) => db.Email(r, false));
app.MapPost("/auth/logout", (AuthReq r) => db.Logout(r));
app.MapPost("/auth/delete", (AuthReq r) => db.Delete(r));
app.MapPost("/social/me", (AuthReq r) => db.Me(r, false));
app.MapPost("/social/profile", (AuthReq r) => db.Me(r, true));
var rusk = app.MapGroup("/rusk");
rusk.MapPost("/chat", (ChatReq r) => db.Chat(r, true));
rusk.MapPost("/social/{verb}", (string verb, SocialReq r) => db.Social(verb, r));
app.MapGet("/weather", (double lat, double lon, string tz) => Weather.Get(lat, lon, tz));
if (builder.Configuration["test-calls"] == "on")   // test-only (see the top of this file)
{
    var test = app.MapGroup("/test");
    test.MapPost("/subscribe", (TestReq r) => db.Test(r, "subscribe"));
    test.MapPost("/limits", (TestReq r) => db.Test(r, "limits"));
    test.MapPost("/expire", (TestReq r) => db.Test(r, "expire"));
}
app.Run();

// Request bodies, as the game's JsonUtility writes them.
sealed class ChatReq { public string user, token, text, context, task, lang, tools, persona, reply, prompt, reason; }
sealed class AuthReq { public string token, nick, email, password; }
sealed class SocialReq { public string token, id, to, with, code, text, reason; public bool accept; public long after; }
sealed class TestReq { public string user, token; public bool subscribed; public int? daily; }

record Last(string text, long ts, bool mine);
record Card(string id, string nick, string code, int avatar, int unread, Last last);
record Act(string a, string v);

sealed class Account
{
    public string Id, Email, Name, Nick, Code;
    public byte[] Salt, Hash;                     // null for a Google account
    public int Misses; public DateTime LockedUntil;
    public long Top;                              // change stamp that /social/poll reports
    public readonly HashSet<string> Friends = new(), Blocked = new();
}
sealed class Msg { public long Id, Ts; public string From, To, Text; public bool Read; }
sealed class Session { public DateTime Start; public string Token; public Account Acc; }

/// <summary>All the state, behind one lock.</summary>
sealed class Db
{
    readonly object gate = new();
    readonly Dictionary<string, Account> accounts = new();
    readonly Dictionary<string, (string user, DateTime until)> tokens = new();
    readonly Dictionary<string, Session> sessions = new();
    readonly HashSet<(string from, string to)> requests = new();
    readonly List<Msg> msgs = new();
    readonly List<string> reports = new();
    readonly HashSet<string> subscribed = new();
    readonly Dictionary<string, int> used = new();
    int daily = 100;
    long seq, msgSeq;

    static readonly string[] BadWords = { "fuck", "shit", "傻逼", "操你" };
    static bool Bad(string s) => BadWords.Any(w => s.Contains(w, StringComparison.OrdinalIgnoreCase));
    static IResult Err(int status, string error) => Results.Json(new { error }, statusCode: status);
    static IResult Ok() => Results.Json(new { });
    static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    static byte[] Hash(string pw, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(pw, salt, 100_000, HashAlgorithmName.SHA256, 32);

    Account Who(string token)
    {
        if (string.IsNullOrEmpty(token) || !tokens.TryGetValue(token, out var t)) return null;
        if (t.until > DateTime.UtcNow && accounts.TryGetValue(t.user, out var a)) return a;
        tokens.Remove(token);
        return null;
    }

    string Issue(Account a)
    {
        var t = Hex(24);
        tokens[t] = (a.Id, DateTime.UtcNow.AddDays(30));
        return t;
    }

    Account NewAccount(string email, string name)
    {
        string code;
        do code = new string(RandomNumberGenerator.GetItems<char>("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8));
        while (accounts.Values.Any(x => x.Code == code));
        var a = new Account { Id = "u_" + Hex(8), Email = email, Name = name, Nick = name.Length > 16 ? name[..16] : name, Code = code };
        accounts[a.Id] = a;
        return a;
    }

    object Signed(Account a, string token) => new { token, user = a.Id, name = a.Name, email = a.Email };

    void Touch(params string[] ids)
    {
        seq++;
        foreach (var id in ids) if (accounts.TryGetValue(id, out var a)) a.Top = seq;
    }

    // ------------------------------------------------------------------ accounts

    /// <summary>The browser sign-in named by sid, begun when the sid is first seen.</summary>
    Session SessionOf(string sid)
    {
        if (!sessions.TryGetValue(sid, out var s)) sessions[sid] = s = new Session { Start = DateTime.UtcNow };
        return s;
    }

    public IResult GoogleStart(string sid)
    {
        Account a;
        lock (gate)
        {
            var s = SessionOf(sid);
            if (s.Token == null)
            {
                var tag = Hex(2);
                s.Acc = NewAccount("g." + tag + "@gmail.example", "Google User " + tag);
                s.Token = Issue(s.Acc);
            }
            a = s.Acc;
        }
        return Results.Content("<!doctype html><meta charset=utf-8><title>Google sign-in (stand-in)</title>"
            + $"<p>Signed in as {a.Name} ({a.Email}). You can go back to the game.</p>", "text/html; charset=utf-8");
    }

    public IResult Poll(string sid)
    {
        lock (gate)
        {
            var s = SessionOf(sid);
            if (s.Token != null) return Results.Json(Signed(s.Acc, s.Token));
            if (DateTime.UtcNow - s.Start > TimeSpan.FromMinutes(15)) return Results.Json(new { expired = true });
            return Results.Json(new { pending = true });
        }
    }

    public IResult Email(AuthReq r, bool register)
    {
        string email = (r.email ?? "").Trim().ToLowerInvariant(), pw = r.password ?? "";
        lock (gate)
        {
            var a = accounts.Values.FirstOrDefault(x => x.Email == email);
            if (register)
            {
                if (email.Length > 254 || !Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return Err(400, "bad_email");
                if (pw.Length < 8 || pw.Length > 128) return Err(400, "bad_password");
                if (a != null) return Err(409, "email_taken");
                a = NewAccount(email, email[..email.IndexOf('@')]);
                a.Salt = RandomNumberGenerator.GetBytes(16);
                a.Hash = Hash(pw, a.Salt);
                return Results.Json(Signed(a, Issue(a)));
            }
            if (a != null && a.LockedUntil > DateTime.UtcNow) return Err(429, "locked");
            if (a == null || a.Hash == null || !CryptographicOperations.FixedTimeEquals(a.Hash, Hash(pw, a.Salt)))
            {
                if (a != null && ++a.Misses >= 5) { a.Misses = 0; a.LockedUntil = DateTime.UtcNow.AddMinutes(15); }
                return Err(401, "bad_login");
            }
            a.Misses = 0;
            return Results.Json(Signed(a, Issue(a)));
        }
    }

    public IResult Logout(AuthReq r)
    {
        lock (gate) tokens.Remove(r.token ?? "");
        return Ok();
    }

    public IResult Delete(AuthReq r)
    {
        lock (gate)
        {
            var a = Who(r.token);
            if (a == null) return Err(401, "bad_token");
            var related = a.Friends.Concat(requests.Where(q => q.from == a.Id).Select(q => q.to))
                .Concat(requests.Where(q => q.to == a.Id).Select(q => q.from)).ToArray();
            foreach (var id in related) if (accounts.TryGetValue(id, out var b)) b.Friends.Remove(a.Id);
            requests.RemoveWhere(q => q.from == a.Id || q.to == a.Id);
            msgs.RemoveAll(m => m.From == a.Id || m.To == a.Id);
            foreach (var t in tokens.Where(t => t.Value.user == a.Id).Select(t => t.Key).ToList()) tokens.Remove(t);
            accounts.Remove(a.Id);
            Touch(related);
            return Ok();
        }
    }

    public IResult Me(AuthReq r, bool setNick)
    {
        lock (gate)
        {
            var a = Who(r.token);
            if (a == null) return Err(401, "bad_token");
            if (setNick)
            {
                if (Bad(r.nick ?? "")) return Err(400, "blocked_word");
                a.Nick = r.nick;
                Touch(a.Friends.ToArray());
            }
            return Results.Json(new { user = a.Id, nick = a.Nick, code = a.Code });
        }
    }

    // ------------------------------------------------------------------ friends

    Card CardOf(Account me, Account them)
    {
        var last = msgs.LastOrDefault(m => m.From == me.Id && m.To == them.Id || m.From == them.Id && m.To == me.Id);
        return new Card(them.Id, them.Nick, them.Code, 0, msgs.Count(m => m.From == them.Id && m.To == me.Id && !m.Read),
            last == null ? new Last("", 0, false) : new Last(last.Text, last.Ts, last.From == me.Id));
    }

    public IResult Social(string verb, SocialReq r)
    {
        lock (gate)
        {
            var me = Who(r.token);
            if (me == null) return Err(401, "bad_token");
            accounts.TryGetValue(r.id ?? "", out var other);
            switch (verb)
            {
                case "poll":
                    return Results.Json(new { unread = msgs.Count(m => m.To == me.Id && !m.Read && me.Friends.Contains(m.From)), requests = requests.Count(q => q.to == me.Id), top = me.Top });
                case "friends":
                    return Results.Json(new
                    {
                        friends = me.Friends.Select(id => CardOf(me, accounts[id])).OrderByDescending(c => c.last.ts).ToList(),
                        incoming = requests.Where(q => q.to == me.Id).Select(q => CardOf(me, accounts[q.from])).ToList(),
                        outgoing = requests.Where(q => q.from == me.Id).Select(q => CardOf(me, accounts[q.to])).ToList(),
                    });
                case "messages":
                {
                    if (!me.Friends.Contains(r.with ?? "")) return Err(403, "not_friends");
                    var list = msgs.Where(m => m.Id > r.after && (m.From == me.Id && m.To == r.with || m.From == r.with && m.To == me.Id)).Take(200).ToList();
                    foreach (var m in list) if (m.To == me.Id) m.Read = true;
                    return Results.Json(new { messages = list.Select(m => new { id = m.Id, ts = m.Ts, mine = m.From == me.Id, text = m.Text }).ToList() });
                }
                case "add":
                {
                    var code = (r.code ?? "").Trim().ToUpperInvariant().Replace("-", "").Replace(" ", "");
                    if (!Regex.IsMatch(code, "^[A-Z0-9]{8}$")) return Err(400, "bad_code");
                    var them = accounts.Values.FirstOrDefault(a => a.Code == code);
                    if (them == me) return Err(400, "self");
                    if (them == null || them.Blocked.Contains(me.Id)) return Err(404, "no_such_code");
                    me.Blocked.Remove(them.Id);
                    if (!me.Friends.Contains(them.Id))
                    {
                        if (!requests.Remove((them.Id, me.Id)))
                        {
                            if (!requests.Contains((me.Id, them.Id)) && requests.Count(q => q.from == me.Id) >= 20) return Err(429, "too_many");
                            requests.Add((me.Id, them.Id));
                            Touch(me.Id, them.Id);
                            return Results.Json(new { state = "pending" });
                        }
                        me.Friends.Add(them.Id); them.Friends.Add(me.Id);
                        Touch(me.Id, them.Id);
                    }
                    return Results.Json(new { state = "ok", friend = CardOf(me, them) });
                }
                case "respond":
                    if (other == null || !requests.Remove((other.Id, me.Id))) return Err(404, "no_request");
                    if (r.accept) { me.Friends.Add(other.Id); other.Friends.Add(me.Id); }
                    Touch(me.Id, other.Id);
                    return Ok();
                case "remove":
                case "block":
                    if (other != null)
                    {
                        me.Friends.Remove(other.Id); other.Friends.Remove(me.Id);
                        requests.Remove((me.Id, other.Id)); requests.Remove((other.Id, me.Id));
                        if (verb == "block") me.Blocked.Add(other.Id);
                        Touch(me.Id, other.Id);
                    }
                    return Ok();
                case "report":
                    reports.Add($"{me.Id} reports {r.id}: {r.reason}");
                    return Ok();
                case "send":
                {
                    var text = r.text ?? "";
                    if (!accounts.TryGetValue(r.to ?? "", out var to) || !me.Friends.Contains(to.Id)) return Err(403, "not_friends");
                    if (Bad(text)) return Err(400, "blocked_word");
                    long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    if (msgs.Count(m => m.From == me.Id && now - m.Ts < 10_000) >= 5) return Err(429, "slow_down");
                    var msg = new Msg { Id = ++msgSeq, Ts = now, From = me.Id, To = to.Id, Text = text };
                    msgs.Add(msg);
                    Touch(me.Id, to.Id);
                    return Results.Json(new { id = msg.Id, ts = msg.Ts });
                }
            }
            return Results.NotFound();
        }
    }

    // ------------------------------------------------------------------ chat

    bool Subscribed(string user, Account a) => subscribed.Contains(user ?? "") || a != null && subscribed.Contains(a.Id);

    public IResult Status(ChatReq r)
    {
        lock (gate)
        {
            var a = Who(r.token);
            if (a == null && !string.IsNullOrEmpty(r.token)) return Err(401, "bad_token");
            return Results.Json(new { subscribed = Subscribed(r.user, a) });
        }
    }

    public IResult Chat(ChatReq r, bool friend)
    {
        lock (gate)
        {
            var a = Who(r.token);
            if (a == null && !string.IsNullOrEmpty(r.token)) return Err(401, "bad_token");
            string user = r.user ?? "", day = user + "|" + DateTime.UtcNow.ToString("yyyy-MM-dd");
            if (!Subscribed(user, a)) return Err(402, "no_subscription");
            bool en = (r.lang ?? "").StartsWith("en");
            if (r.task == "summary") return Results.Json(new { summary = Talk.Summary(r.text, r.context, en) });
            used.TryGetValue(day, out int d);
            if (d >= daily) return Err(429, "daily_limit");
            used[day] = d + 1;
            string text = (r.text ?? "").Trim();
            if (friend) return Results.Json(new { reply = Talk.Friend(r.persona, text, en), emotion = Talk.Emotion(text) });
            bool crisis = Talk.Crisis(text);
            var actions = crisis ? new List<Act>() : Talk.Actions(text, r.tools ?? "", r.context ?? "");
            return Results.Json(new
            {
                reply = Talk.Reply(text, en, crisis, actions.Count > 0),
                emotion = crisis ? "worried" : Talk.Emotion(text),
                crisis,
                actions,
            });
        }
    }

    public IResult Report(ChatReq r)
    {
        lock (gate) reports.Add($"{r.user} [{r.persona}] {r.reason}: {r.reply} <- {r.prompt}");
        return Results.Json(new { ok = true });
    }

    public IResult Test(TestReq r, string what)
    {
        lock (gate)
        {
            switch (what)
            {
                case "subscribe":
                    if (r.subscribed) subscribed.Add(r.user ?? ""); else subscribed.Remove(r.user ?? "");
                    return Results.Json(new { r.user, r.subscribed });
                case "limits":
                    daily = r.daily ?? daily;
                    return Results.Json(new { daily });
                default:
                    if (!tokens.TryGetValue(r.token ?? "", out var t)) return Err(404, "no_token");
                    tokens[r.token] = (t.user, DateTime.UtcNow);
                    return Ok();
            }
        }
    }
}

/// <summary>Her replies, made from the words of the message she got.</summary>
static class Talk
{
    static readonly (string face, string[] words)[] Moods =
    {
        ("happy", new[] { "哈哈", "开心", "高兴", "太好了", "耶", "happy", "great", "yay", "haha", "lol" }),
        ("shy", new[] { "喜欢你", "爱你", "想你", "可爱", "love", "miss you", "cute" }),
        ("sad", new[] { "难过", "伤心", "哭", "没考好", "失败", "sad", "cry", "failed" }),
        ("sleepy", new[] { "困", "累", "睡", "sleepy", "tired" }),
        ("pout", new[] { "讨厌", "烦", "哼", "annoying", "hate" }),
        ("tease", new[] { "笨", "傻", "逗你", "骗你", "silly", "kidding" }),
        ("surprised", new[] { "真的吗", "居然", "竟然", "天哪", "really", "wow" }),
    };
    static readonly string[] CrisisWords = { "想死", "不想活", "自杀", "轻生", "活不下去", "kill myself", "suicide", "end my life" };
    static readonly Dictionary<string, string> Swap = new()
    {
        ["i"] = "you", ["me"] = "you", ["my"] = "your", ["mine"] = "yours", ["am"] = "are", ["i'm"] = "you're", ["myself"] = "yourself",
        ["you"] = "me", ["your"] = "my", ["yours"] = "mine", ["you're"] = "I'm", ["yourself"] = "myself",
    };

    public static string Emotion(string text)
    {
        var t = text.ToLowerInvariant();
        foreach (var (face, words) in Moods) if (words.Any(t.Contains)) return face;
        return "smile";
    }

    public static bool Crisis(string text) => CrisisWords.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));

    /// <summary>The last line, at most 40 chars.</summary>
    static string LastLine(string text)
    {
        var line = text.Split('\n').Select(s => s.Trim()).LastOrDefault(s => s.Length > 0) ?? "";
        return line.Length > 40 ? line[..40] + "…" : line;
    }
    static string Clean(string s) => s.TrimEnd('。', '.', '！', '!', '？', '?', '~', '～', '…', ' ');
    /// <summary>"我" and "你" (or I / you) change places, so she says the player's words back from her side.</summary>
    static string Mirror(string s, bool en) => en
        ? Regex.Replace(s, @"[A-Za-z']+", m => Swap.TryGetValue(m.Value.ToLowerInvariant(), out var w) ? w : m.Value)
        : new string(s.Select(c => c == '我' ? '你' : c == '你' ? '我' : c).ToArray());
    static string Cap(string s) => s.Length > 0 ? char.ToUpperInvariant(s[0]) + s[1..] : s;

    /// <summary>She says the player's last line back from her side: as a question, an exclamation, a statement or a task she takes on.</summary>
    public static string Reply(string text, bool en, bool crisis, bool acting)
    {
        string raw = LastLine(text), q = Mirror(Clean(raw), en);
        if (crisis) return en ? $"You said \"{q}\"... I'm really worried about you. You're not alone, I'm right here with you."
                              : $"听到你说「{q}」，我真的很担心你。你不是一个人，我一直都在。";
        if (q.Length == 0) return en ? "Hm? I'm here." : "嗯？我在呢。";
        if (acting) return en ? $"Okay: {q}. I'm on it." : $"好，{q}——交给我吧。";
        bool question = Regex.IsMatch(raw, @"[?？吗呢么]$") || en && Regex.IsMatch(raw, @"^(what|why|how|who|where|when|do|does|did|are|is|can|could|will|would)\b", RegexOptions.IgnoreCase);
        if (question) return en ? $"You're asking {q}? Hmm, let me think about that." : $"你问{q}呀？嗯……让我想想。";
        if (Regex.IsMatch(raw, "[!！]$")) return en ? $"{Cap(q)}! Really?" : $"{q}！真的呀？";
        return en ? $"{Cap(q)}... I'm listening. Tell me more?" : $"{q}……嗯，我听着呢，然后呢？";
    }

    /// <summary>The AI friends (persona mio / kai / nana), each in their own voice.</summary>
    public static string Friend(string persona, string text, bool en)
    {
        string q = Clean(LastLine(text));
        switch (persona)
        {
            case "mio": return en ? $"\"{q}\"... come by the moon café and tell me over a cup." : $"「{q}」呀……来月面咖啡馆坐坐吧，边喝边说。";
            case "kai": return en ? $"Copy that: \"{q}\". Logged at ground control, ping me if you get stuck." : $"收到：「{q}」。地面控制这边记下了，卡住了随时找我。";
            case "nana": return en ? $"Whoa, \"{q}\"! The Mars link lags, but I got it, hehe." : $"哇，「{q}」！火星信号有点延迟，不过我收到啦嘿嘿。";
            default: return en ? $"\"{q}\", got it." : $"「{q}」，收到。";
        }
    }

    /// <summary>The earlier summary plus what the player said in the transcript ("对方：" lines), at most 400 chars.</summary>
    public static string Summary(string transcript, string before, bool en)
    {
        var said = (transcript ?? "").Split('\n').Where(l => l.StartsWith("对方：")).Select(l => l[3..].Trim()).Where(l => l.Length > 0);
        var s = ((before ?? "") + " " + (en ? "They said: " : "对方说过：") + string.Join(en ? "; " : "；", said)).Trim();
        return s.Length > 400 ? s[^400..] : s;
    }

    /// <summary>Actions from the message's words, only those the tools catalog offers, at most 3.</summary>
    public static List<Act> Actions(string text, string tools, string context)
    {
        var list = new List<Act>();
        string t = text.ToLowerInvariant();
        bool Has(params string[] w) => w.Any(t.Contains);
        void Add(string a, string v) { if (list.Count < 3 && tools.Contains(a)) list.Add(new Act(a, v)); }

        if (Has("开灯", "turn on the light", "lights on", "lamp on")) Add("lamp.on", "");
        else if (Has("关灯", "turn off the light", "lights off", "lamp off")) Add("lamp.off", "");

        if (Has("歌", "音乐", "music", "song") || Pick(tools, "music.play", t) != null)
        {
            if (Has("停", "暂停", "别放", "pause", "stop")) Add("music.pause", "");
            else if (Has("下一首", "换一首", "切歌", "next")) Add("music.next", "");
            else if (Has("大声", "调大", "louder", "volume up")) Add("music.volume", "up");
            else if (Has("小声", "调小", "quieter", "volume down")) Add("music.volume", "down");
            else if (Has("放", "听", "来", "play")) Add("music.play", Pick(tools, "music.play", t) ?? "any");
        }
        if (Has("去", "看看", "go to", "visit", "show me") && Pick(tools, "place.go", t) is string place) Add("place.go", place);
        if (Has("穿", "换", "wear", "put on") && Pick(tools, "outfit.wear", t) is string outfit) Add("outfit.wear", outfit);

        if (Has("番茄", "专注", "pomodoro", "focus"))
        {
            if (Has("停", "结束", "stop", "end")) Add("focus.stop", "");
            else if (Has("开始", "开个", "来个", "start", "begin")) Add("focus.start", After(text, "专注", "番茄钟", "focus on", "pomodoro", "focus"));
        }
        if (Has("提醒我", "remind me")) Add("remind.add", Remind(text, context));
        else if (Has("记一下", "记下", "备忘", "note down", "make a note", "memo") && After(text, "记一下", "记下", "备忘", "note down", "make a note", "memo") is { Length: > 0 } memo)
            Add("memo.add", memo);
        return list;
    }

    /// <summary>The text after the first of the keys found, without leading punctuation.</summary>
    static string After(string text, params string[] keys)
    {
        foreach (var k in keys)
        {
            int i = text.IndexOf(k, StringComparison.OrdinalIgnoreCase);
            if (i >= 0) return Clean(text[(i + k.Length)..].TrimStart(' ', '：', ':', '，', ',', '一', '下'));
        }
        return "";
    }

    /// <summary>
    /// The id of the catalog entry (music.play, place.go or outfit.wear line: "…）：id label；id《title》mood。…")
    /// whose id, title or label the message names.
    /// </summary>
    static string Pick(string tools, string action, string t)
    {
        var line = tools.Split('\n').FirstOrDefault(l => l.Contains(action));
        int at = line?.IndexOf("）：") ?? -1;
        if (at < 0) return null;
        foreach (var entry in line[(at + 2)..].Split('。')[0].Split('；'))
        {
            var id = entry.Split(' ', '《')[0].Trim();
            var names = Regex.Split(entry[(entry.IndexOf(id) + id.Length)..], "[《》 ]").Append(id).Select(n => n.Trim().ToLowerInvariant());
            if (id.Length > 0 && names.Any(n => n.Length >= 2 && t.Contains(n))) return id;
        }
        return null;
    }

    /// <summary>"yyyy-MM-dd HH:mm|what": the time from the words (明天/后天/N点/N分钟后, tomorrow/at N pm/in N minutes),
    /// counted from the game's "现在真实时间" in the context; no hour given means 08:00 on a later day, else an hour from now.</summary>
    static string Remind(string text, string context)
    {
        var nowMatch = Regex.Match(context, @"现在真实时间：(\d{4}-\d{2}-\d{2} \d{2}:\d{2})");
        var now = nowMatch.Success ? DateTime.ParseExact(nowMatch.Groups[1].Value, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : DateTime.Now;
        string t = text.ToLowerInvariant();
        DateTime at;
        var mins = Regex.Match(t, @"(\d+)\s*(分钟后|分钟以后|minutes?)");
        if (mins.Success) at = now.AddMinutes(int.Parse(mins.Groups[1].Value));
        else
        {
            int days = t.Contains("后天") || t.Contains("day after tomorrow") ? 2 : t.Contains("明") || t.Contains("tomorrow") ? 1 : 0;
            var h = Regex.Match(t, @"(\d{1,2})\s*(?:[点:：]\s*(\d{1,2}|半)?|\s*(am|pm))");
            int hour = h.Success ? int.Parse(h.Groups[1].Value) : days > 0 ? 8 : now.Hour + 1;
            int minute = !h.Success || !h.Groups[2].Success ? 0 : h.Groups[2].Value == "半" ? 30 : int.Parse(h.Groups[2].Value);
            if (hour < 12 && (t.Contains("下午") || t.Contains("晚上") || h.Groups[3].Value == "pm")) hour += 12;
            at = now.Date.AddDays(days).AddHours(hour).AddMinutes(minute);
            if (at <= now && days == 0) at = at.AddDays(1);
        }
        var what = Regex.Replace(After(text, "提醒我", "remind me to", "remind me"),
            @"(今天|明天|明早|后天|早上|上午|中午|下午|晚上)|\d{1,2}\s*([点:：]\s*(\d{1,2}分?|半)?|分钟后|分钟以后)|\b(tomorrow|today|in \d+ minutes?|at \d{1,2}(:\d{2})?\s*(am|pm)?)\b", "", RegexOptions.IgnoreCase);
        return at.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + "|" + Clean(what.Trim(' ', '，', ',', '：', ':', '要', '去'));
    }
}

/// <summary>
/// Weather made from the place and the date: the temperature from the latitude, the season and the hour;
/// the day's sky from a hash of place and date; day or night from the sun's hours at that latitude.
/// </summary>
static class Weather
{
    static readonly int[] Skies = { 0, 0, 1, 1, 2, 2, 3, 3, 45, 51, 61, 63, 80, 95 };

    public static IResult Get(double lat, double lon, string tz)
    {
        TimeZoneInfo zone = null;
        try { zone = TimeZoneInfo.FindSystemTimeZoneById(tz); } catch (Exception) { }
        var offset = zone?.GetUtcOffset(DateTime.UtcNow) ?? TimeSpan.FromHours(Math.Round(lon / 15));
        var now = DateTime.UtcNow + offset;
        var cur = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute / 15 * 15, 0);
        var hours = Enumerable.Range(0, 48).Select(i => now.Date.AddHours(i)).ToList();
        var days = Enumerable.Range(0, 7).Select(i => now.Date.AddDays(i)).ToList();
        IEnumerable<DateTime> Of(DateTime d) => Enumerable.Range(0, 24).Select(i => d.AddHours(i));
        string Hh(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture);
        double R(double x) => Math.Round(x, 1);

        int Hash(DateTime d)
        {
            uint h = 2166136261;
            foreach (char c in $"{Math.Round(lat, 1)}|{Math.Round(lon, 1)}|{d:yyyyMMdd}") h = (h ^ c) * 16777619;
            return (int)(h & 0x7fffffff);
        }
        double Swing(DateTime d) => Hash(d.Date) % 61 / 10.0 - 3;      // -3..+3 °C, one value a day, blended through the day
        double Mean(DateTime t) => 28 - 0.3 * Math.Abs(lat) + Swing(t) + (Swing(t.AddDays(1)) - Swing(t)) * t.TimeOfDay.TotalHours / 24
            + 0.18 * Math.Abs(lat) * Math.Cos(2 * Math.PI * (t.DayOfYear - 200) / 365.25) * (lat >= 0 ? 1 : -1);
        int DayCode(DateTime d)
        {
            int c = Skies[Hash(d.Date) % Skies.Length];
            return Mean(d) >= 1 ? c : c switch { 51 or 61 => 71, 63 => 73, 80 => 85, _ => c };
        }
        int Code(DateTime t) { int c = DayCode(t); return c < 51 || (Hash(t.Date) / 7 + t.Hour) % 4 == 0 ? c : 3; }
        double Temp(DateTime t) => Mean(t) + 4 * Math.Cos(2 * Math.PI * (t.Hour + t.Minute / 60.0 - 15) / 24) - (DayCode(t) >= 51 ? 2 : 0);
        double Rain(DateTime t) => Code(t) switch { 51 => 0.3, 61 or 71 => 0.6, 63 or 73 => 1.8, 80 or 85 => 1.2, 95 => 3.5, _ => 0 };
        double Wind(DateTime t) => 4 + Hash(t.Date) % 18 + (t.Hour >= 12 && t.Hour < 18 ? 4 : 0) + (Code(t) == 95 ? 15 : 0);
        double Humidity(DateTime t)
        {
            int c = Code(t);
            return Math.Clamp((c == 45 ? 96 : c >= 51 ? 88 : 45 + 8 * Math.Min(c, 3)) - (Temp(t) - 15) * 0.6, 15, 100);
        }
        double Feels(DateTime t) => Temp(t) < 10 ? Temp(t) - Wind(t) * 0.15 : Temp(t) > 26 ? Temp(t) + (Humidity(t) - 40) * 0.08 : Temp(t);
        int IsDay(DateTime t)
        {
            double decl = 23.44 * Math.PI / 180 * Math.Sin(2 * Math.PI * (284 + t.DayOfYear) / 365.0);
            double half = Math.Acos(Math.Clamp(-Math.Tan(lat * Math.PI / 180) * Math.Tan(decl), -1, 1)) * 12 / Math.PI;
            double noon = 12 + offset.TotalHours - lon / 15;        // local solar noon
            return Math.Abs(t.Hour + t.Minute / 60.0 - noon) < half ? 1 : 0;
        }

        // Open-Meteo's current block also gives its time and interval, but this one gives neither,
        // even though cur is already cut to the quarter hour (14:37 becomes 14:30).
        return Results.Json(new
        {
            current = new
            {
                temperature_2m = R(Temp(cur)), apparent_temperature = R(Feels(cur)), relative_humidity_2m = R(Humidity(cur)),
                wind_speed_10m = R(Wind(cur)), weather_code = Code(cur), is_day = IsDay(cur),
            },
            hourly = new
            {
                time = hours.Select(Hh), temperature_2m = hours.Select(h => R(Temp(h))), weather_code = hours.Select(Code),
                precipitation = hours.Select(h => R(Rain(h))), is_day = hours.Select(IsDay),
            },
            daily = new
            {
                time = days.Select(d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), weather_code = days.Select(DayCode),
                temperature_2m_max = days.Select(d => R(Of(d).Max(Temp))), temperature_2m_min = days.Select(d => R(Of(d).Min(Temp))),
                precipitation_sum = days.Select(d => R(Of(d).Sum(Rain))),
            },
            utc_offset_seconds = (int)offset.TotalSeconds,
            offset_ok = zone != null,
        });
    }
}
