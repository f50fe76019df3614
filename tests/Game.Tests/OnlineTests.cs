/*
 * Drives the game's online features end to end against a local server process and then checks the
 * timing and failure rules behind them. OnlineServer is an xUnit class fixture shared by every
 * test in OnlineTests: it picks a free loopback port, launches Servers.dll with its test calls
 * switched on, and blocks until that port accepts connections. Each test boots a GameRun whose
 * host setting maps the game's three server names onto that one process. The test then drives the
 * UI with run.Do commands and run.Wait, and asserts on service state from Services or on the text
 * of the UI dump. Calls under /test set server state that the UI cannot reach, such as the
 * subscription, token expiry and the daily chat limit. Tests that need the same player across
 * restarts pass one data folder to successive boots.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Game.Contracts;
using Game.Core;
using Game.Presentation;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The server stand-in (stubs/Servers), started on a free port for the online tests and stopped after them.</summary>
    public sealed class OnlineServer : IDisposable
    {
        /// <summary>
        /// Loopback base URL with the chosen port and no trailing slash, so Post appends a path
        /// starting with "/" and Hosts appends "/rusk".
        /// </summary>
        public readonly string Url;
        readonly Process process;
        /// <summary>
        /// One client shared by every fixture instance, because it is static.
        /// </summary>
        static readonly HttpClient http = new HttpClient();

        public OnlineServer()
        {
            // Port 0 makes the OS assign a free port; the listener only reads that number and is
            // stopped before the server starts, so the server can bind the port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // DOTNET_HOST_PATH, when set, names the dotnet host running the tests; otherwise
            // "dotnet" is resolved from PATH.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { UseShellExecute = false };
            // --test-calls on: the server's test setting, which gives the tests their /test calls.
            foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "Servers.dll"), "--urls", Url, "--test-calls", "on" }) start.ArgumentList.Add(a);
            process = Process.Start(start);
            // Tries a TCP connect, and sleeps 100 ms only after a failed attempt. A
            // SocketException is swallowed only while the 30 s have not passed and the process is
            // still running; otherwise it leaves the constructor and the fixture fails.
            for (var until = DateTime.Now.AddSeconds(30); ; System.Threading.Thread.Sleep(100))
                try { using var c = new TcpClient("127.0.0.1", new Uri(Url).Port); break; }
                catch (SocketException) when (DateTime.Now < until && !process.HasExited) { }
        }

        /// <summary>The Player's host setting: the game's three servers on this one (friends under /rusk).</summary>
        public string Hosts => $"companion-chat.example={Url},rusk-chat.example={Url}/rusk,weather-proxy.example={Url}";

        /// <summary>
        /// Blocks on the response and returns its body whatever the status code, so test calls and
        /// API calls can be read even when they are refused.
        /// </summary>
        public string Post(string path, string json) =>
            http.PostAsync(Url + path, new StringContent(json, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;

        /// <summary>
        /// Takes a full URL, not a path like Post, because the Google test fetches a rewritten
        /// browser link.
        /// </summary>
        public string Get(string url) => http.GetStringAsync(url).Result;

        /// <summary>
        /// Kill(true) ends the whole process tree, not just the host process.
        /// </summary>
        public void Dispose() { process.Kill(true); process.Dispose(); }
    }

    /// <summary>
    /// The online jobs (accounts, chat with her and her tool actions, friends, weather) through the Player's
    /// commands against the server stand-in, then the rules they rest on.
    /// </summary>
    public sealed class OnlineTests : IClassFixture<OnlineServer>, IDisposable
    {
        readonly OnlineServer server;
        /// <summary>
        /// xUnit builds a new instance for each test, so this resets the server's daily limit to
        /// 100 before every test; AMemberChatsUntilTheDailyLimit lowers it to 1, and the next
        /// test's constructor restores it.
        /// </summary>
        public OnlineTests(OnlineServer server) { this.server = server; server.Post("/test/limits", "{\"daily\":100}"); }

        static T Get<T>() where T : class => Services.Get<T>();

        /// <summary>
        /// A null hosts value falls back to the fixture's mapping. The language is forced to zh-CN
        /// because every clicked label and asserted text below is Chinese.
        /// </summary>
        GameRun Boot(string data = null, string hosts = null)
        {
            var run = new GameRun(data, "Android", hosts: hosts ?? server.Hosts);
            Loc.SetLanguage("zh-CN");
            run.Wait(0.1f);
            // The 10th of this month, in 2025, has no holiday or meteor shower, so none of her greetings comes among the chat.
            Get<ICalendar>().OverrideToday(new DateTime(2025, DateTime.Today.Month, 10));
            return run;
        }

        /// <summary>
        /// Puts the language back to automatic so later tests in other classes do not inherit
        /// zh-CN.
        /// </summary>
        public void Dispose() => Loc.SetLanguage("auto");

        /// <summary>
        /// "p" plus 10 hex characters of a new GUID, so every registration on the long-lived server
        /// process gets an unused address.
        /// </summary>
        static string NewEmail() => "p" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.org";

        /// <summary>Her messages, one a line ("kind: text").</summary>
        static string Log()
        {
            var m = Get<IMessages>();
            // Joined in index order, so tests use EndsWith to check her newest message.
            return string.Join("\n", Enumerable.Range(0, m.Count).Select(i => m.Get(i)).Select(v => v.kind + ": " + v.text));
        }

        /// <summary>Opens the Messages panel and says each line in turn, waiting for her answer.</summary>
        static void Say(GameRun run, params string[] lines)
        {
            // The input only appears in the dump while the Messages panel is open, so the phone
            // (key P) and the panel are opened only when it is missing.
            if (!run.Do("dump").Contains(".msg-input")) run.Do("key P", "click 消息");
            run.Wait(0.5f);
            // The 3 s wait after each line gives her reply time to arrive before the next line is
            // typed.
            foreach (var line in lines) { run.Do("type .msg-input " + line); run.Wait(3f); }
        }

        /// <summary>The test's own call subscribes this player, or ends it; on, the game asks the server again.</summary>
        void Subscribe(GameRun run, bool on)
        {
            // Hand-built JSON keyed by the chat's PlayerId. Only switching on asks the game to
            // refresh; switching off is left for the game to find out on its next refused chat.
            server.Post("/test/subscribe", $"{{\"user\":\"{Get<IAiChat>().PlayerId}\",\"subscribed\":{(on ? "true" : "false")}}}");
            if (on) { Get<IAiChat>().RefreshSubscription(); run.Wait(0.1f); }
        }

        static void Register(GameRun run, string email)
        {
            // Registers through the account service rather than the UI, then allows 1 s for the
            // server round trip.
            Get<IAccount>().Register(email, "secret-pass-1");
            run.Wait(1f);
            Assert.True(Get<IAccount>().SignedIn);
        }

        // ------------------------------------------------------------ jobs

        [Fact]
        public void AnAccountRegistersSignsInTakesANickSignsOutAndIsDeleted()
        {
            using var run = Boot();
            var acc = Get<IAccount>();
            string email = NewEmail();
            // The email goes into the first .acc-field and the password into another, addressed by
            // typen with an index.
            run.Do("click 邮箱登录", "click 注册", "type .acc-field " + email, "typen .acc-field 2 secret-pass-1");
            run.Wait(1f);
            Assert.True(acc.SignedIn);
            // The friend code is shown as two groups of four capitals or digits, such as "AB12
            // CD34", outside localisation.
            Assert.Matches("\\.acc-code \\.no-loc \"[A-Z0-9]{4} [A-Z0-9]{4}\"", run.Do("dump"));

            run.Do("type .acc-field Mia", "click 保存");
            run.Wait(1f);
            Assert.Equal("Mia", acc.Nick);
            run.Do("click .acc-secondary");                     // 退出登录
            Assert.False(acc.SignedIn);
            run.Wait(0.1f);

            run.Do("click 登录", "type .acc-field " + email, "typen .acc-field 2 wrong-pass-1");
            run.Wait(1f);
            Assert.False(acc.SignedIn);
            Assert.Contains(".acc-status \"邮箱或密码不对。\"", run.Do("dump"));
            run.Do("typen .acc-field 2 secret-pass-1");
            run.Wait(1f);
            Assert.True(acc.SignedIn);
            Assert.Equal("Mia", acc.Nick);

            run.Do("click .acc-danger");                        // arms for five seconds
            run.Wait(6f);
            run.Do("click .acc-danger");                        // too late: arms again
            run.Wait(1f);
            Assert.True(acc.SignedIn);
            // The second click came after the window ran out, so the button shows its confirm
            // prompt again instead of deleting.
            Assert.Contains("\"确定删除？再点一次\"", run.Do("dump"));
            run.Do("click .acc-danger");
            run.Wait(1f);
            Assert.False(acc.SignedIn);
            Assert.StartsWith("账号已删除", acc.Status);
            acc.SignInWithEmail(email, "secret-pass-1");        // the server forgot it
            run.Wait(1f);
            Assert.False(acc.SignedIn);
        }

        [Fact]
        public void GoogleSignInGoesThroughTheBrowserPage()
        {
            using var run = Boot();
            string opened = null;
            // "Application.OpenURL " is 20 characters long, so Substring(20) keeps just the opened
            // URL.
            Application.logMessageReceived += (line, trace, type) => { if (line.StartsWith("Application.OpenURL ")) opened = line.Substring(20); };
            run.Do("click 使用 Google 登录");
            Assert.StartsWith("https://companion-chat.example/auth/google/start?sid=", opened);
            run.Wait(4f);
            Assert.False(Get<IAccount>().SignedIn);             // still waiting for the browser
            // Rewrites the public host to the local server and loads the page, which completes the
            // sign-in on the server side; the game only learns of it afterwards.
            Assert.Contains("Signed in as Google User", server.Get(opened.Replace("https://companion-chat.example", server.Url)));
            run.Wait(2.5f);
            Assert.True(Get<IAccount>().SignedIn);
            Assert.StartsWith("Google User", Get<IAccount>().Name);
            // Friend codes are 8 characters, the dump form above without its space.
            Assert.Equal(8, Get<IAccount>().FriendCode.Length);
        }

        [Fact]
        public void AStartedGameShowsThePaywallAndBuyingAnswersUnpaid()
        {
            using var run = Boot();
            run.Do("click 开始", "key P", "click 消息");
            run.Wait(0.5f);
            var tree = run.Do("dump");
            // Without a subscription the Messages panel shows the paywall in place of the input.
            Assert.Contains(".msg-paywall", tree);
            Assert.DoesNotContain(".msg-input", tree);
            run.Do("click 开通会员");
            run.Wait(0.1f);
            // Buying does not complete here, so the note reports it unpaid and neither the chat
            // nor Member counts as subscribed.
            Assert.Contains(".msg-pay-note \"付款没有完成，会员没有开通。\"", run.Do("dump"));
            Assert.False(Get<IAiChat>().Subscribed);
            Assert.False(Member.Active);
        }

        [Fact]
        public void SheRepliesToAMemberAReplyIsReportedAndThePaywallShowsWhenTheMembershipEnds()
        {
            using var run = Boot();
            Subscribe(run, true);
            run.Do("click 开始");
            Say(run, "今天考试考完了，感觉还不错");
            // The reply comes from the server and echoes her line with a fixed ending.
            Assert.EndsWith("chat: 今天考试考完了，感觉还不错……嗯，我听着呢，然后呢？", Log());
            Assert.True(Member.Active);

            // Holds on her reply to open its menu, then picks the reason to report it.
            run.Do("hold 然后呢 1", "click 说错了、胡说");
            run.Wait(0.5f);
            Assert.Contains(".rp-note \"已经举报，谢谢你。我们会检查这条回复，用来改进过滤。\"", run.Do("dump"));
            run.Wait(2f);
            Say(run, "房间太暗了，帮我开灯");
            Assert.EndsWith("system: 她开了灯", Log());

            // Ends the membership on the server only; the game finds out when it sends the next
            // line.
            Subscribe(run, false);
            Say(run, "明天我们一起去看星星吧");
            Assert.EndsWith("system: （没发出去：订阅以后才能和她自由聊天。）", Log());
            var tree = run.Do("dump");
            Assert.Contains(".msg-paywall", tree);
            Assert.DoesNotContain(".msg-input", tree);
            Assert.False(Member.Active);
        }

        [Fact]
        public void HerActionsInAReplyRunThroughThePersonalAgent()
        {
            using var run = Boot();
            Subscribe(run, true);
            // The Destinations window is added so trips can be planned, and the credits pay for
            // trip 1. The 10 s wait lets the trip finish before she is asked to go back.
            run.Do("add Window Game.World.Destinations", "click 开始");
            Get<ISupplyCredits>().Earn(1000, "test");
            Assert.True(Get<IDestinations>().Plan(1));           // a trip to the moon, so the earth is a visited place to go back to
            run.Wait(10f);
            // Six requests, each meant to make her use one tool; at 3 s per line they take about
            // 18 s.
            Say(run, "来点音乐吧，放一首歌", "我们回地球看看吧", "你换上纯白卫衣好不好",
                "帮我开始专注：读第三章", "记一下：周五交实验报告", "提醒我明天早上9点去图书馆还书");
            var said = Log();
            foreach (var line in new[] { "system: 她放了《", "system: 小站跃迁去地球", "system: 她换上了「纯白卫衣」",
                         "system: 她帮你开始了专注：读第三章（25 分钟）", "system: 她帮你记了一条备忘：周五交实验报告", "system: 她帮你设了提醒：" })
                Assert.Contains(line, said);
            Assert.True(UnityEngine.Object.FindFirstObjectByType<MusicPlayer>().Playing);
            Assert.Equal(PomodoroPhase.Focus, Get<IPomodoro>().Phase);
            Assert.Equal("earth", Get<IDestinations>().Id(Get<IDestinations>().Current));
            // The 9 a.m. reminder is listed with the time in 24-hour form.
            Assert.Contains("09:00 图书馆还书", said);
        }

        [Fact]
        public void TwoPlayersBefriendChatReportRemoveAndBlock()
        {
            // Two data folders keep two separate players, and each using block is one session of
            // one of them.
            string a = GameRun.NewFolder(), b = GameRun.NewFolder(), codeA, codeB;
            using (var run = Boot(a)) { Register(run, NewEmail()); codeA = Get<IAccount>().FriendCode; }
            using (var run = Boot(b))
            {
                Register(run, NewEmail());
                codeB = Get<IAccount>().FriendCode;
                // B requests A by A's friend code and accepts the consent step.
                run.Do("click 开始", "key P", "click 好友", "type .pf-field " + codeA, "click 同意，继续");
                run.Wait(1f);
                Assert.Contains("\"已发送好友申请，等对方通过。\"", run.Do("dump"));
            }
            using (var run = Boot(a))
            {
                run.Do("click 开始", "key P", "click 好友");
                run.Wait(1f);
                run.Do("click 通过", "click 同意，继续");
                // 7 s is past the 6 s friends poll while the app is open, so the accepted friend
                // is loaded before it is used.
                run.Wait(7f);
                var bob = Get<ISocial>().Friends.Single(f => !f.ai);
                run.Do("click " + bob.nick, "type .pf-field 你好呀，周末一起自习吗");
                run.Wait(1f);
                // A positive id means the server stored the line.
                Assert.True(Get<ISocial>().Lines(bob.id).Single().id > 0);
            }
            using (var run = Boot(b))
            {
                run.Do("click 开始", "key P", "click 好友");
                run.Wait(7f);
                var ann = Get<ISocial>().Friends.Single(f => !f.ai);
                Assert.Equal("你好呀，周末一起自习吗", ann.last);
                run.Do("click " + ann.nick);
                run.Wait(1f);
                Assert.Contains(".pf-btext .no-loc \"你好呀，周末一起自习吗\"", run.Do("dump"));
                // The second icon button opens the friend's menu, which holds report, remove and
                // block.
                run.Do("clickn .pf-iconbtn 2", "click 举报");
                run.Wait(1f);
                Assert.Equal("已举报，我们会尽快处理。", Get<ISocial>().Notice);
                run.Do("clickn .pf-iconbtn 2", "click 删除好友");
                run.Wait(1f);
                Assert.DoesNotContain(Get<ISocial>().Friends, f => !f.ai);
                run.Do("type .pf-field " + codeA);              // friends again: she still asks, he accepts on his side below
                run.Wait(1f);
            }
            using (var run = Boot(a))
            {
                run.Do("click 开始", "key P", "click 好友");
                run.Wait(1f);
                run.Do("click 通过");
                run.Wait(7f);
                run.Do("click " + Get<ISocial>().Friends.Single(f => !f.ai).nick);
                run.Wait(0.5f);
                run.Do("clickn .pf-iconbtn 2", "click 拉黑");
                // The 7 s wait again outlasts one poll, so the block is reflected in the friends
                // list.
                run.Wait(7f);
                Assert.DoesNotContain(Get<ISocial>().Friends, f => !f.ai);
            }
            using (var run = Boot(b))
            {
                run.Do("click 开始", "key P", "click 好友", "type .pf-field " + codeA);
                run.Wait(1f);
                // After A blocked B, A's code is no longer found for B.
                Assert.Equal("没有找到这个好友码。", Get<ISocial>().Notice);
            }
        }

        [Fact]
        public void AnAiFriendAnswersAMember()
        {
            using var run = Boot();
            run.Do("click 开始", "key P", "click 好友", "click 澪", "type .pf-field 今天的月面咖啡馆有什么好喝的");
            // Before subscribing, her AI friend answers with the member prompt instead of a reply.
            Assert.Contains(".mb-sub \"「AI 好友」是会员内容\"", run.Do("dump"));
            Subscribe(run, true);
            run.Do("type .pf-field 今天的月面咖啡馆有什么好喝的");
            run.Wait(1f);
            // "ai_mio" is the id of the AI friend opened above; the reply quotes her line.
            Assert.Equal("「今天的月面咖啡馆有什么好喝的」呀……来月面咖啡馆坐坐吧，边喝边说。", Get<ISocial>().Lines("ai_mio").Last().text);
        }

        [Fact]
        public void TheChosenCitysWeatherShowsOnTheAppAndTheLockScreenAndIsKeptAcrossARestart()
        {
            string data = GameRun.NewFolder(), now;
            using (var run = Boot(data))
            {
                run.Do("click 开始", "key P", "click 天气", "type .wx-search-field 伦敦", "click .wx-result");
                // 上海 is picked while London's weather is still on its way: the weather shown is 上海's own.
                run.Do("clickn .wx-iconbtn 2", "type .wx-search-field 上海", "click .wx-result");
                run.Wait(1f);
                // Shanghai is at UTC+8, so the place's local time minus UTC rounds to 8 hours;
                // London's result would have given 0 or 1.
                Assert.Equal(8, Math.Round((WeatherService.Instance.LocalNow - DateTime.UtcNow).TotalHours));
                var tree = run.Do("dump");
                Assert.Contains(".wx-place .no-loc \"上海\"", tree);
                Assert.Matches("\\.wx-temp \\.no-loc \"-?\\d+°\"", tree);
                Assert.Contains(".wx-day-name \"今天\"", tree);
                // The forecast lists seven days, today first.
                Assert.Equal(7, Regex.Matches(tree, "\\.wx-day-name ").Count);
                run.Do("key Escape", "key P");
                // Keeps the lock screen's weather text, such as "上海 12° 多云", for comparison after
                // the restart.
                now = Regex.Match(run.Do("dump"), "\\.phone-weather-text \\.no-loc \"(上海 -?\\d+° [^\"]+)\"").Groups[1].Value;
                Assert.NotEqual("", now);
            }
            // The weather host points elsewhere, so the text seen after the restart can only come
            // from the saved data. The restart is well within the 30-minute window, so nothing is
            // fetched and Error stays empty.
            using (var run = Boot(data, "weather-proxy.example=http://127.0.0.1:9"))
            {
                run.Do("click 开始", "key P");
                Assert.Contains(now, run.Do("dump"));
                Assert.Equal("", WeatherService.Instance.Error);
            }
        }

        // ------------------------------------------------------------ rules

        /// <summary>An expired token (401 bad_token) signs the account out; her chat then asks again once, without it.</summary>
        [Fact]
        public void AnExpiredTokenSignsOutAndTheChatAsksAgainWithoutIt()
        {
            using var run = Boot();
            Register(run, NewEmail());
            Subscribe(run, true);
            run.Do("click 开始");
            // Expires the player's current token on the server while the game still holds it.
            server.Post("/test/expire", $"{{\"token\":\"{Get<IAccount>().Token}\"}}");
            Say(run, "刚刚把房间收拾好了");
            Assert.False(Get<IAccount>().SignedIn);
            Assert.Equal("登录过期了，需要重新登录。", Get<IAccount>().Status);
            Assert.EndsWith("chat: 刚刚把房间收拾好了……嗯，我听着呢，然后呢？", Log());
        }

        /// <summary>Friends are polled every 6 s while the app is open and every 30 s otherwise.</summary>
        [Theory]
        [InlineData(true, 5f, 7f)]
        [InlineData(false, 25f, 31f)]
        public void FriendsArePolledOftenOnlyWhileTheAppIsOpen(bool open, float before, float after)
        {
            using var run = Boot();
            Register(run, NewEmail());
            // Only the open case shows the friends page, which selects the 6 s polling interval.
            if (open) run.Do("click 开始", "key P", "click 好友");
            run.Wait(0.5f);
            // A second account is made straight through the server API, and its token is read from
            // the JSON response.
            var other = server.Post("/auth/email/register", $"{{\"email\":\"{NewEmail()}\",\"password\":\"secret-pass-2\"}}");
            string token = Regex.Match(other, "\"token\":\"(\\w+)\"").Groups[1].Value;
            server.Post("/rusk/social/add", $"{{\"token\":\"{token}\",\"code\":\"{Get<IAccount>().FriendCode}\"}}");
            // With the 0.5 s already waited, the checks fall at about before and after seconds
            // from that wait, which bracket the interval: 5 s and 7 s around 6 s, or 25 s and 31 s
            // around 30 s.
            run.Wait(before - 0.5f);
            Assert.Empty(Get<ISocial>().Incoming);
            run.Wait(after - before);
            Assert.Single(Get<ISocial>().Incoming);
        }

        /// <summary>Cached weather is shown as it is for 30 minutes, then fetched again.</summary>
        [Theory]
        [InlineData(20, false)]
        [InlineData(40, true)]
        public void CachedWeatherIsFetchedAgainAfterHalfAnHour(int minutesOld, bool fetched)
        {
            string data = GameRun.NewFolder();
            // The fetch time to fake: 20 minutes old is within the 30-minute window, 40 minutes is
            // past it.
            DateTime at = DateTime.Now.AddMinutes(-minutesOld);
            using (var run = Boot(data))
            {
                WeatherService.Instance.Search("上海", (list, _) => WeatherService.Instance.SetPlace(list[0]));
                run.Wait(0.5f);
                Assert.True(WeatherService.Instance.HasData);
                // Overwrites the saved fetch time in round-trip form, and Flush(true) writes it
                // out before the session ends.
                SaveGame.SetString("wx.at", at.ToString("o", CultureInfo.InvariantCulture));
                SaveGame.Flush(true);
            }
            using (var run = Boot(data))
            {
                run.Wait(1f);
                // A refetch moves Updated to about now, well over a minute past at; if Updated is
                // not more than a minute past at, no fetch was made.
                Assert.Equal(fetched, WeatherService.Instance.Updated > at.AddMinutes(1));
                Assert.True(WeatherService.Instance.HasData);
            }
        }

        /// <summary>A member chats until the daily limit (429), and is not shown the paywall.</summary>
        [Fact]
        public void AMemberChatsUntilTheDailyLimit()
        {
            // A limit of 1 lets the first line through and refuses the second with 429.
            server.Post("/test/limits", "{\"daily\":1}");
            using var run = Boot();
            Subscribe(run, true);
            run.Do("click 开始");
            Say(run, "明天我们一起去看星星吧", "你在做什么呢，我有点想你");
            var said = Log();
            Assert.Contains("chat: 明天你们一起去看星星吧……嗯，我听着呢，然后呢？", said);
            Assert.EndsWith("system: （今天聊得太多啦，明天再来找她聊吧。）", said);
            Assert.Equal("今天的聊天次数用完了", Get<IAiChat>().Notice);
            // Reaching the limit keeps the membership and shows no paywall; the footer still reads
            // 会员.
            Assert.True(Get<IAiChat>().Subscribed);
            Assert.False(Get<IAiChat>().Paywall);
            Assert.Contains(".foot-note \"会员\"", run.Do("dump"));
        }
    }
}
