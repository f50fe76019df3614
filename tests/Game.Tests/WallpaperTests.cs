/*
 * Runs the desktop wallpaper helper on an Xvfb screen and the phone wallpaper app inside a game
 * run, and checks what passes between them: the autostart registry value, the pending.txt import
 * handoff, the pc.json config, the page URL and the mouse messages. WallpaperScreen starts one
 * Xvfb display shared by the class. Each WallpaperTests instance points HOME and DISPLAY at a
 * fresh folder and that display so child processes inherit them, and Dispose kills the helpers and
 * restores both variables. FakeBrowser registers a shell script as the browser and serves a
 * DevTools listener whose socket messages Messages and Cdp search. Until polls a probe until it
 * returns non-null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Game.Contracts;
using Game.Core;
using Game.Presentation;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>One X screen (an odd size) for the wallpaper tests: the helper's desktop.</summary>
    public sealed class WallpaperScreen : IDisposable
    {
        /// <summary>
        /// Odd sizes that must reach the browser's --window-size and the page's monitor list
        /// unchanged.
        /// </summary>
        public const int W = 1279, H = 719;
        public readonly string Display;
        readonly Process xvfb;

        public WallpaperScreen()
        {
            // -displayfd 1 makes Xvfb pick a free display number and print it on stdout, read here
            // as the display name.
            xvfb = Process.Start(new ProcessStartInfo("Xvfb", $"-displayfd 1 -screen 0 {W}x{H}x24 -nolisten tcp")
                { UseShellExecute = false, RedirectStandardOutput = true });
            var number = xvfb.StandardOutput.ReadLineAsync();
            // The fixture fails if no number arrives within 10 s.
            Assert.True(number.Wait(10000), "Xvfb did not start");
            Display = ":" + number.Result.Trim();
        }

        /// <summary>
        /// Errors are ignored so disposal never throws.
        /// </summary>
        public void Dispose() { try { xvfb.Kill(); xvfb.WaitForExit(2000); } catch { } }
    }

    /// <summary>The live wallpaper: the desktop helper (ElviZa, run under Mono as the game runs it) and the
    /// phone app 动态壁纸 (Game.Presentation). Each test has its own HOME (Mono's registry, the browser profile).</summary>
    public sealed class WallpaperTests : IClassFixture<WallpaperScreen>, IDisposable
    {
        static readonly string Pc = Path.Combine(AppContext.BaseDirectory, "StreamingAssets", "Wallpapers", "pc");
        static readonly string Exe = Path.Combine(Pc, "PrivatoWallpaper.exe");
        /// <summary>
        /// PNG bytes written as test images; copies are compared byte for byte.
        /// </summary>
        static readonly byte[] Png = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

        /// <summary>
        /// A fresh HOME per test holds Mono's registry files, the config and the browser script.
        /// </summary>
        readonly string home = GameRun.NewFolder();
        readonly string oldHome = Environment.GetEnvironmentVariable("HOME"), oldDisplay = Environment.GetEnvironmentVariable("DISPLAY");
        /// <summary>
        /// Helper ids running before the test; the applied-wallpaper test requires none, since the
        /// game starts the helper only when none runs.
        /// </summary>
        readonly HashSet<int> before = Process.GetProcessesByName("PrivatoWallpaper").Select(p => p.Id).ToHashSet();
        readonly List<Process> started = new List<Process>();
        /// <summary>
        /// Socket messages recorded by the listener thread; reads and writes take a lock on the
        /// list.
        /// </summary>
        readonly List<string> cdp = new List<string>();
        HttpListener devtools;

        public WallpaperTests(WallpaperScreen screen)
        {
            // Children (the helper, and what the game starts) get this screen and this HOME.
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("DISPLAY", screen.Display);
            // The Run key's folder exists before any test starts the helper.
            Directory.CreateDirectory(RegKey("run"));
        }

        public void Dispose()
        {
            // Kills processes started here and any helper whose parent is this process, including
            // those the game launched; Kill(true) takes their children too.
            foreach (var p in started.Concat(Helpers())) try { p.Kill(true); } catch { }
            try { devtools?.Close(); } catch { }
            Environment.SetEnvironmentVariable("HOME", oldHome);
            Environment.SetEnvironmentVariable("DISPLAY", oldDisplay);
            // Open switches to zh-CN, so the language is set back to automatic.
            Loc.SetLanguage("auto");
        }

        // ------------------------------------------------------------ jobs

        [Fact]
        public void AutostartOnWritesTheRunValueAndOffRemovesIt()
        {
            var cfg = Path.Combine(home, "pc.json");
            var values = Path.Combine(RegKey("run"), "values.xml");
            // In autostart mode the helper writes the value and exits, within 20 s.
            Assert.True(Helper($"--autostart on \"{cfg}\"").WaitForExit(20000));
            // Mono keeps each registry value as a value element in the key's values.xml; exactly
            // one must carry this name.
            var run = XDocument.Load(values).Root.Elements("value").Single(v => (string)v.Attribute("name") == "ElviZaWallpaper");
            // The value starts the Mono build of the helper with the config path, both quoted.
            Assert.Equal($"\"{Path.Combine(Pc, "PrivatoWallpaper.mono.exe")}\" \"{cfg}\"", run.Value);

            Assert.True(Helper("--autostart off").WaitForExit(20000));
            // Off passes when values.xml is gone or no longer holds the value.
            Assert.False(File.Exists(values) && XDocument.Load(values).Root.Elements("value").Any(v => (string)v.Attribute("name") == "ElviZaWallpaper"));
        }

        [Fact]
        public void PickedFileIsHandedOverInPendingAndTheAppImportsIt()
        {
            // A space in the file name checks that the label keeps it.
            var src = Path.Combine(home, "sea 1.png");
            File.WriteAllBytes(src, Png);
            using var run = Open();
            run.Do("click 导入图片 / 视频 / 壁纸包");
            // The app starts the helper as a child of this process, which Helpers finds.
            var helper = Until(() => Helpers().FirstOrDefault());
            Assert.NotNull(helper);
            // Waits for the helper's dialog window, titled 导入壁纸, among the root window's children.
            Assert.NotNull(Until(() => Tool("xwininfo", "-root", "-children").Contains("\"导入壁纸\"") ? "" : null));
            // Half a second for the dialog to take focus before xdotool types the path and Return
            // accepts it.
            Thread.Sleep(500);
            Tool("xdotool", "type", "--delay", "10", src);
            Tool("xdotool", "key", "Return");
            Assert.True(helper.WaitForExit(20000));

            var user = Path.Combine(run.Data, "wallpaper", "user");
            // One tab-separated line: the copy's name, import_ plus digits with the source
            // extension, then the source name without extension as the label.
            var line = File.ReadAllText(Path.Combine(user, "pending.txt"));
            Assert.Matches(@"^import_\d+\.png\tsea 1\n$", line);
            // The copy is byte-identical to the source.
            Assert.Equal(Png, File.ReadAllBytes(Path.Combine(user, line.Split('\t')[0])));

            run.Wait(1.5f);                                    // the app polls pending.txt once a second
            // After import pending.txt is gone, the pack has id u1 and its label shows on a card.
            Assert.False(File.Exists(Path.Combine(user, "pending.txt")));
            Assert.Contains("{\"id\":\"u1\",\"label\":\"sea 1\",\"file\":\"user/u1.png\"", File.ReadAllText(Path.Combine(user, "list.json")));
            Assert.Contains(".pw-card-label .no-loc \"sea 1\"", run.Do("dump"));
        }

        [Fact]
        public void AppliedWallpaperRunsTheHelperOnThePageAndStopQuitsIt()
        {
            Assert.Empty(before);                              // the game starts the helper only when none runs
            var args = FakeBrowser();
            var data = GameRun.NewFolder();
            var user = Directory.CreateDirectory(Path.Combine(data, "wallpaper", "user")).FullName;
            File.WriteAllBytes(Path.Combine(user, "u1.png"), Png);
            File.WriteAllBytes(Path.Combine(user, "u2.png"), Png);
            // Two packs already listed, with next 3, so no import is involved.
            File.WriteAllText(Path.Combine(user, "list.json"), "{\"items\":[{\"id\":\"u1\",\"label\":\"海边\",\"file\":\"user/u1.png\"}," +
                "{\"id\":\"u2\",\"label\":\"山坡\",\"file\":\"user/u2.png\"}],\"next\":3}");
            var pc = Path.Combine(data, "wallpaper", "pc.json");
            using var run = Open(data);

            // Picks the first pack, then applies it to the desktop.
            run.Do("click 海边", "click 设为电脑壁纸");
            var cfg = File.ReadAllText(pc);
            // The config records an image with motion on and u1.png as a file URI.
            Assert.Contains($"\"type\":\"image\",\"motion\":true,\"src\":\"{new Uri(Path.Combine(user, "u1.png")).AbsoluteUri}\"", cfg);
            var helper = Until(() => Helpers().FirstOrDefault());
            Assert.NotNull(helper);
            // The script writes args.tmp and renames it to args.txt, so the file is read only once
            // complete.
            var argv = Until(() => File.Exists(args) && File.ReadAllText(args).Contains("--window-size") ? File.ReadAllLines(args) : null);
            // The window spans the whole Xvfb screen.
            Assert.Contains($"--window-size={WallpaperScreen.W},{WallpaperScreen.H}", argv);
            // Port 0 lets the browser choose; the script reports the listener's port through
            // DevToolsActivePort instead.
            Assert.Contains("--remote-debugging-port=0", argv);
            // --app= carries the page URL, whose ?c= config AssertPage checks against pc.json.
            AssertPage(cfg, argv.Single(a => a.StartsWith("--app=")).Substring(6));

            run.Do("click 山坡");                              // a new choice navigates the page
            // The new choice reaches the open page as a Page.navigate call on the DevTools socket.
            var navigate = Until(() => Cdp("Page.navigate"));
            AssertPage(File.ReadAllText(pc), JsonNode.Parse(navigate)["params"]["url"].GetValue<string>());

            run.Wait(0.1f);                                    // the app shows the stop button once applied
            run.Do("click 停止电脑动态壁纸");
            // Stop writes only enabled false.
            Assert.Equal("{\"enabled\":false}", File.ReadAllText(pc));
            Assert.True(helper.WaitForExit(20000));
            // On stopping, the helper exits and sends Browser.close over the socket.
            Assert.NotNull(Cdp("Browser.close"));
            Assert.True(Helper($"\"{pc}\"").WaitForExit(20000));   // started again, as at sign-in, on the stopped config: it quits
        }

        [Fact]
        public void PhonePreviewFilmsHerThroughTheRig()
        {
            using var run = Open();
            // Time for the rig to render its first frames.
            run.Wait(0.6f);
            var rig = GameObject.Find("[WallpaperRig]").GetComponent<WallpaperRig>();
            Assert.True(rig.Rendering);
            // The preview is 480×270.
            Assert.Equal((480, 270), (rig.Texture.width, rig.Texture.height));
            // The app's preview for the current wallpaper is the rig's render texture itself.
            Assert.Same(rig.Texture, LiveWallpaper.Instance.Preview(LiveWallpaper.Instance.Current, 1));
            var head = Registry<ICharacter>.First.Head.position - rig.transform.position;
            // The first character's head must lie within half the camera's field of view of the
            // rig's forward axis, so she is in frame.
            Assert.InRange(Vector3.Angle(rig.transform.forward, head), 0f, rig.Camera.fieldOfView / 2f);
            // The text shown while no picture exists must be absent.
            Assert.DoesNotContain("还没有画面", run.Do("dump"));

            run.Do("click .pf-iconbtn");                       // back: the app closes and the rig stops
            Assert.False(rig.Rendering);
        }

        // ------------------------------------------------------------ rules

        [Fact]
        public void DesktopMouseReachesThePageWithMovesCoalesced()
        {
            // Only the registered script and listener are needed; the args file is not read.
            FakeBrowser();
            var cfg = Path.Combine(home, "pc.json");
            // mouse true lets pointer input reach the page.
            File.WriteAllText(cfg, "{\"enabled\":true,\"mouse\":true,\"pause\":true,\"type\":\"web\",\"src\":\"file:///tmp/w/index.html\"}");
            // Started on the config directly, as at sign-in.
            Helper($"\"{cfg}\"");
            // connected is set when the helper opens its socket to the listener.
            Assert.True(Until(() => connected ? "" : null) != null, "the helper did not connect to the page");
            Thread.Sleep(300);
            // A starting point, with pauses around it so the helper sees it before the burst.
            Tool("xdotool", "mousemove", "100", "100");
            Thread.Sleep(200);
            // 30 moves and a click in one burst: the press must land where the pointer ended.
            Tool("xdotool", Enumerable.Range(1, 30).SelectMany(i => new[] { "mousemove", (100 + i * 10).ToString(), "200" })
                .Concat(new[] { "click", "1" }).ToArray());
            // Waits for the release, the last event; on timeout the failure shows every recorded
            // message.
            Assert.True(Until(() => Cdp("mouseReleased")) != null, string.Join("\n", Messages()));

            var mouse = Messages().Where(m => m.Contains("Input.dispatchMouseEvent")).Select(m => JsonNode.Parse(m)).ToList();
            var kinds = mouse.Select(m => m["params"]["type"].GetValue<string>()).ToList();
            // 31 moves were issued (the first plus 30); coalescing may merge them down to as few
            // as 2.
            Assert.InRange(kinds.Count(k => k == "mouseMoved"), 2, 31);
            int press = kinds.IndexOf("mousePressed");
            // The press follows directly on a move and only the release comes after it.
            Assert.Equal(new[] { "mouseMoved", "mousePressed", "mouseReleased" }, kinds.Skip(press - 1));
            // The last move is at 100 + 30 × 10 = 400, y 200; the final move, press and release
            // all carry that point.
            foreach (var m in mouse.Skip(press - 1))
                Assert.Equal((400.0, 200.0), (m["params"]["x"].GetValue<double>(), m["params"]["y"].GetValue<double>()));
            var ids = mouse.Select(m => m["id"].GetValue<int>()).ToList();
            // Message ids must come in ascending order.
            Assert.Equal(ids.OrderBy(i => i), ids);
        }

        [Fact]
        public void PendingLinesBecomeUserPacksOnce()
        {
            var data = GameRun.NewFolder();
            var user = Directory.CreateDirectory(Path.Combine(data, "wallpaper", "user")).FullName;
            File.WriteAllBytes(Path.Combine(user, "import_1.png"), Png);
            File.WriteAllBytes(Path.Combine(user, "import_2.MP4"), new byte[8]);
            File.WriteAllText(Path.Combine(user, "import_3.txt"), "");
            // Five lines: a png with a long label, an MP4 without a label, a blank line, a missing
            // file and a txt file.
            File.WriteAllText(Path.Combine(user, "pending.txt"),
                "import_1.png\ta label longer than fourteen\nimport_2.MP4\n\ngone.png\tx\nimport_3.txt\tnote\n");
            // The import runs as the game starts, with no app opened.
            using var run = new GameRun(data);

            Assert.False(File.Exists(Path.Combine(user, "pending.txt")));
            var list = JsonNode.Parse(File.ReadAllText(Path.Combine(user, "list.json")));
            // Two packs made, and next reads 3.
            Assert.Equal(3, list["next"].GetValue<int>());
            var items = list["items"].AsArray().Select(i => (i["id"].GetValue<string>(), i["label"].GetValue<string>(),
                i["file"].GetValue<string>(), i["video"].GetValue<bool>())).ToList();
            // Labels are cut to 14 characters ("a label longer"), a missing label falls back to
            // the file name without extension, and the extension is lowercased in the new name.
            Assert.Equal(new[] { ("u1", "a label longer", "user/u1.png", false), ("u2", "import_2", "user/u2.mp4", true) }, items);
            // Files are moved: u2.mp4 exists and import_1.png is gone.
            Assert.True(File.Exists(Path.Combine(user, "u2.mp4")) && !File.Exists(Path.Combine(user, "import_1.png")));
            Assert.True(File.Exists(Path.Combine(user, "import_3.txt")));   // not an image, video or pack: left alone
            // The last imported pack becomes the selection.
            Assert.Equal("u2", LiveWallpaper.Instance.Selected);
            Assert.Equal(new[] { "u1", "u2" }, LiveWallpaper.Instance.Mine.Select(p => p.id));
        }

        // ------------------------------------------------------------ helpers

        static GameRun Open(string data = null)
        {
            var run = new GameRun(data);
            // Clicks go by visible text, so the language is set to zh-CN first.
            Loc.SetLanguage("zh-CN");
            run.Wait(0.1f);
            run.Do("click 开始", "key P", "wait 0.5", "click 动态壁纸");
            return run;
        }

        /// <summary>
        /// A key's folder in Mono's file-based registry under this test's HOME.
        /// </summary>
        string RegKey(string key) => Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", key);

        Process Helper(string args)
        {
            // The helper runs from its own folder.
            var p = Process.Start(new ProcessStartInfo(Exe, args) { UseShellExecute = false, WorkingDirectory = Pc });
            // Recorded so Dispose kills it.
            started.Add(p);
            return p;
        }

        /// <summary>Helpers this test process started (itself or through the game).</summary>
        static IEnumerable<Process> Helpers() => Process.GetProcessesByName("PrivatoWallpaper").Where(p =>
        {
            // In /proc/<pid>/stat the command name sits in parentheses and may hold spaces, so
            // parsing starts two characters after the last ')': field 0 is the state and field 1
            // the parent id; unreadable or vanished processes are skipped.
            try { var stat = File.ReadAllText($"/proc/{p.Id}/stat"); return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]) == Environment.ProcessId; }
            catch { return false; }
        });

        static string Tool(string file, params string[] args)
        {
            var psi = new ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardOutput = true };
            psi.Environment["LANG"] = "C.UTF-8";                // xwininfo prints window titles in a UTF-8 locale only
            // ArgumentList passes each argument whole, so paths with spaces survive.
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var q = Process.Start(psi);
            // Output is read to the end before waiting, so the child cannot block on a full pipe.
            var output = q.StandardOutput.ReadToEnd();
            Assert.True(q.WaitForExit(10000), file + " hung");
            return output;
        }

        static T Until<T>(Func<T> probe, int ms = 20000) where T : class
        {
            var clock = Stopwatch.StartNew();
            for (T v; clock.ElapsedMilliseconds < ms; Thread.Sleep(50))
                if ((v = probe()) != null) return v;
            // One final try at the deadline; null means the probe never succeeded.
            return probe();
        }

        /// <summary>The page's config (?c=) is the helper's config less "enabled", plus the monitors relative to
        /// the desktop: here the one Xvfb screen.</summary>
        static void AssertPage(string config, string url)
        {
            Assert.StartsWith(new Uri(Path.Combine(Pc, "host.html")).AbsoluteUri + "?c=", url);
            var want = JsonNode.Parse(config).AsObject();
            want.Remove("enabled");
            want["mons"] = JsonNode.Parse($"[{{\"x\":0,\"y\":0,\"w\":{WallpaperScreen.W},\"h\":{WallpaperScreen.H}}}]");
            // The config follows ?c= URL-encoded.
            var got = JsonNode.Parse(Uri.UnescapeDataString(url.Substring(url.IndexOf("?c=") + 3)));
            Assert.True(JsonNode.DeepEquals(want, got), got.ToJsonString());
        }

        // ------------------------------------------------------------ a stand-in browser

        volatile bool connected;

        /// <summary>Registers a browser (App Paths\chrome.exe) that writes its arguments to a file, reports
        /// the DevTools port of a listener here and waits; the listener lists one file: page and records
        /// what the helper sends on its socket. Returns the arguments file.</summary>
        string FakeBrowser()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            // Binds port 0 to learn a free loopback port, then releases it for the HttpListener.
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            devtools = new HttpListener();
            devtools.Prefixes.Add($"http://127.0.0.1:{port}/");
            devtools.Start();
            Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        var ctx = await devtools.GetContextAsync();
                        if (!ctx.Request.IsWebSocketRequest)
                        {
                            // Plain HTTP requests get a one-page target list whose socket URL
                            // points back at this listener.
                            ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes("[{\"type\":\"page\",\"url\":\"file:///x/host.html\"," +
                                $"\"webSocketDebuggerUrl\":\"ws://127.0.0.1:{port}/devtools/page/1\"}}]"));
                            ctx.Response.Close();
                            continue;
                        }
                        var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
                        connected = true;
                        var buf = new byte[65536];
                        // Each socket is read until it closes, and each receive is stored as one
                        // message, up to 64 KiB.
                        for (WebSocketReceiveResult r; ws.State == WebSocketState.Open && (r = await ws.ReceiveAsync(buf, default)).MessageType != WebSocketMessageType.Close;)
                            lock (cdp) cdp.Add(Encoding.UTF8.GetString(buf, 0, r.Count));
                    }
                }
                catch { }                                      // the listener closed
            });
            var script = Path.Combine(home, "browser.sh");
            // The script finds --user-data-dir, writes the port to DevToolsActivePort there,
            // writes its arguments to args.tmp and renames it, then sleeps so the process stays
            // alive.
            File.WriteAllText(script, "#!/bin/sh\nfor a in \"$@\"; do case \"$a\" in --user-data-dir=*) d=${a#--user-data-dir=};; esac; done\n" +
                $"printf '{port}\\n/devtools/browser/x\\n' > \"$d/DevToolsActivePort\"\nprintf '%s\\n' \"$@\" > \"$HOME/args.tmp\"\n" +
                "mv \"$HOME/args.tmp\" \"$HOME/args.txt\"\nexec sleep 600\n");
            Tool("chmod", "755", script);
            Directory.CreateDirectory(RegKey("app paths/chrome.exe"));
            // Registers the script as the App Paths key's default value.
            File.WriteAllText(Path.Combine(RegKey("app paths/chrome.exe"), "values.xml"),
                $"<values>\n<value name=\"\"\ntype=\"string\">{script}</value>\n</values>\n");
            return Path.Combine(home, "args.txt");
        }

        /// <summary>
        /// A copy taken under the lock, so callers can iterate while the listener thread adds.
        /// </summary>
        List<string> Messages() { lock (cdp) return cdp.ToList(); }

        /// <summary>
        /// First recorded message containing the text, matched against method names or event types
        /// alike.
        /// </summary>
        string Cdp(string method) => Messages().FirstOrDefault(m => m.Contains(method));
    }
}
