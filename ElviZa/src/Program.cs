/*
 * Runs an animated desktop wallpaper by opening a local host.html page in an Edge or Chrome app
 * window, re-parenting that window under the desktop WorkerW returned by Native, and driving the
 * page over the Chrome DevTools Protocol. Main handles the --autostart and --pick modes, then
 * starts one WallpaperApp guarded by a named mutex. WallpaperApp does its work from a 500 ms
 * timer: it reloads the JSON config when the file watcher schedules it, relaunches the browser
 * after it exits, re-attaches its window and shows or hides it. A low-level mouse hook turns
 * desktop moves and left clicks into page coordinates and hands them to Cdp, whose background
 * threads write queued messages to one WebSocket.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ElviZa {
  internal static class Program {
    /// <summary>
    /// Copies the chosen file into dir as import_&lt;ticks&gt;&lt;ext&gt; and appends the new name,
    /// a tab and the original base name to pending.txt as UTF-8 without BOM. Tabs in the original
    /// name become spaces, so each line keeps two tab-separated fields. Picking Sea.MP4 stores
    /// import_&lt;ticks&gt;.mp4 and writes that name, a tab and Sea. Cancelling leaves dir
    /// untouched.
    /// </summary>
    static void Pick(string dir) {
      Application.EnableVisualStyles();
      using (var d = new OpenFileDialog {
        Title = "导入壁纸",
        Filter = "图片、视频或壁纸包|*.jpg;*.jpeg;*.png;*.webp;*.mp4;*.webm;*.mov;*.m4v;*.zip|所有文件|*.*"
      }) {
        if (d.ShowDialog() != DialogResult.OK) return;
        Directory.CreateDirectory(dir);
        var ext = Path.GetExtension(d.FileName).ToLowerInvariant();
        var name = "import_" + DateTime.Now.Ticks + ext;
        File.Copy(d.FileName, Path.Combine(dir, name), true);
        File.AppendAllText(Path.Combine(dir, "pending.txt"), name + "\t" +
          Path.GetFileNameWithoutExtension(d.FileName).Replace('\t', ' ') + "\n", new UTF8Encoding(false));
      }
    }

    [STAThread]
    static void Main(string[] args) {
      var exe = Application.ExecutablePath;
      // "--autostart on <config>" writes a Run value that relaunches this exe with the config path
      // quoted. Any other second argument, or "on" without a path, deletes the value, and a
      // missing value is not an error. Either way the process exits without showing a wallpaper.
      if (args.Length >= 2 && args[0] == "--autostart") {
        using (var k = Registry.CurrentUser.OpenSubKey(
          @"Software\Microsoft\Windows\CurrentVersion\Run", true)) {
          if (args[1] == "on" && args.Length >= 3)
            k.SetValue("ElviZaWallpaper", "\"" + exe + "\" \"" + args[2] + "\"");
          else k.DeleteValue("ElviZaWallpaper", false);
        }
        return;
      }
      if (args.Length >= 2 && args[0] == "--pick") { Pick(args[1]); return; }
      // Without arguments there is no config path, so nothing starts.
      if (args.Length < 1) return;
      Native.SetDpiAware();

      bool first;
      // Only the instance that creates the mutex runs; later launches return at once. The using
      // block holds the mutex until Application.Run returns.
      using (var once = new Mutex(true, "ElviZa.Wallpaper", out first)) {
        if (!first) return;
        Application.EnableVisualStyles();
        Application.Run(new WallpaperApp(args[0]));
      }
    }
  }

  /// <summary>
  /// Owns the tray icon, config watcher, poll timer, mouse hook and browser process. cdp is
  /// assigned from the task started in Launch and read by the timer, the menu and the hook.
  /// </summary>
  internal sealed class WallpaperApp : ApplicationContext {
    readonly string configPath, hostPath, userData;
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    readonly NotifyIcon tray;
    readonly System.Windows.Forms.Timer timer;
    /// <summary>
    /// Zero in either handle means "find it again on the next tick".
    /// </summary>
    IntPtr hwnd = IntPtr.Zero, workerw = IntPtr.Zero;
    Process edge;
    Cdp cdp;
    Dictionary<string, object> cfg;
    bool mouse = true, autoPause = true, userPaused;
    /// <summary>
    /// Mirrors the last ShowWindow call, so UpdateVisibility only calls it on a change.
    /// </summary>
    bool hidden;
    /// <summary>
    /// The MinValue start makes sure the first move is always sent.
    /// </summary>
    int lastX = int.MinValue, lastY;
    string currentUrl = "";
    Native.RECT area;
    FileSystemWatcher watcher;
    /// <summary>
    /// MaxValue means no reload is pending. Watcher events push it 400 ms ahead, so a burst of
    /// saves collapses into one Reload on a later tick.
    /// </summary>
    DateTime reloadAt = DateTime.MaxValue;
    /// <summary>
    /// The delegate is kept in a field so the garbage collector cannot free it while Windows still
    /// holds the hook pointer.
    /// </summary>
    Native.HookProc hookProc;
    IntPtr hook = IntPtr.Zero;
    double dpr = 1.0;
    MenuItem pauseItem;

    public WallpaperApp(string config) {
      configPath = Path.GetFullPath(config);
      hostPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "host.html");
      userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ElviZa", "WallpaperEdge");

      tray = new NotifyIcon {
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application,
        Text = "ElviZa 动态壁纸",
        Visible = true
      };
      pauseItem = new MenuItem("暂停", (s, e) => {
        userPaused = !userPaused;
        pauseItem.Text = userPaused ? "继续" : "暂停";
        UpdateVisibility();
      });
      tray.ContextMenu = new ContextMenu(new[] {
        pauseItem,
        new MenuItem("退出", (s, e) => Quit())
      });

      // The watcher runs its handlers on pool threads. They only write reloadAt, and the actual
      // reload happens in Tick on the UI thread.
      watcher = new FileSystemWatcher(Path.GetDirectoryName(configPath), Path.GetFileName(configPath)) {
        NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
      };
      watcher.Changed += (s, e) => reloadAt = DateTime.Now.AddMilliseconds(400);
      watcher.Created += (s, e) => reloadAt = DateTime.Now.AddMilliseconds(400);
      watcher.Renamed += (s, e) => reloadAt = DateTime.Now.AddMilliseconds(400);
      watcher.EnableRaisingEvents = true;

      timer = new System.Windows.Forms.Timer { Interval = 500 };
      timer.Tick += (s, e) => Tick();
      timer.Start();

      hookProc = MouseHook;
      hook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, hookProc,
        Native.GetModuleHandle(null), 0);

      // The first load runs on the first tick, once Application.Run is listening for ExitThread.
      reloadAt = DateTime.MinValue;
    }

    // ---- configuration ----------------------------------------------------

    void Reload() {
      // This is cleared first so a file that fails to parse is not retried on every tick; the old
      // cfg stays in use until the next file event.
      reloadAt = DateTime.MaxValue;
      try {
        cfg = json.Deserialize<Dictionary<string, object>>(
          File.ReadAllText(configPath, Encoding.UTF8));
      } catch (Exception ex) { Log("config: " + ex.Message); return; }

      // Only an explicit false quits; a missing or non-boolean value counts as true.
      if (!Bool("enabled", true)) { Quit(); return; }
      mouse = Bool("mouse", true);
      autoPause = Bool("pause", true);

      // Attach refreshes area before HostUrl reads it.
      Attach();
      var url = HostUrl();
      if (url == null) return;

      // A missing or exited browser gets a fresh launch with the URL. A running one is only
      // navigated when the URL changed and CDP is connected.
      if (edge == null || edge.HasExited) {
        Launch(url);
      } else if (url != currentUrl && cdp != null) {
        cdp.Send("Page.navigate", "{\"url\":" + json.Serialize(url) + "}");
        currentUrl = url;
      }
    }

    /// <summary>
    /// Returns d when there is no config, the key is absent, or the value is not a JSON boolean, so
    /// "true" as a string or 1 keeps the default.
    /// </summary>
    bool Bool(string k, bool d) {
      object v;
      if (cfg == null || !cfg.TryGetValue(k, out v) || !(v is bool)) return d;
      return (bool)v;
    }

    // Monitor rectangles are passed to the page in the URL query; they are relative to the
    // Edge window's own client origin, which is the upper-left of `area`.
    string HostUrl() {
      // Returns null while area has no width, which is the case until a WorkerW rectangle has been
      // read.
      if (area.Right - area.Left <= 0) return null;
      var mons = new List<Dictionary<string, object>>();
      foreach (var s in Screen.AllScreens) {
        // Suppose monitors start at x -1920 and 0 and area.Left is -1920: the page receives x 0
        // and x 1920.
        mons.Add(new Dictionary<string, object> { { "x", s.Bounds.Left - area.Left },
          { "y", s.Bounds.Top - area.Top }, { "w", s.Bounds.Width }, { "h", s.Bounds.Height } });
      }
      var pageCfg = new Dictionary<string, object>();
      // Every config key except enabled is passed through, and mons is added. The whole object is
      // JSON-escaped into the query parameter c.
      foreach (var kv in cfg) if (kv.Key != "enabled") pageCfg[kv.Key] = kv.Value;
      pageCfg["mons"] = mons;
      return new Uri(hostPath).AbsoluteUri + "?c=" + Uri.EscapeDataString(json.Serialize(pageCfg));
    }

    // ---- Edge -------------------------------------------------------------

    static string FindBrowser() {
      // Registry first: the App Paths key is what the shell itself uses to resolve the browser.
      foreach (var exe in new[] { "msedge.exe", "chrome.exe" }) {
        // Checks msedge before chrome, and HKLM before HKCU for each. The default value may be
        // quoted, so quotes are trimmed before the existence check.
        foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser }) {
          using (var k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe)) {
            var p = k == null ? null : k.GetValue(null) as string;
            if (!string.IsNullOrEmpty(p) && File.Exists(p.Trim('"'))) return p.Trim('"');
          }
        }
      }
      // Falls back to the fixed Edge install folders. A null result makes Launch show a balloon
      // and give up.
      foreach (var p in new[] {
        Environment.ExpandEnvironmentVariables(@"%ProgramFiles(x86)%\Microsoft\Edge\Application\msedge.exe"),
        Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\Microsoft\Edge\Application\msedge.exe") })
        if (File.Exists(p)) return p;
      return null;
    }

    void Launch(string url) {
      var exe = FindBrowser();
      if (exe == null) {
        tray.ShowBalloonTip(5000, "动态壁纸", "没找到 Microsoft Edge，电脑动态壁纸需要它。",
          ToolTipIcon.Warning);
        return;
      }
      Directory.CreateDirectory(userData);
      var portFile = Path.Combine(userData, "DevToolsActivePort");
      // The stale port file is removed so the poll below cannot read a port from an earlier
      // browser run.
      try { if (File.Exists(portFile)) File.Delete(portFile); } catch { }
      // The window covers the whole area but starts far off-screen, and stays there until Tick
      // re-parents it.
      int w = area.Right - area.Left, h = area.Bottom - area.Top;
      // With port 0 the browser picks a free port and writes it to DevToolsActivePort in the
      // user-data-dir. The polling task reads that file.
      var args = "--app=\"" + url + "\" --user-data-dir=\"" + userData + "\" " +
        "--remote-debugging-port=0 --remote-allow-origins=* " +
        "--no-first-run --no-default-browser-check --autoplay-policy=no-user-gesture-required " +
        "--mute-audio --hide-crash-restore-bubble --disable-session-crashed-bubble " +
        "--allow-file-access-from-files " +
        "--disable-features=CalculateNativeWinOcclusion,msEdgeSidebarV2,Translate,msImplicitSignin " +
        "--disable-backgrounding-occluded-windows --window-position=-32000,-32000 " +
        "--window-size=" + w + "," + h;
      edge = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false });
      // Recording the URL here stops Reload from navigating to the page just launched. Clearing
      // hwnd makes Tick look for the new window.
      currentUrl = url;
      hwnd = IntPtr.Zero;

      // Polls up to 100 times, 150 ms apart, which is about 15 s. Each pass reads the first line
      // as the port and lists targets, then connects to the first page whose URL starts with
      // file:. A half-written file or a server that is not ready yet just throws, and the next
      // pass tries again.
      Task.Run(() => {
        // Edge writes this file with its actual port once the browser process is ready.
        for (int i = 0; i < 100; i++) {
          Thread.Sleep(150);
          try {
            if (!File.Exists(portFile)) continue;
            var lines = File.ReadAllLines(portFile);
            var port = lines[0].Trim();
            var wc = new WebClient();
            var list = json.Deserialize<object[]>(wc.DownloadString(
              "http://127.0.0.1:" + port + "/json/list"));
            foreach (Dictionary<string, object> l in list) {
              if ((string)l["type"] == "page" && ((string)l["url"]).StartsWith("file:")) {
                cdp = new Cdp((string)l["webSocketDebuggerUrl"]);
                return;
              }
            }
          } catch { }
        }
        Log("no devtools port");
      });
    }

    // ---- desktop attachment ----------------------------------------------

    void Attach() {
      // If no WorkerW is found, area keeps its previous value.
      workerw = Native.FindDesktopWorkerW();
      if (workerw == IntPtr.Zero) return;
      Native.GetWindowRect(workerw, out area);
    }

    /// <summary>
    /// The order matters: a pending reload runs first, then exit detection, then window lookup,
    /// then re-parenting, then visibility.
    /// </summary>
    void Tick() {
      if (DateTime.Now >= reloadAt) Reload();
      if (edge == null) return;
      if (edge.HasExited) {
        edge = null; cdp = null; hwnd = IntPtr.Zero;
        // With edge cleared, the reload two seconds later goes to Launch and starts a new browser.
        reloadAt = DateTime.Now.AddSeconds(2);
        return;
      }
      if (hwnd == IntPtr.Zero || !Native.IsWindow(hwnd)) {
        hwnd = Native.FindWindowByTitle("Chrome_WidgetWin_1", "GardaNexHost");
        if (hwnd == IntPtr.Zero) return;
        workerw = IntPtr.Zero;            // the Edge window was recreated: re-parent it
      }
      // Re-parenting is redone whenever the WorkerW is gone or the browser window is no longer its
      // child.
      if (workerw == IntPtr.Zero || !Native.IsWindow(workerw) ||
          Native.GetParent(hwnd) != workerw) {
        Attach();
        if (workerw == IntPtr.Zero) return;
        int s = Native.GetWindowLong(hwnd, Native.GWL_STYLE);
        // drop popup, caption, thick frame, minimize and maximize boxes; become a child
        s = (s & 0x7F38FFFF) | Native.WS_CHILD;
        Native.SetWindowLong(hwnd, Native.GWL_STYLE, s);
        int ex = Native.GetWindowLong(hwnd, Native.GWL_EXSTYLE);
        Native.SetWindowLong(hwnd, Native.GWL_EXSTYLE, ex & ~Native.WS_EX_APPWINDOW | 0x80);
        Native.SetParent(hwnd, workerw);
        // SWP_NOZORDER | SWP_FRAMECHANGED | SWP_SHOWWINDOW
        Native.SetWindowPos(hwnd, IntPtr.Zero, 0, 0, area.Right - area.Left, area.Bottom - area.Top,
          0x0004 | 0x0020 | 0x0040);
        // At 144 DPI this gives dpr 1.5.
        dpr = Native.DpiOf(hwnd) / 96.0;
        // SWP_SHOWWINDOW has just shown the window, so hidden is reset to match.
        hidden = false;
        // The monitor layout may have changed, so the URL is rebuilt and the page navigated when
        // it differs.
        var url = HostUrl();
        if (url != null && url != currentUrl && cdp != null) {
          cdp.Send("Page.navigate", "{\"url\":" + json.Serialize(url) + "}");
          currentUrl = url;
        }
      }
      UpdateVisibility();
    }

    void UpdateVisibility() {
      if (hwnd == IntPtr.Zero) return;
      // A manual pause always hides the window. Auto-pause hides it only while
      // Native.AllMonitorsCovered reports true.
      bool want = userPaused || (autoPause && Native.AllMonitorsCovered(hwnd));
      if (want == hidden) return;
      hidden = want;
      Native.ShowWindow(hwnd, want ? 0 : 5);   // SW_HIDE : SW_SHOW
    }

    // ---- mouse ------------------------------------------------------------

    IntPtr MouseHook(int code, IntPtr wParam, IntPtr lParam) {
      try {
        if (code >= 0 && mouse && cdp != null && !hidden) {
          var ms = (Native.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.MSLLHOOKSTRUCT));
          int msg = wParam.ToInt32();
          if (Native.IsDesktopAt(ms.x, ms.y, hwnd)) {
            // CSS pixels in the page = position on the desktop in physical pixels, normalised to
            // the Edge window origin, divided by its device scale factor.
            double x = (ms.x - area.Left) / dpr, y = (ms.y - area.Top) / dpr;
            // Right button, wheel and other messages are ignored.
            string type = msg == Native.WM_MOUSEMOVE ? "mouseMoved" :
                          msg == Native.WM_LBUTTONDOWN ? "mousePressed" :
                          msg == Native.WM_LBUTTONUP ? "mouseReleased" : null;
            if (type != null) {
              // Repeated moves to the same point are skipped; presses and releases are always sent
              // and also update the last position.
              if (type != "mouseMoved" || ms.x != lastX || ms.y != lastY) {
                lastX = ms.x; lastY = ms.y;
                cdp.SendMouse(type, x, y, type == "mouseMoved" ? "none" : "left");
              }
            }
          }
        }
      } catch { }
      return Native.CallNextHookEx(hook, code, wParam, lParam);
    }

    /// <summary>
    /// Stopping the timer first prevents a reload or relaunch during shutdown. Browser.close is
    /// only queued, and the sender thread can deliver it while WaitForExit waits up to 1.5 s before
    /// the kill. ExitThread ends Application.Run, which lets Main release the mutex.
    /// </summary>
    void Quit() {
      timer.Stop();
      if (hook != IntPtr.Zero) { Native.UnhookWindowsHookEx(hook); hook = IntPtr.Zero; }
      try { if (cdp != null) cdp.Send("Browser.close", "{}"); } catch { }
      try {
        if (edge != null && !edge.HasExited && !edge.WaitForExit(1500)) edge.Kill();
      } catch { }
      tray.Visible = false;
      Native.RefreshDesktop();
      ExitThread();
    }

    /// <summary>
    /// Appends a timestamped line to pc_log.txt beside the config; failures are ignored.
    /// </summary>
    void Log(string s) {
      try { File.AppendAllText(Path.Combine(
        Path.GetDirectoryName(configPath), "pc_log.txt"),
        DateTime.Now.ToString("HH:mm:ss ") + s + "\r\n"); } catch { }
    }
  }

  // Minimal Chrome DevTools connection, funnelling through one queue so a
  // slow consumer can never block a low-level mouse hook callback.
  internal sealed class Cdp {
    readonly ClientWebSocket ws = new ClientWebSocket();
    readonly object gate = new object();
    readonly Queue<string> queue = new Queue<string>();
    readonly AutoResetEvent signal = new AutoResetEvent(false);
    /// <summary>
    /// Incremented only under gate: Send and SendMouse lock it, and every call to Wrap happens
    /// inside a lock.
    /// </summary>
    int id;
    string pendingMove;      // a mouse-move being replaced by a newer one is simply dropped

    public Cdp(string url) {
      // A failed connect makes Wait throw out of the constructor, and the retry loop in Launch
      // catches it.
      ws.ConnectAsync(new Uri(url), System.Threading.CancellationToken.None).Wait(5000);
      var sender = new Thread(SendLoop) { IsBackground = true };
      sender.Start();
      var receiver = new Thread(ReceiveLoop) { IsBackground = true };
      receiver.Start();
    }

    /// <summary>
    /// paramsJson must already be valid JSON; it and method are inserted unescaped.
    /// </summary>
    public void Send(string method, string paramsJson) {
      lock (gate) queue.Enqueue("{\"id\":" + (++id) + ",\"method\":\"" + method +
        "\",\"params\":" + paramsJson + "}");
      signal.Set();
    }

    public void SendMouse(string type, double x, double y, string button) {
      // Invariant culture keeps '.' as the decimal point on any locale, and "0.#" keeps at most
      // one decimal, so 1280.0 becomes 1280 and 12.34 becomes 12.3.
      string p = "{\"type\":\"" + type + "\",\"x\":" +
        x.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) +
        ",\"y\":" + y.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) +
        ",\"button\":\"" + button + "\",\"clickCount\":" + (button == "none" ? 0 : 1) + "}";
      lock (gate) {
        if (type == "mouseMoved") pendingMove = p;    // latest position wins
        else {
          // A pending move is flushed before a press or release, so the page sees the pointer at
          // the click point before the click.
          if (pendingMove != null) { queue.Enqueue(Wrap(pendingMove)); pendingMove = null; }
          queue.Enqueue(Wrap(p));
        }
      }
      signal.Set();
    }

    string Wrap(string p) { return "{\"id\":" + (++id) +
      ",\"method\":\"Input.dispatchMouseEvent\",\"params\":" + p + "}"; }

    /// <summary>
    /// Wakes on the signal or every 100 ms. Each pass drains the queue before the pending move, and
    /// each send waits up to 2 s. A send error ends the thread.
    /// </summary>
    void SendLoop() {
      while (ws.State == WebSocketState.Open) {
        signal.WaitOne(100);
        while (true) {
          string m = null;
          lock (gate) {
            if (queue.Count > 0) m = queue.Dequeue();
            else if (pendingMove != null) { m = Wrap(pendingMove); pendingMove = null; }
          }
          if (m == null) break;
          try {
            ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(m)),
              WebSocketMessageType.Text, true, System.Threading.CancellationToken.None).Wait(2000);
          } catch { return; }
        }
      }
    }

    /// <summary>
    /// Reads and discards replies and events until the socket leaves the Open state or a receive
    /// fails.
    /// </summary>
    void ReceiveLoop() {
      var buf = new byte[65536];
      while (ws.State == WebSocketState.Open) {
        try { ws.ReceiveAsync(new ArraySegment<byte>(buf), System.Threading.CancellationToken.None).Wait(); }
        catch { break; }
      }
    }
  }
}
