// Stand-in for the Windows desktop (not Microsoft's code): the user32, kernel32, shcore and dwmapi
// entry points that ElviZa.Native and the game's WinTop import, over an X display (Xvfb).
// An HWND is an X window id. The desktop shell is a "Progman" window covering the screen at the
// bottom, holding an input-only "SHELLDLL_DefView" (the icon layer, which takes the real clicks);
// message 0x052C puts a "WorkerW" under it. The low-level mouse hook reads the pointer on XInput2
// raw events and every 15 ms, and calls the hook from its own thread.
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/XInput2.h>
#include <dlfcn.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef struct { int x, y; } POINT;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int cbSize; RECT rcMonitor, rcWork; uint32_t dwFlags; } MONITORINFO;
typedef struct { int x, y; uint32_t mouseData, flags, time; uintptr_t extra; } MSLLHOOKSTRUCT;
typedef intptr_t (*HOOKPROC)(int, uintptr_t, intptr_t);
typedef int (*WNDENUMPROC)(Window, intptr_t);
typedef int (*MONITORENUMPROC)(intptr_t, intptr_t, RECT *, intptr_t);

static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static Display *D;
static Window progman, defview, workerw;
static int trapped;

static int trap(Display *d, XErrorEvent *e) { (void)d; (void)e; trapped = 1; return 0; }

// Every call takes the lock and traps X errors (a dead window gives BadWindow, not an abort).
static Display *begin(XErrorHandler *old) {
  pthread_mutex_lock(&lock);
  if (!D) D = XOpenDisplay(NULL);
  if (D) { trapped = 0; *old = XSetErrorHandler(trap); }
  return D;
}
static int end(XErrorHandler old) {
  int ok = 1;
  if (D) { XSync(D, False); XSetErrorHandler(old); ok = !trapped; }
  pthread_mutex_unlock(&lock);
  return ok;
}
#define BEGIN XErrorHandler old_; Display *d = begin(&old_); if (!d) { pthread_mutex_unlock(&lock); return 0; }
#define END end(old_)

static void w2u(const WCHAR *w, char *out, size_t n) {
  size_t o = 0;
  for (; w && *w && o + 4 < n; w++) {
    uint32_t c = *w;
    if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (w[1] - 0xDC00); w++; }
    if (c < 0x80) out[o++] = c;
    else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 63); }
    else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 63); out[o++] = 0x80 | (c & 63); }
    else { out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | (c >> 12 & 63); out[o++] = 0x80 | (c >> 6 & 63); out[o++] = 0x80 | (c & 63); }
  }
  out[o] = 0;
}

static Window parent_of(Display *d, Window w) {
  Window root, parent = 0, *kids = NULL;
  unsigned n;
  if (XQueryTree(d, w, &root, &parent, &kids, &n) && kids) XFree(kids);
  return parent;
}

// The Windows class name: ours carry it in WM_CLASS; Chromium's top-level windows are
// Chrome_WidgetWin_1 on Windows; the root is the desktop window (#32769).
static void class_of(Display *d, Window w, char *out, size_t n) {
  XClassHint h = {0};
  out[0] = 0;
  if (w == DefaultRootWindow(d)) { strncpy(out, "#32769", n - 1); return; }
  if (!XGetClassHint(d, w, &h) || !h.res_class) return;
  strncpy(out, strncasecmp(h.res_class, "chromium", 8) == 0 ? "Chrome_WidgetWin_1" : h.res_class, n - 1);
  out[n - 1] = 0;
  XFree(h.res_name); XFree(h.res_class);
}

static void title_of(Display *d, Window w, char *out, size_t n) {
  Atom type; int fmt; unsigned long len, rest; unsigned char *v = NULL; char *name = NULL;
  out[0] = 0;
  if (XGetWindowProperty(d, w, XInternAtom(d, "_NET_WM_NAME", False), 0, 1024, False,
        XInternAtom(d, "UTF8_STRING", False), &type, &fmt, &len, &rest, &v) == Success && v && len) {
    snprintf(out, n, "%s", (char *)v);
  } else if (XFetchName(d, w, &name) && name) { snprintf(out, n, "%s", name); XFree(name); }
  if (v) XFree(v);
}

