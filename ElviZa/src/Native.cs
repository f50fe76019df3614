/*
 * Holds the Win32 calls a wallpaper window needs, and helpers built on them. FindDesktopWorkerW
 * asks Progman for the WorkerW layer, then finds it by walking the top-level windows.
 * AllMonitorsCovered collects each monitor's work area and the rectangles of visible, uncloaked,
 * non-shell windows, then tests whether one contains the other. IsDesktopAt hit-tests a screen
 * point. The DPI helpers try the newest API first and fall back when a DLL or entry point is
 * missing. The hook declarations serve a low-level mouse hook whose MSLLHOOKSTRUCT comes in
 * through lParam.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ElviZa {
  /// <summary>
  /// 壁纸程序用到的 Win32 调用：找到桌面图标后面的 WorkerW，把浏览器窗口挂进去，
  /// 低级鼠标钩子，以及判断桌面是不是被全屏或最大化的窗口挡住了。
  /// </summary>
  internal static class Native {
    /// <summary>
    /// Edges in screen pixels, with Right and Bottom one past the last pixel: a 1920-wide monitor
    /// at the origin has Left 0 and Right 1920.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    struct POINT { public int X, Y; }

    // The hook struct's POINT is flattened into x, y: the caller reads ms.x / ms.y.
    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT { public int x, y; public uint mouseData, flags, time; public IntPtr dwExtraInfo; }

    /// <summary>
    /// cbSize must hold the struct's size before GetMonitorInfo is called. rcWork is the monitor
    /// minus the taskbar.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }

    /// <summary>
    /// Whoever installs the hook must keep this delegate instance referenced until
    /// UnhookWindowsHookEx, because the marshalled pointer does not keep it alive.
    /// </summary>
    public delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);
    delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);
    delegate bool MonitorEnumProc(IntPtr monitor, IntPtr hdc, ref RECT rect, IntPtr lParam);

    public const int WH_MOUSE_LL = 14;
    public const int WM_MOUSEMOVE = 0x200, WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202;
    public const int GWL_STYLE = -16, GWL_EXSTYLE = -20;
    public const int WS_CHILD = 0x40000000, WS_EX_APPWINDOW = 0x00040000;

    /// <summary>
    /// Returns zero on failure. The handle it returns is the one CallNextHookEx and
    /// UnhookWindowsHookEx take.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW")]
    public static extern IntPtr SetWindowsHookEx(int idHook, HookProc fn, IntPtr module, uint threadId);
    [DllImport("user32.dll")]
    public static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")]
    public static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    public static extern IntPtr GetModuleHandle(string name);
    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
    [DllImport("user32.dll")]
    public static extern bool IsWindow(IntPtr hwnd);
    [DllImport("user32.dll")]
    public static extern IntPtr GetParent(IntPtr hwnd);
    // The 32-bit forms are enough for styles, also on x64.
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    public static extern int GetWindowLong(IntPtr hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    public static extern int SetWindowLong(IntPtr hwnd, int index, int value);
    [DllImport("user32.dll")]
    public static extern IntPtr SetParent(IntPtr child, IntPtr parent);
    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr hwnd, int cmd);

    // Also finds the window while it is still off-screen at -32000.
    [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode)]
    public static extern IntPtr FindWindowByTitle(string cls, string title);
    /// <summary>
    /// With parent zero it searches top-level windows, and after names the sibling to start behind.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "FindWindowExW", CharSet = CharSet.Unicode)]
    static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string title);
    /// <summary>
    /// The timeout is in milliseconds, so a hung Progman blocks the caller for at most a second.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW")]
    static extern IntPtr SendMessageTimeout(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam,
      uint flags, uint timeout, out IntPtr result);
    [DllImport("user32.dll")]
    static extern bool EnumWindows(EnumWindowsProc fn, IntPtr lParam);
    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
    static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);
    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")]
    static extern bool IsIconic(IntPtr hwnd);
    [DllImport("user32.dll")]
    static extern bool IsChild(IntPtr parent, IntPtr hwnd);
    [DllImport("user32.dll")]
    static extern IntPtr WindowFromPoint(POINT p);
    [DllImport("user32.dll")]
    static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
    [DllImport("user32.dll")]
    static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc fn, IntPtr lParam);
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
    [DllImport("user32.dll")]
    static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
    [DllImport("user32.dll")]
    static extern bool SetProcessDpiAwarenessContext(IntPtr context);
    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")]
    static extern uint GetDpiForWindow(IntPtr hwnd);
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", CharSet = CharSet.Unicode)]
    static extern bool SystemParametersInfo(uint action, uint param, StringBuilder value, uint winIni);
    [DllImport("shcore.dll")]
    static extern int SetProcessDpiAwareness(int value);
    [DllImport("shcore.dll")]
    static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);
    [DllImport("dwmapi.dll")]
    static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out int value, int size);

    /// <summary>
    /// 按显示器分别感知 DPI：钩子给的是物理像素，窗口矩形和 Screen 也就都得是物理像素。
    /// </summary>
    public static void SetDpiAware() {
      // Per-monitor v2 (Win10 1703+), then per-monitor (8.1, shcore), then system-aware.
      try { if (SetProcessDpiAwarenessContext((IntPtr)(-4))) return; } catch (EntryPointNotFoundException) { }
      // The result is an HRESULT, 0 on success. A system without shcore.dll throws here and falls
      // through.
      try { if (SetProcessDpiAwareness(2) == 0) return; } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
      SetProcessDPIAware();
    }

    /// <summary>
    /// Returns the DPI of the window's monitor, where 96 is 100 % scaling and 144 is 150 %.
    /// GetDpiForWindow gives 0 for an invalid handle, which falls through to the monitor query, and
    /// 96 comes back when both fail.
    /// </summary>
    public static uint DpiOf(IntPtr hwnd) {
      try { uint d = GetDpiForWindow(hwnd); if (d > 0) return d; } catch (EntryPointNotFoundException) { }
      try {
        uint x, y;
        // MONITOR_DEFAULTTONEAREST, MDT_EFFECTIVE_DPI
        if (GetDpiForMonitor(MonitorFromWindow(hwnd, 2), 0, out x, out y) == 0) return x;
      } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
      return 96;
    }

    /// <summary>
    /// 桌面图标后面那层 WorkerW；找不到时返回 0。
    /// </summary>
    public static IntPtr FindDesktopWorkerW() {
      // Without Progman there is no shell desktop, so zero is returned.
      var progman = FindWindowByTitle("Progman", null);
      if (progman == IntPtr.Zero) return IntPtr.Zero;
      IntPtr r;
      // 0x052C asks Progman to put a WorkerW between the icons and the wallpaper.
      SendMessageTimeout(progman, 0x052C, (IntPtr)0xD, (IntPtr)1, 0, 1000, out r);
      var worker = IntPtr.Zero;
      // Classic layout: the WorkerW we want is the top-level window right after the one that holds
      // the icons (SHELLDLL_DefView).
      EnumWindows((h, l) => {
        // The callback always returns true, so every window is visited. If several hold
        // SHELLDLL_DefView, the last one wins, and a holder with no WorkerW behind it resets
        // worker to zero.
        if (FindWindowEx(h, IntPtr.Zero, "SHELLDLL_DefView", null) != IntPtr.Zero)
          worker = FindWindowEx(IntPtr.Zero, h, "WorkerW", null);
        return true;
      }, IntPtr.Zero);
      // Windows 11 24H2 and later keep it as a child of Progman.
      if (worker == IntPtr.Zero) worker = FindWindowEx(progman, IntPtr.Zero, "WorkerW", null);
      return worker;
    }

    /// <summary>
    /// 每块显示器都被别的窗口（最大化或全屏）盖满时为 true。
    /// </summary>
    public static bool AllMonitorsCovered(IntPtr self) {
      // Uses work areas rather than whole monitors: both a maximised window and a full-screen one
      // contain the work area.
      var works = new List<RECT>();
      EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr m, IntPtr dc, ref RECT rc, IntPtr l) => {
        var mi = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
        // A monitor whose info can't be read is left out and never blocks a true result.
        if (GetMonitorInfo(m, ref mi)) works.Add(mi.rcWork);
        return true;
      }, IntPtr.Zero);
      var wins = new List<RECT>();
      EnumWindows((h, l) => {
        int cloaked;
        RECT r;
        // The caller's own window is skipped so the wallpaper never counts as covering. Hidden and
        // minimised windows are skipped too.
        if (h == self || !IsWindowVisible(h) || IsIconic(h)) return true;
        // Windows on another virtual desktop and suspended store apps are cloaked: visible but not shown.
        if (DwmGetWindowAttribute(h, 14, out cloaked, 4) == 0 && cloaked != 0) return true;
        var c = ClassOf(h);
        // These shell windows span the screen and would make every monitor look covered.
        if (c == "Progman" || c == "WorkerW" || c == "Shell_TrayWnd" || c == "Shell_SecondaryTrayWnd") return true;
        if (GetWindowRect(h, out r)) wins.Add(r);
        return true;
      }, IntPtr.Zero);
      // With no monitors the loop below would return true without checking anything.
      if (works.Count == 0) return false;
      // A maximised window covers the work area, a full-screen one the whole monitor (which holds it).
      foreach (var w in works) {
        bool covered = false;
        // A single window must contain the whole work area, so two half-screen windows side by
        // side don't count. For example, a window at (-8,-8)-(1928,1048) contains the work area
        // (0,0)-(1920,1040).
        foreach (var r in wins)
          if (r.Left <= w.Left && r.Top <= w.Top && r.Right >= w.Right && r.Bottom >= w.Bottom) { covered = true; break; }
        if (!covered) return false;
      }
      return true;
    }

    /// <summary>
    /// 这个点上看到的是桌面（图标层或壁纸窗口本身），而不是别的程序的窗口。
    /// </summary>
    public static bool IsDesktopAt(int x, int y, IntPtr self) {
      var h = WindowFromPoint(new POINT { X = x, Y = y });
      if (h == IntPtr.Zero) return false;
      // A hit on the caller's own window or any descendant of it counts as desktop.
      if (h == self || IsChild(self, h)) return true;
      // The icon view (SysListView32 in SHELLDLL_DefView) lies over the wallpaper; its root is
      // Progman or WorkerW. GA_ROOT = 2.
      var c = ClassOf(GetAncestor(h, 2));
      // Any other root, such as another program's window, means the desktop is hidden at this
      // point.
      return c == "Progman" || c == "WorkerW";
    }

    /// <summary>
    /// 重新设一次当前的桌面背景，把浏览器最后一帧从桌面上抹掉。
    /// </summary>
    public static void RefreshDesktop() {
      var path = new StringBuilder(260);
      SystemParametersInfo(0x73, (uint)path.Capacity, path, 0);   // SPI_GETDESKWALLPAPER
      // Writing the same path back makes the desktop repaint. The results of both calls go
      // unchecked.
      SystemParametersInfo(0x14, 0, path, 3);                      // SPI_SETDESKWALLPAPER, UPDATEINIFILE | SENDCHANGE
    }

    /// <summary>
    /// On failure the string is empty, which matches no class compared here. Names longer than the
    /// buffer are cut.
    /// </summary>
    static string ClassOf(IntPtr hwnd) {
      var s = new StringBuilder(256);
      GetClassName(hwnd, s, s.Capacity);
      return s.ToString();
    }
  }
}