static Window create(Display *d, Window parent, unsigned cls, const char *name) {
  XSetWindowAttributes a = { .override_redirect = True, .background_pixel = BlackPixel(d, DefaultScreen(d)) };
  Window w = XCreateWindow(d, parent, 0, 0, DisplayWidth(d, DefaultScreen(d)), DisplayHeight(d, DefaultScreen(d)), 0,
    cls == InputOnly ? 0 : CopyFromParent, cls, CopyFromParent,
    CWOverrideRedirect | (cls == InputOnly ? 0 : CWBackPixel), &a);
  XClassHint h = { (char *)name, (char *)name };
  XSetClassHint(d, w, &h);
  XMapWindow(d, w);
  return w;
}

// The desktop shell comes up on first use, at the bottom of the stack.
static void shell(Display *d) {
  if (progman) return;
  progman = create(d, DefaultRootWindow(d), InputOutput, "Progman");
  defview = create(d, progman, InputOnly, "SHELLDLL_DefView");
  XLowerWindow(d, progman);
}

// ---- window lookup ---------------------------------------------------------

Window FindWindowExW(Window parent, Window after, const WCHAR *cls, const WCHAR *title) {
  char c[256], t[1024], wc[256], wt[1024];
  Window root, par, *kids = NULL, found = 0;
  unsigned n;
  BEGIN
  w2u(cls, c, sizeof c); w2u(title, t, sizeof t);
  if (!parent && cls && strcmp(c, "Progman") == 0) shell(d);
  if (!parent) parent = DefaultRootWindow(d);
  if (XQueryTree(d, parent, &root, &par, &kids, &n)) {
    // XQueryTree lists bottom to top; Windows searches from the top of the Z order.
    int i = (int)n - 1;
    if (after) while (i >= 0 && kids[i--] != after) { }
    for (; i >= 0 && !found; i--) {
      if (cls) { class_of(d, kids[i], wc, sizeof wc); if (strcmp(wc, c)) continue; }
      if (title) { title_of(d, kids[i], wt, sizeof wt); if (strcmp(wt, t)) continue; }
      found = kids[i];
    }
    if (kids) XFree(kids);
  }
  END;
  return found;
}

Window FindWindowW(const WCHAR *cls, const WCHAR *title) { return FindWindowExW(0, 0, cls, title); }

int EnumWindows(WNDENUMPROC fn, intptr_t l) {
  Window root, par, *kids = NULL;
  unsigned n = 0;
  {
    BEGIN
    XQueryTree(d, DefaultRootWindow(d), &root, &par, &kids, &n);
    END;
  }
  // Called without the lock held, top of the Z order first.
  for (int i = (int)n - 1; i >= 0; i--) if (!fn(kids[i], l)) break;
  if (kids) XFree(kids);
  return 1;
}

int GetClassNameW(Window w, WCHAR *buf, int max) {
  char c[256];
  int i = 0;
  BEGIN
  class_of(d, w, c, sizeof c);
  END;
  for (; c[i] && i < max - 1; i++) buf[i] = (unsigned char)c[i];
  if (max > 0) buf[i] = 0;
  return i;
}

int IsWindow(Window w) {
  XWindowAttributes a;
  if (!w) return 0;
  BEGIN
  XGetWindowAttributes(d, w, &a);
  return END;
}

Window GetParent(Window w) {
  Window p;
  BEGIN
  p = parent_of(d, w);
  END;
  // A top-level window has no parent in Windows' sense.
  return p == DefaultRootWindow(d) ? 0 : p;
}

// GA_ROOT (the only flag asked for): the top-level window that holds w.
Window GetAncestor(Window w, unsigned flags) {
  Window p;
  (void)flags;
  BEGIN
  while (w && (p = parent_of(d, w)) && p != DefaultRootWindow(d)) w = p;
  END;
  return w;
}

int IsChild(Window parent, Window w) {
  int r = 0;
  BEGIN
  while (w && (w = parent_of(d, w))) if (w == parent) { r = 1; break; }
  END;
  return r;
}

int GetWindowRect(Window w, RECT *r) {
  XWindowAttributes a; Window child; int x = 0, y = 0;
  BEGIN
  XGetWindowAttributes(d, w, &a);
  XTranslateCoordinates(d, w, DefaultRootWindow(d), 0, 0, &x, &y, &child);
  // The outer edge, border included, as Windows counts its frame.
  r->left = x - a.border_width; r->top = y - a.border_width;
  r->right = x + a.width + a.border_width; r->bottom = y + a.height + a.border_width;
  return END;
}

int IsWindowVisible(Window w) {
  XWindowAttributes a = {0};
  BEGIN
  XGetWindowAttributes(d, w, &a);
  END;
  return a.map_state == IsViewable;
}

int IsIconic(Window w) {
  Atom type; int fmt; unsigned long len, rest; unsigned char *v = NULL; int r = 0;
  BEGIN
  Atom ws = XInternAtom(d, "WM_STATE", False);
  if (XGetWindowProperty(d, w, ws, 0, 2, False, ws, &type, &fmt, &len, &rest, &v) == Success && v && len)
    r = *(long *)v == IconicState;
  if (v) XFree(v);
  END;
  return r;
}

Window WindowFromPoint(POINT p) {
  Window w, child, root;
  int x, y;
  BEGIN
  root = w = DefaultRootWindow(d);
  // Down the tree to the deepest mapped window under the point.
  while (XTranslateCoordinates(d, root, w, p.x, p.y, &x, &y, &child) && child) w = child;
  END;
  return w;
}

// Only the window that has the focus and belongs to this process (Windows: the calling thread).
Window GetActiveWindow(void) {
  Window w = 0; int rev; long pid = 0;
  Atom type; int fmt; unsigned long len, rest; unsigned char *v;
  BEGIN
  XGetInputFocus(d, &w, &rev);
  while (w > PointerRoot && w != DefaultRootWindow(d)) {
    v = NULL;
    if (XGetWindowProperty(d, w, XInternAtom(d, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL,
          &type, &fmt, &len, &rest, &v) == Success && v && len) { pid = *(long *)v; XFree(v); break; }
    if (v) XFree(v);
    w = parent_of(d, w);
  }
  END;
  return pid == getpid() ? w : 0;
}

// ---- changing windows ------------------------------------------------------

static Atom style_atom(Display *d, int index) { return XInternAtom(d, index == -16 ? "_WIN32_STYLE" : "_WIN32_EXSTYLE", False); }

// Styles live in a window property; without one a window reports what Windows would give it.
int GetWindowLongW(Window w, int index) {
  Atom type; int fmt; unsigned long len, rest; unsigned char *v = NULL; int r;
  XWindowAttributes a = {0};
  BEGIN
  XGetWindowAttributes(d, w, &a);
  if (XGetWindowProperty(d, w, style_atom(d, index), 0, 1, False, XA_CARDINAL, &type, &fmt, &len, &rest, &v) == Success && v && len)
    r = (int)*(long *)v;
  else if (index == -16)   // WS_OVERLAPPEDWINDOW or WS_CHILD, with WS_VISIBLE when mapped
    r = (parent_of(d, w) == DefaultRootWindow(d) ? 0x00CF0000 : 0x40000000) | (a.map_state == IsViewable ? 0x10000000 : 0);
  else r = 0;
  if (v) XFree(v);
  END;
  return r;
}

int SetWindowLongW(Window w, int index, int value) {
  int old = GetWindowLongW(w, index);
  long v = value;
  BEGIN
  XChangeProperty(d, w, style_atom(d, index), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&v, 1);
  END;
  return old;
}

Window SetParent(Window w, Window parent) {
  XWindowAttributes a = {0};
  Window old;
  BEGIN
  old = parent_of(d, w);
  XGetWindowAttributes(d, w, &a);
  XReparentWindow(d, w, parent ? parent : DefaultRootWindow(d), a.x, a.y);
  if (!END) return 0;
  return old == DefaultRootWindow(d) ? 0 : old;
}

int SetWindowPos(Window w, intptr_t after, int x, int y, int cx, int cy, unsigned flags) {
  BEGIN
  if (!(flags & 2)) XMoveWindow(d, w, x, y);                              // SWP_NOMOVE
  if (!(flags & 1) && cx > 0 && cy > 0) XResizeWindow(d, w, cx, cy);    // SWP_NOSIZE
  if (!(flags & 4) && after == -1) XRaiseWindow(d, w);                  // not SWP_NOZORDER: HWND_TOPMOST
  if (flags & 0x40) XMapWindow(d, w);                                   // SWP_SHOWWINDOW
  return END;
}

int ShowWindow(Window w, int cmd) {
  XWindowAttributes a = {0};
  BEGIN
  XGetWindowAttributes(d, w, &a);
  if (cmd == 0) XUnmapWindow(d, w); else XMapWindow(d, w);              // SW_HIDE, else shown
  END;
  return a.map_state == IsViewable;
}

intptr_t SendMessageTimeoutW(Window w, unsigned msg, uintptr_t wp, intptr_t lp, unsigned flags, unsigned timeout, uintptr_t *result) {
  (void)wp; (void)lp; (void)flags; (void)timeout;
  BEGIN
  // Progman's 0x052C: a WorkerW under the icon layer, for a wallpaper to draw into.
  if (w == progman && msg == 0x052C && !workerw) { workerw = create(d, progman, InputOutput, "WorkerW"); XLowerWindow(d, workerw); }
  if (result) *result = 0;
  return END;
}

int SystemParametersInfoW(unsigned action, unsigned param, WCHAR *value, unsigned ini) {
  (void)ini;
  BEGIN
  if (action == 0x73 && value && param) value[0] = 0;                    // SPI_GETDESKWALLPAPER: none
  else if (action == 0x14) XClearArea(d, progman ? progman : DefaultRootWindow(d), 0, 0, 0, 0, True);  // repaint
  else { END; return 0; }
  return END;
}

// ---- monitors and DPI --------------------------------------------------------

static int dpi(void) {
  int r = 96;
  XErrorHandler old_;
  Display *d = begin(&old_);
  char *v = d ? XGetDefault(d, "Xft", "dpi") : NULL;   // what Chromium scales by
  if (v && atoi(v) > 0) r = atoi(v);
  end(old_);
  return r;
}

// One monitor: the X screen.
int GetMonitorInfoW(intptr_t m, MONITORINFO *mi) {
  (void)m;
  BEGIN
  RECT r = { 0, 0, DisplayWidth(d, DefaultScreen(d)), DisplayHeight(d, DefaultScreen(d)) };
  mi->rcMonitor = mi->rcWork = r;
  mi->dwFlags = 1;   // MONITORINFOF_PRIMARY
  return END;
}

int EnumDisplayMonitors(intptr_t hdc, void *clip, MONITORENUMPROC fn, intptr_t l) {
  MONITORINFO mi;
  (void)clip;
  if (!GetMonitorInfoW(1, &mi)) return 0;
  fn(1, hdc, &mi.rcMonitor, l);
  return 1;
}

intptr_t MonitorFromWindow(Window w, unsigned flags) { (void)w; (void)flags; return 1; }
unsigned GetDpiForWindow(Window w) { (void)w; return dpi(); }
int GetDpiForMonitor(intptr_t m, int type, unsigned *x, unsigned *y) { (void)m; (void)type; *x = *y = dpi(); return 0; }
int SetProcessDpiAwarenessContext(intptr_t ctx) { (void)ctx; return 1; }
int SetProcessDpiAwareness(int v) { (void)v; return 0; }
int SetProcessDPIAware(void) { return 1; }

// Nothing here is cloaked (DWMWA_CLOAKED = 14, the only attribute asked for).
int DwmGetWindowAttribute(Window w, int attr, void *value, int size) {
  (void)w; (void)attr; (void)size;
  *(int *)value = 0;
  return 0;
}

// Only asked for this program's own module (name NULL).
void *GetModuleHandleW(const WCHAR *name) { (void)name; return dlopen(NULL, RTLD_LAZY); }

// ---- low-level mouse hook ----------------------------------------------------

static HOOKPROC hook_fn;
static pthread_t hook_thread;
static volatile int hook_on;

static void emit(int msg, int x, int y) {
  MSLLHOOKSTRUCT s = { x, y, 0, 0, 0, 0 };
  hook_fn(0, msg, (intptr_t)&s);
}

static void *hook_loop(void *arg) {
  Display *h = arg;
  Window root = DefaultRootWindow(h), r, c;
  int opcode, ev, er, major = 2, minor = 2, lastx = -1, lasty = -1, x, y, wx, wy;
  unsigned mask;
  unsigned char bits[XIMaskLen(XI_LASTEVENT)] = {0};
  XIEventMask m = { XIAllMasterDevices, sizeof bits, bits };
  if (XQueryExtension(h, "XInputExtension", &opcode, &ev, &er) && XIQueryVersion(h, &major, &minor) == Success) {
    XISetMask(bits, XI_RawMotion); XISetMask(bits, XI_RawButtonPress); XISetMask(bits, XI_RawButtonRelease);
    XISelectEvents(h, root, &m, 1);
    XFlush(h);
  }
  struct pollfd pfd = { ConnectionNumber(h), POLLIN, 0 };
  while (hook_on) {
    int type = 0, button = 0;
    if (XPending(h)) {
      XEvent e;
      XNextEvent(h, &e);
      if (e.xcookie.type == GenericEvent && e.xcookie.extension == opcode && XGetEventData(h, &e.xcookie)) {
        type = e.xcookie.evtype; button = ((XIRawEvent *)e.xcookie.data)->detail;
        XFreeEventData(h, &e.xcookie);
      }
    } else poll(&pfd, 1, 15);
    // The pointer is read on every device event and every 15 ms (a warped pointer sends no event).
    XQueryPointer(h, root, &r, &c, &x, &y, &wx, &wy, &mask);
    if (x != lastx || y != lasty) { lastx = x; lasty = y; emit(0x200, x, y); }      // WM_MOUSEMOVE
    if (button == 1 && type == XI_RawButtonPress) emit(0x201, x, y);                  // WM_LBUTTONDOWN
    if (button == 1 && type == XI_RawButtonRelease) emit(0x202, x, y);                // WM_LBUTTONUP
  }
  XCloseDisplay(h);
  return NULL;
}

intptr_t SetWindowsHookExW(int id, HOOKPROC fn, void *module, unsigned thread) {
  (void)module; (void)thread;
  Display *h;
  if (id != 14 || hook_on || !(h = XOpenDisplay(NULL))) return 0;   // WH_MOUSE_LL only
  hook_fn = fn; hook_on = 1;
  pthread_create(&hook_thread, NULL, hook_loop, h);
  return 1;
}

int UnhookWindowsHookEx(intptr_t hook) {
  if (hook != 1 || !hook_on) return 0;
  hook_on = 0;
  pthread_join(hook_thread, NULL);
  return 1;
}

intptr_t CallNextHookEx(intptr_t hook, int code, uintptr_t wp, intptr_t lp) { (void)hook; (void)code; (void)wp; (void)lp; return 0; }
