/*
 * Stand-in for the Windows desktop (user32, gdi32, dwmapi, shcore, kernel32, ntdll, shell32)
 * for BentoBox running under Mono on Linux/X11. Only the entry points the project's DllImports
 * call are here, under their Windows names and with Windows' signatures and values.
 *
 * Other programs' top-level windows live in a table read from the text file named by
 * BENTOBOX_WINDOWS. One window a line, fields separated by tabs; '#' lines and blank lines
 * are skipped:
 *
 *     title <TAB> class <TAB> pid <TAB> left,top,right,bottom [<TAB> key=value ...]
 *
 * The rectangle is the window rect in screen pixels. Optional key=value fields (the stand-in
 * writes them all back): hwnd=0x20000010 (the handle, kept across rewrites),
 * state=normal|minimized|maximized with ",hidden" when not visible, style=0x.. and
 * exstyle=0x.. (GWL_STYLE/GWL_EXSTYLE), normal=l,t,r,b (the restore rect), region=l,t,r,b
 * (the bounds of a window region set with SetWindowRgn), affinity=N, child=CLASS:l,t,r,b (one
 * visible child window of that class, its edges that far inside the window's, handle hwnd+1),
 * min=W,H (the smallest size SetWindowPos gives it, as a real window refuses to shrink further).
 * Lines are in Z-order, topmost first.
 *
 * Every change (SetWindowPos, ShowWindow, SetWindowLong, SetWindowPlacement, SetWindowRgn,
 * PostMessage(WM_CLOSE), ...) rewrites the table to BENTOBOX_WINDOWS_OUT when that is set,
 * otherwise back to BENTOBOX_WINDOWS. When BENTOBOX_WINDOWS is changed by someone else, the
 * table is read from it again (lines with hwnd= keep their handle).
 *
 * Listed windows get handles 0x20000000 + 16*n, above any X resource id (29 bits), so they never
 * clash with the program's own windows: under Mono a Form's Handle is its X11 client window.
 * Those own windows get plain success, except what X can answer (rect, visibility, existence)
 * and UpdateLayeredWindow, which places and sizes the X window as it is given and puts the selected
 * DIB's pixels into it (a Form's window rect is its top-level X window's); SetWindowPos moves
 * and sizes their top-level X window, SetForegroundWindow raises it (there is no window manager) and
 * ShowWindow(SW_SHOWNORMAL or SW_RESTORE) maps it, which brings a minimized one back.
 * A small thread does the window manager's part of maximizing and minimizing them (see wm_loop).
 * Monitors: one, the whole X screen, at 96 dpi; its work area leaves a 40-px taskbar strip at the
 * bottom. Hooks, hotkeys and cross-process messages
 * return a handle or nothing and never call back. GetAsyncKeyState and GetCursorPos read the X
 * server; processes (OpenProcess, toolhelp snapshots, image path, command line) are read from /proc.
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <X11/extensions/shape.h>
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

#define API __attribute__((visibility("default")))

typedef int BOOL;
typedef intptr_t HWND, HANDLE, HDC, HGDIOBJ, HMONITOR, LONG_PTR;
typedef uint16_t WCHAR;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t cx, cy; } SIZE;
typedef struct { int32_t cbSize; RECT rcMonitor, rcWork; uint32_t dwFlags; WCHAR szDevice[32]; } MONITORINFOEXW;
typedef struct { int32_t length, flags, showCmd; POINT ptMin, ptMax; RECT rcNormal; } WINDOWPLACEMENT;
typedef struct { uint32_t biSize; int32_t biWidth, biHeight; uint16_t biPlanes, biBitCount; uint32_t biCompression; } BITMAPINFOHEADER;
typedef struct { uint32_t cbSize, dwFlags; HWND hwndTrack; uint32_t dwHoverTime; } TRACKMOUSEEVENT;

/* Win32 values */
#define GWL_STYLE (-16)
#define GWL_EXSTYLE (-20)
#define WS_MINIMIZE 0x20000000L
#define WS_VISIBLE 0x10000000L
#define WS_MAXIMIZE 0x01000000L
#define WS_THICKFRAME 0x00040000L
#define WS_EX_TOPMOST 0x8L
#define SWP_NOSIZE 0x1
#define SWP_NOMOVE 0x2
#define SWP_NOZORDER 0x4
#define SWP_NOACTIVATE 0x10
#define SWP_SHOWWINDOW 0x40
#define SWP_HIDEWINDOW 0x80
#define HWND_TOP 0
#define HWND_BOTTOM 1
#define HWND_TOPMOST (-1)
#define HWND_NOTOPMOST (-2)
#define HWND_MESSAGE (-3)
#define WM_CLOSE 0x10
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MOD_NOT_FOUND 126
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ERROR_INVALID_INDEX 1413
#define S_OK 0
#define E_INVALIDARG ((int)0x80070057)
#define E_HANDLE ((int)0x80070006)

/* Windows' own "last error" is errno here: Mono reads errno for SetLastError=true. */
#define FAIL(err, ret) do { errno = (err); return (ret); } while (0)

static pthread_mutex_t mu = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
#define LOCK pthread_mutex_lock(&mu)
#define UNLOCK pthread_mutex_unlock(&mu)

/* ---------------- UTF-8 <-> UTF-16 ---------------- */

static int utf8_to_16(const char *s, WCHAR *out, int max) /* returns units, out may be NULL */
{
    int n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0 && p[0] && p[1] && p[2]) { c = ((c & 7) << 18) | ((p[0] & 63) << 12) | ((p[1] & 63) << 6) | (p[2] & 63); p += 3; }
        else if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 15) << 12) | ((p[0] & 63) << 6) | (p[1] & 63); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 31) << 6) | (p[0] & 63); p += 1; }
        if (c >= 0x10000) {
            if (out && n + 1 < max) { out[n] = 0xD800 | ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 | ((c - 0x10000) & 0x3FF); }
            n += 2;
        } else {
            if (out && n < max) out[n] = (WCHAR)c;
            n++;
        }
    }
    return n;
}

static void utf16_to_8(const WCHAR *w, char *out, size_t max)
{
    size_t n = 0;
    for (; w && *w && n + 4 < max; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (w[1] - 0xDC00); w++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 63); out[n++] = 0x80 | (c & 63); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 63); out[n++] = 0x80 | ((c >> 6) & 63); out[n++] = 0x80 | (c & 63); }
    }
    out[n] = 0;
}

/* Copies s into buf (max units incl. the terminator) as Windows' text getters do; returns units copied. */
static int copy_text(const char *s, WCHAR *buf, int max)
{
    if (!buf || max <= 0) return 0;
    int n = utf8_to_16(s, buf, max - 1);
    if (n > max - 1) n = max - 1;
    buf[n] = 0;
    return n;
}

/* ---------------- X display ---------------- */

static Display *dpy;
static int x_failed;
static int x_error;
static int (*prev_handler)(Display *, XErrorEvent *);

static int on_x_error(Display *d, XErrorEvent *e)
{
    if (d != dpy) return prev_handler ? prev_handler(d, e) : 0;
    x_error = e->error_code;
    return 0;
}

/* The height of the taskbar strip at the bottom of the screen, outside the work area. */
#define TASKBAR 40

/* Windows maximizes and minimizes a window itself; under X that is a window manager's work. With
 * none running, this thread answers the requests Mono sends to the root window for the program's own
 * top-level windows (_NET_WM_STATE maximized, WM_CHANGE_STATE iconic): maximized fills the work
 * area and restore puts the window back; iconic puts it away (off-screen at Windows' minimized size,
 * unmapped) and mapping it again brings it back; and the _NET_WM_STATE property, which
 * Mono reads back as the form's WindowState, says which. Each request changes the state at once, so
 * the outcome follows the order of the requests, not how fast the X server answers this thread. */
typedef struct { Window w; int on, iconic, managed; XRectangle normal, before_min; } WmWin;

/* the wm thread's atoms: the state property, the states it keeps itself, and those only the program sets */
static Atom wm_st, wm_mh, wm_mv, wm_hid, wm_other[3];

/* The windows it has seen, each until it is destroyed: as many as the program has, however many
 * that is (a full table would leave a window's requests unanswered). */
static WmWin *wm_t;
static int wm_n, wm_cap;

static WmWin *wm_win(Window w)
{
    for (int i = 0; i < wm_n; i++) if (wm_t[i].w == w) return &wm_t[i];
    if (wm_n == wm_cap) {
        WmWin *more = realloc(wm_t, (wm_cap ? 2 * wm_cap : 64) * sizeof *more);
        if (!more) return NULL;
        wm_t = more;
        wm_cap = wm_cap ? 2 * wm_cap : 64;
    }
    memset(&wm_t[wm_n], 0, sizeof wm_t[0]);
    wm_t[wm_n].w = w;
    return &wm_t[wm_n++];
}

static int wm_geo(Display *d, Window w, XRectangle *g)
{
    Window r; int x0, y0; unsigned cw, ch, bw, dep;
    if (!XGetGeometry(d, w, &r, &x0, &y0, &cw, &ch, &bw, &dep)) return 0;
    g->x = x0; g->y = y0; g->width = cw; g->height = ch;
    return 1;
}

static int wm_viewable(Display *d, Window w)
{
    XWindowAttributes a;
    return XGetWindowAttributes(d, w, &a) && a.map_state == IsViewable;
}

/* Reads _NET_WM_STATE; *own tells whether it is this thread's own writing (the list held twice). Free with XFree. */
static Atom *wm_read(Display *d, Window w, unsigned long *cnt, int *own)
{
    Atom type; int fmt; unsigned long left; unsigned char *data = NULL;
    *cnt = 0;
    if (XGetWindowProperty(d, w, wm_st, 0, 64, False, XA_ATOM, &type, &fmt, cnt, &left, &data) != Success || !data) { *cnt = 0; return NULL; }
    Atom *a = (Atom *)data;
    *own = *cnt % 2 == 0 && !memcmp(a, a + *cnt / 2, *cnt / 2 * sizeof(Atom));
    return a;
}

/* Writes _NET_WM_STATE as this thread keeps it: the program's own states (on top, off the taskbar,
 * modal) as the property has them, then hidden and maximized as the thread has them. Mono reads this
 * property as 32-bit items, while 64-bit Xlib hands out longs: every atom in the first half is read
 * (with a zero after it), so the list is written twice. Written only when it differs, so the
 * PropertyNotify of its own writing ends here. */
static void wm_sync(Display *d, WmWin *m)
{
    Atom want[16]; int n = 0, own = 0; unsigned long cnt;
    Atom *a = wm_read(d, m->w, &cnt, &own);
    for (unsigned long i = 0; a && i < (own ? cnt / 2 : cnt); i++)
        for (int k = 0; k < 3; k++) {
            int seen = 0;
            for (int j = 0; j < n; j++) seen |= want[j] == a[i];
            if (a[i] == wm_other[k] && !seen) want[n++] = a[i];
        }
    if (m->iconic) want[n++] = wm_hid;
    if (m->on) { want[n++] = wm_mh; want[n++] = wm_mv; }
    memcpy(want + n, want, n * sizeof(Atom));
    int same = a ? cnt == 2u * n && !memcmp(a, want, cnt * sizeof(Atom)) : n == 0;
    if (a) XFree(a);
    if (!same) XChangeProperty(d, m->w, wm_st, XA_ATOM, 32, PropModeReplace, (unsigned char *)want, 2 * n);
}

/* Mono writes _NET_WM_STATE itself, on a window it creates maximized (or on top, or off the taskbar)
 * and again whenever it sets the window's styles, then from its own last reading of the property,
 * which can be older than this thread's last change: it takes no part in the window manager's
 * states, which are written back. Only before the window is first shown (or after it is hidden) does
 * a maximized state it writes count, as the state the window starts in: it fills the work area.
 * Its writing is 32-bit items that 64-bit Xlib sends as one atom and some garbage, so each item is
 * looked at. */
static void wm_adopt(Display *d, WmWin *m, unsigned sw, unsigned sh)
{
    unsigned long cnt; int own = 0, max = 0;
    Atom *a = wm_read(d, m->w, &cnt, &own);
    for (unsigned long i = 0; a && !own && i < cnt; i++) max |= a[i] == wm_mh || a[i] == wm_mv;
    if (a) XFree(a);
    int fill = !m->managed && max && !m->on && wm_geo(d, m->w, &m->normal);
    if (fill) m->on = 1;
    wm_sync(d, m);
    if (fill) XMoveResizeWindow(d, m->w, 0, 0, sw, sh);
}

/* Back from minimized: the size and place it had. */
static void wm_restore(Display *d, WmWin *m)
{
    m->iconic = 0;
    wm_sync(d, m);
    XMoveResizeWindow(d, m->w, m->before_min.x, m->before_min.y, m->before_min.width, m->before_min.height);
}

/* X errors are reported through one handler for the whole process, which Mono sets to its own
 * managed one. An error on this thread's display (a window destroyed while it is being looked at)
 * is dropped here: calling into Mono from this thread would make it a managed thread that Mono
 * waits for at exit, and this thread never ends. Errors on other displays go on to Mono's. */
static Display *wm_d;
static XErrorHandler wm_chain;
static int wm_error(Display *d, XErrorEvent *e)
{
    return d == wm_d || !wm_chain ? 0 : wm_chain(d, e);
}

/* Put wm_error in front of whatever handler was set since (Mono sets its own when it starts). */
static void wm_errors_here(void)
{
    XErrorHandler was = XSetErrorHandler(wm_error);
    if (was != wm_error) wm_chain = was;
}

static void *wm_loop(void *arg)
{
    (void)arg;
    Display *d = wm_d = XOpenDisplay(NULL);
    if (!d) return NULL;
    wm_errors_here();
    Window root = DefaultRootWindow(d);
    wm_st = XInternAtom(d, "_NET_WM_STATE", False);
    wm_mh = XInternAtom(d, "_NET_WM_STATE_MAXIMIZED_HORZ", False);
    wm_mv = XInternAtom(d, "_NET_WM_STATE_MAXIMIZED_VERT", False);
    wm_hid = XInternAtom(d, "_NET_WM_STATE_HIDDEN", False);
    wm_other[0] = XInternAtom(d, "_NET_WM_STATE_ABOVE", False);
    wm_other[1] = XInternAtom(d, "_NET_WM_STATE_SKIP_TASKBAR", False);
    wm_other[2] = XInternAtom(d, "_NET_WM_STATE_MODAL", False);
    Atom chg = XInternAtom(d, "WM_CHANGE_STATE", False);
    XSelectInput(d, root, SubstructureNotifyMask);
    int s = DefaultScreen(d);
    unsigned sw = DisplayWidth(d, s), sh = DisplayHeight(d, s) - TASKBAR;
    Window r0, p0, *kids = NULL;
    unsigned nk = 0;
    if (XQueryTree(d, root, &r0, &p0, &kids, &nk))
        for (unsigned i = 0; i < nk; i++) XSelectInput(d, kids[i], PropertyChangeMask);
    if (kids) XFree(kids);
    XFlush(d);
    for (;;) {
        XEvent e;
        XNextEvent(d, &e);
        wm_errors_here();
        WmWin *m;
        XRectangle g;
        if (e.type == DestroyNotify) {                              /* its entry is free again */
            for (int i = 0; i < wm_n; i++) if (wm_t[i].w == e.xdestroywindow.window) { wm_t[i] = wm_t[--wm_n]; break; }
            continue;
        }
        if (e.type == CreateNotify) { XSelectInput(d, e.xcreatewindow.window, PropertyChangeMask); XFlush(d); continue; }
        if (e.type == PropertyNotify) {
            if (e.xproperty.atom == wm_st && e.xproperty.state == PropertyNewValue && (m = wm_win(e.xproperty.window)))
                wm_adopt(d, m, sw, sh);
            XFlush(d);
            continue;
        }
        if (e.type == UnmapNotify) {                                /* hidden by the program, not minimized: withdrawn */
            for (int i = 0; i < wm_n; i++)
                if (wm_t[i].w == e.xunmap.window && !wm_t[i].iconic && !wm_viewable(d, wm_t[i].w)) wm_t[i].managed = 0;
            continue;
        }
        if (e.type == MapNotify) {
            if (!(m = wm_win(e.xmap.window))) continue;
            if (!m->managed) wm_adopt(d, m, sw, sh);                /* the state it was shown in */
            m->managed = 1;
            /* mapped again by the program after being minimized (and still shown, not minimized again since) */
            if (m->iconic && wm_viewable(d, m->w)) wm_restore(d, m);
            else wm_sync(d, m);
            XFlush(d);
            continue;
        }
        if (e.type != ClientMessage || !(m = wm_win(e.xclient.window))) continue;
        long *l = e.xclient.data.l;
        /* The geometry is read and changed with the server grabbed: a move or size the program asks
         * for right after its request then comes after this thread's change, as it would on Windows,
         * never in between. Activating (_NET_ACTIVE_WINDOW) a minimized window leaves it minimized,
         * as on Windows; it comes back when the program shows it again (ShowWindow(SW_RESTORE), or
         * Mono's own restore, both map it). */
        XGrabServer(d);
        if (e.xclient.message_type == chg && l[0] == 3) {          /* IconicState: put away as Windows does */
            if (!m->iconic && wm_geo(d, m->w, &m->before_min)) {
                m->iconic = 1;
                wm_sync(d, m);
                XMoveResizeWindow(d, m->w, -32000, -32000, 160, 28);
                XUnmapWindow(d, m->w);
            }
        } else if (e.xclient.message_type == wm_st && ((Atom)l[1] == wm_mh || (Atom)l[1] == wm_mv)) {
            int want = l[0] == 2 ? !m->on : l[0] == 1;
            if (want != m->on && wm_geo(d, m->w, &g)) {
                m->on = want;
                wm_sync(d, m);
                if (want) {
                    m->normal = g;
                    XMoveResizeWindow(d, m->w, 0, 0, sw, sh);
                /* put back only what is still the maximized size: a window moved since keeps its place */
                } else if (g.x == 0 && g.y == 0 && g.width == sw && g.height == sh)
                    XMoveResizeWindow(d, m->w, m->normal.x, m->normal.y, m->normal.width, m->normal.height);
            } else wm_sync(d, m);
        }
        XUngrabServer(d);
        XFlush(d);
    }
    return NULL;
}

static Display *x(void)
{
    if (!dpy && !x_failed) {
        dpy = XOpenDisplay(NULL);
        if (!dpy) x_failed = 1;
        pthread_t t;
        if (dpy && pthread_create(&t, NULL, wm_loop, NULL) == 0) pthread_detach(t);
        if (dpy) {
            /* the work area on desktop 0, as Mono's Screen.WorkingArea reads it */
            Window root = DefaultRootWindow(dpy);
            long area[4] = { 0, 0, DisplayWidth(dpy, DefaultScreen(dpy)), DisplayHeight(dpy, DefaultScreen(dpy)) - TASKBAR }, desk = 0;
            XChangeProperty(dpy, root, XInternAtom(dpy, "_NET_WORKAREA", False), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)area, 4);
            XChangeProperty(dpy, root, XInternAtom(dpy, "_NET_CURRENT_DESKTOP", False), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&desk, 1);
            XFlush(dpy);
        }
    }
    return dpy;
}

/* Loaded with the first call into it, early in the program: the desktop is set up before Mono
 * first asks about the screen. */
__attribute__((constructor)) static void at_load(void) { LOCK; x(); UNLOCK; }

/* Mono's Screen takes the monitors from Xinerama when it is active (as Xvfb's always is), with each
 * monitor's whole rect as its work area, and reads _NET_WORKAREA above only when it is not. This
 * library's soname is libXinerama.so.1 (build.sh), so Mono's DllImport("libXinerama"), mapped to
 * that name, finds it already loaded: Xinerama is off, and Screen.WorkingArea is the work area. */
API BOOL XineramaIsActive(Display *d) { (void)d; return 0; }

/* Brackets Xlib calls that may fail on a bad window id, so an error is noted, not fatal. */
static void x_begin(void) { x_error = 0; prev_handler = XSetErrorHandler(on_x_error); }
static int x_end(void) { XSync(dpy, False); XSetErrorHandler(prev_handler); return x_error == 0; }

static int screen_rect(RECT *r)
{
    if (!x()) return 0;
    int s = DefaultScreen(dpy);
    r->left = 0; r->top = 0; r->right = DisplayWidth(dpy, s); r->bottom = DisplayHeight(dpy, s);
    return 1;
}

/* The X window's rect in root coordinates and whether it is mapped; 0 when it isn't an X window. */
static int x_window(HWND h, RECT *r, int *viewable)
{
    if (!x() || h <= 0 || h >= 0x20000000) return 0;
    XWindowAttributes a;
    int rx = 0, ry = 0;
    Window child;
    x_begin();
    Status ok = XGetWindowAttributes(dpy, (Window)h, &a);
    if (ok) XTranslateCoordinates(dpy, (Window)h, a.root, 0, 0, &rx, &ry, &child);
    if (!x_end() || !ok) return 0;
    if (r) { r->left = rx; r->top = ry; r->right = rx + a.width; r->bottom = ry + a.height; }
    if (viewable) *viewable = a.map_state == IsViewable;
    return 1;
}

/* Under Mono a Form's handle is its client window; this is the top-level X window holding it
   (call between x_begin and x_end). */
static Window x_top(HWND h)
{
    Window top = (Window)h, root, parent, *kids;
    unsigned n;
    while (XQueryTree(dpy, top, &root, &parent, &kids, &n)) {
        if (kids) XFree(kids);
        if (parent == root || !parent) break;
        top = parent;
    }
    return top;
}

/* The program's window h by its top-level X window, whose rect is h's window rect: the window
   manager's part and Mono size it first, and Mono sizes the client window in it only later. */
static Window x_frame(HWND h, RECT *r)
{
    if (!x_window(h, r, NULL)) return 0;
    x_begin();
    Window top = x_top(h);
    x_end();
    x_window((HWND)top, r, NULL);
    return top;
}

/* ---------------- the window table ---------------- */

typedef struct {
    HWND hwnd;
    int own;                 /* the program's own window (not listed, not written back) */
    char title[512], cls[257];
    uint32_t pid;
    RECT rect, normal, rgn;
    long style, exstyle;
    int has_rgn, rgn_complex, restore_max;
    uint32_t affinity;
    char child[257];         /* class of the one child window, "" for none */
    RECT child_in;           /* its edges' distances inside the window rect */
    SIZE min;                /* the smallest size it takes, 0 for none */
} Win;

static Win *wins;
static int nwins, capwins, loaded;
static HWND next_hwnd = 0x20000000;
static HWND foreground;
static struct stat last_in;

static const char *in_path(void) { const char *p = getenv("BENTOBOX_WINDOWS"); return p && *p ? p : NULL; }
static const char *out_path(void) { const char *p = getenv("BENTOBOX_WINDOWS_OUT"); return p && *p ? p : in_path(); }

static int listed(HWND h) { return h >= 0x20000000 && h < 0x30000000; }

static int parse_rect(const char *s, RECT *r)
{
    return sscanf(s, "%d,%d,%d,%d", &r->left, &r->top, &r->right, &r->bottom) == 4;
}

static int is_topmost(const Win *w) { return (w->exstyle & WS_EX_TOPMOST) != 0; }

/* Keeps topmost windows ahead of the others, each tier in its own order. */
static void sort_tiers(void)
{
    for (int i = 1; i < nwins; i++) {
        Win w = wins[i];
        int j = i;
        while (j > 0 && is_topmost(&w) && !is_topmost(&wins[j - 1])) { wins[j] = wins[j - 1]; j--; }
        wins[j] = w;
    }
}

static void write_table(void)
{
    const char *path = out_path();
    if (!path) return;
    char tmp[4096];
    snprintf(tmp, sizeof tmp, "%s.tmp%d", path, (int)getpid());
    FILE *f = fopen(tmp, "w");
    if (!f) return;
    fprintf(f, "# BentoBox window table (stubs/win32): title\tclass\tpid\tleft,top,right,bottom\tkey=value...\n");
    for (int i = 0; i < nwins; i++) {
        Win *w = &wins[i];
        if (w->own) continue;
        const char *state = (w->style & WS_MINIMIZE) ? "minimized" : (w->style & WS_MAXIMIZE) ? "maximized" : "normal";
        fprintf(f, "%s\t%s\t%u\t%d,%d,%d,%d\thwnd=0x%lX\tstate=%s%s\tstyle=0x%08lX\texstyle=0x%08lX\tnormal=%d,%d,%d,%d",
                w->title, w->cls, w->pid, w->rect.left, w->rect.top, w->rect.right, w->rect.bottom,
                (long)w->hwnd, state, (w->style & WS_VISIBLE) ? "" : ",hidden", w->style & 0xFFFFFFFFL,
                w->exstyle & 0xFFFFFFFFL, w->normal.left, w->normal.top, w->normal.right, w->normal.bottom);
        if (w->has_rgn) fprintf(f, "\tregion=%d,%d,%d,%d", w->rgn.left, w->rgn.top, w->rgn.right, w->rgn.bottom);
        if (w->affinity) fprintf(f, "\taffinity=%u", w->affinity);
        if (w->child[0]) fprintf(f, "\tchild=%s:%d,%d,%d,%d", w->child, w->child_in.left, w->child_in.top, w->child_in.right, w->child_in.bottom);
        if (w->min.cx || w->min.cy) fprintf(f, "\tmin=%d,%d", w->min.cx, w->min.cy);
        fputc('\n', f);
    }
    fclose(f);
    rename(tmp, path);
    if (in_path() && strcmp(path, in_path()) == 0) stat(path, &last_in);
}

static Win *add_win(void)
{
    if (nwins == capwins) { capwins = capwins ? capwins * 2 : 16; wins = realloc(wins, capwins * sizeof(Win)); }
    Win *w = &wins[nwins++];
    memset(w, 0, sizeof *w);
    return w;
}

static void load_table(void)
{
    const char *path = in_path();
    /* the program's own windows stay; listed ones are read afresh */
    int k = 0;
    for (int i = 0; i < nwins; i++) if (wins[i].own) wins[k++] = wins[i];
    nwins = k;
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f) return;
    stat(path, &last_in);
    char line[4096];
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!line[0] || line[0] == '#') continue;
        char *field[32];
        int n = 0;
        for (char *p = line; p && n < 32; ) { field[n++] = p; p = strchr(p, '\t'); if (p) *p++ = 0; }
        RECT r;
        if (n < 4 || !parse_rect(field[3], &r)) continue;
        Win *w = add_win();
        snprintf(w->title, sizeof w->title, "%s", field[0]);
        snprintf(w->cls, sizeof w->cls, "%s", field[1]);
        w->pid = (uint32_t)strtoul(field[2], NULL, 10);
        w->rect = w->normal = r;
        w->style = (int32_t)0x16CF0000;   /* WS_OVERLAPPEDWINDOW | WS_VISIBLE | WS_CLIPSIBLINGS | WS_CLIPCHILDREN */
        w->exstyle = 0x100L;      /* WS_EX_WINDOWEDGE */
        const char *state = NULL;
        for (int i = 4; i < n; i++) {
            char *v = strchr(field[i], '=');
            if (!v) continue;
            *v++ = 0;
            if (!strcmp(field[i], "hwnd")) w->hwnd = (HWND)strtol(v, NULL, 0);
            else if (!strcmp(field[i], "style")) w->style = (int32_t)strtoul(v, NULL, 0);
            else if (!strcmp(field[i], "exstyle")) w->exstyle = (int32_t)strtoul(v, NULL, 0);
            else if (!strcmp(field[i], "normal")) parse_rect(v, &w->normal);
            else if (!strcmp(field[i], "region")) w->has_rgn = parse_rect(v, &w->rgn);
            else if (!strcmp(field[i], "affinity")) w->affinity = (uint32_t)strtoul(v, NULL, 0);
            else if (!strcmp(field[i], "state")) state = v;
            else if (!strcmp(field[i], "min")) sscanf(v, "%d,%d", &w->min.cx, &w->min.cy);
            else if (!strcmp(field[i], "child") && strchr(v, ':') && parse_rect(strchr(v, ':') + 1, &w->child_in))
                snprintf(w->child, sizeof w->child, "%.*s", (int)(strchr(v, ':') - v), v);
        }
        if (state) {
            w->style &= ~(WS_MINIMIZE | WS_MAXIMIZE | WS_VISIBLE);
            if (!strncmp(state, "minimized", 9)) w->style |= WS_MINIMIZE;
            if (!strncmp(state, "maximized", 9)) w->style |= WS_MAXIMIZE;
            if (!strstr(state, "hidden")) w->style |= WS_VISIBLE;
        }
        if (!listed(w->hwnd)) w->hwnd = 0;
        if (w->hwnd >= next_hwnd) next_hwnd = w->hwnd;
    }
    fclose(f);
    for (int i = 0; i < nwins; i++) if (!wins[i].own && !wins[i].hwnd) wins[i].hwnd = (next_hwnd += 16);
    sort_tiers();
    write_table();
}

/* Reads the file on first use and again whenever someone else has changed it. */
static void sync_table(void)
{
    const char *path = in_path();
    struct stat st;
    if (!loaded) { loaded = 1; load_table(); return; }
    if (path && stat(path, &st) == 0 &&
        (st.st_mtim.tv_sec != last_in.st_mtim.tv_sec || st.st_mtim.tv_nsec != last_in.st_mtim.tv_nsec ||
         st.st_size != last_in.st_size || st.st_ino != last_in.st_ino))
        load_table();
}

static Win *find(HWND h)
{
    sync_table();
    for (int i = 0; i < nwins; i++) if (wins[i].hwnd == h) return &wins[i];
    return NULL;
}

static int index_of(HWND h) { for (int i = 0; i < nwins; i++) if (wins[i].hwnd == h) return i; return -1; }

/* A window of the program itself: any live X window; gets an entry for what is set on it. */
static Win *own(HWND h, int create)
{
    Win *w = find(h);
    if (w || listed(h) || !create) return w;
    w = add_win();
    w->hwnd = h;
    w->own = 1;
    return w;
}

/* 1 = listed window, 2 = the program's own window, 0 = no window. */
static int kind(HWND h)
{
    Win *w = find(h);
    if (w) return w->own ? 2 : 1;
    if (h == 0 || listed(h)) return 0;
    if (x()) return x_window(h, NULL, NULL) ? 2 : 0;
    return 2;
}

static void move_to(int from, int to)
{
    Win w = wins[from];
    if (from < to) memmove(&wins[from], &wins[from + 1], (to - from) * sizeof(Win));
    else memmove(&wins[to + 1], &wins[to], (from - to) * sizeof(Win));
    wins[to] = w;
}

static void raise_win(Win *w)
{
    int i = w - wins;
    move_to(i, 0);
    sort_tiers();
}

static void iconic_rect(RECT *r) { r->left = -32000; r->top = -32000; r->right = -32000 + 160; r->bottom = -32000 + 28; }

/* ---------------- user32: windows ---------------- */

typedef BOOL (*WNDENUMPROC)(HWND, LONG_PTR);

API BOOL EnumWindows(WNDENUMPROC fn, LONG_PTR lp)
{
    LOCK;
    sync_table();
    HWND *list = malloc((nwins + 1) * sizeof(HWND));
    int n = 0;
    for (int i = 0; i < nwins; i++) if (!wins[i].own) list[n++] = wins[i].hwnd;
    UNLOCK;
    /* called back without the lock: the callback calls in again */
    for (int i = 0; i < n; i++) if (!fn(list[i], lp)) break;
    free(list);
    return 1;
}

/* The listed window whose child window is h (handle hwnd+1), with the child's rect. */
static Win *child_of(HWND h, RECT *r)
{
    Win *w = listed(h) ? find(h - 1) : NULL;
    if (!w || w->own || !w->child[0]) return NULL;
    if (r) *r = (RECT){ w->rect.left + w->child_in.left, w->rect.top + w->child_in.top,
                        w->rect.right - w->child_in.right, w->rect.bottom - w->child_in.bottom };
    return w;
}

API BOOL EnumChildWindows(HWND parent, WNDENUMPROC fn, LONG_PTR lp)
{
    LOCK;
    Win *w = find(parent);
    int has = w && !w->own && w->child[0];
    UNLOCK;
    if (has) fn(parent + 1, lp);
    return has;
}

API BOOL IsWindow(HWND h) { LOCK; int k = kind(h); UNLOCK; return k != 0; }

API BOOL IsWindowVisible(HWND h)
{
    LOCK;
    Win *w = find(h);
    int v = 0;
    if (w && !w->own) v = (w->style & WS_VISIBLE) != 0;
    else if ((w = child_of(h, NULL))) v = (w->style & WS_VISIBLE) != 0;
    else if (!listed(h) && h) { if (!x() || !x_window(h, NULL, &v)) v = !x(); }
    UNLOCK;
    return v;
}

API BOOL IsIconic(HWND h) { LOCK; Win *w = find(h); int r = w && (w->style & WS_MINIMIZE); UNLOCK; return r; }
API BOOL IsZoomed(HWND h) { LOCK; Win *w = find(h); int r = w && (w->style & WS_MAXIMIZE); UNLOCK; return r; }
API BOOL IsHungAppWindow(HWND h) { (void)h; return 0; }

API HWND GetForegroundWindow(void)
{
    LOCK;
    sync_table();
    if (foreground && kind(foreground) == 0) foreground = 0;
    HWND h = foreground;
    if (!h) for (int i = 0; i < nwins && !h; i++) if (!wins[i].own && (wins[i].style & WS_VISIBLE)) h = wins[i].hwnd;
    UNLOCK;
    return h;
}

/* The program's own window comes to the front: its top-level X window is raised. */
static void x_raise(HWND h)
{
    if (!x_window(h, NULL, NULL)) return;
    x_begin();
    XRaiseWindow(dpy, x_top(h));
    x_end();
}

API BOOL SetForegroundWindow(HWND h)
{
    LOCK;
    int ok = kind(h) != 0;
    if (ok) {
        foreground = h;
        Win *w = find(h);
        if (w && !w->own) { raise_win(w); write_table(); }
        else x_raise(h);
    }
    UNLOCK;
    return ok;
}

API BOOL AllowSetForegroundWindow(uint32_t pid) { (void)pid; return 1; }

API HWND GetAncestor(HWND h, uint32_t flags)
{
    LOCK;
    int k = kind(h);
    UNLOCK;
    if (!k) return 0;
    return flags == 1 ? 0 : h;   /* GA_PARENT of a top-level window is the desktop; GA_ROOT/GA_ROOTOWNER is itself */
}

API HWND GetWindow(HWND h, uint32_t cmd)
{
    LOCK;
    HWND r = 0;
    int k = kind(h), i = index_of(h);
    errno = k ? 0 : ERROR_INVALID_WINDOW_HANDLE;
    if (k == 1) {
        int j = -1;
        if (cmd == 0) j = 0;                       /* GW_HWNDFIRST */
        else if (cmd == 1) j = nwins - 1;          /* GW_HWNDLAST */
        else if (cmd == 2) j = i + 1;              /* GW_HWNDNEXT */
        else if (cmd == 3) j = i - 1;              /* GW_HWNDPREV */
        while (j >= 0 && j < nwins && wins[j].own) j += cmd == 3 || cmd == 1 ? -1 : 1;
        if (j >= 0 && j < nwins) r = wins[j].hwnd;  /* GW_OWNER (4) and GW_CHILD (5): none */
    }
    UNLOCK;
    return r;
}

API uint32_t GetWindowThreadProcessId(HWND h, uint32_t *pid)
{
    LOCK;
    Win *w = find(h);
    int k = kind(h);
    uint32_t p = w && !w->own ? w->pid : k ? (uint32_t)getpid() : 0;
    UNLOCK;
    if (pid) *pid = p;
    if (!p) FAIL(ERROR_INVALID_WINDOW_HANDLE, 0);
    return p;   /* the process's main thread has the process's id */
}

API BOOL GetWindowRect(HWND h, RECT *r)
{
    LOCK;
    Win *w = find(h);
    int ok = 1;
    if (w && !w->own) *r = w->rect;
    else if (child_of(h, r)) ;
    else if (!x_frame(h, r)) ok = 0;
    UNLOCK;
    if (!ok) FAIL(ERROR_INVALID_WINDOW_HANDLE, 0);
    return 1;
}

static void show(Win *w, int cmd)
{
    RECT work;
    long was = w->style;
    switch (cmd) {
    case 0: w->style &= ~WS_VISIBLE; return;                                   /* SW_HIDE */
    case 5: case 8: w->style |= WS_VISIBLE; return;                            /* SW_SHOW, SW_SHOWNA */
    case 2: case 6: case 7: case 11:                                           /* minimize */
        if (!(was & WS_MINIMIZE)) w->restore_max = (was & WS_MAXIMIZE) != 0;
        w->style = (w->style & ~WS_MAXIMIZE) | WS_MINIMIZE | (cmd == 2 || cmd == 7 ? WS_VISIBLE : 0);
        iconic_rect(&w->rect);
        return;
    case 3:                                                                    /* SW_SHOWMAXIMIZED */
        w->style = (w->style & ~WS_MINIMIZE) | WS_MAXIMIZE | WS_VISIBLE;
        if (screen_rect(&work)) w->rect = work;
        return;
    case 4: case 1: case 9: case 10:                                           /* SHOWNOACTIVATE, SHOWNORMAL, RESTORE, SHOWDEFAULT */
        if ((was & WS_MINIMIZE) && w->restore_max && cmd != 1) { show(w, 3); return; }
        if (cmd == 4 && !(was & WS_MINIMIZE)) { w->style |= WS_VISIBLE; return; }
        w->style = (w->style & ~(WS_MINIMIZE | WS_MAXIMIZE)) | WS_VISIBLE;
        w->rect = w->normal;
        return;
    }
}

API BOOL ShowWindow(HWND h, int cmd)
{
    LOCK;
    Win *w = find(h);
    int was;
    if (w && !w->own) {
        was = (w->style & WS_VISIBLE) != 0;
        show(w, cmd);
        if (cmd == 1 || cmd == 3 || cmd == 5 || cmd == 9 || cmd == 10) foreground = h;   /* the activating commands */
        write_table();
    } else {
        int v = 1;
        if (!x_window(h, NULL, &v)) v = kind(h) != 0;
        else if (cmd == 1 || cmd == 9) {           /* SW_SHOWNORMAL, SW_RESTORE: shown, a minimized one restored (see wm_loop) */
            x_begin();
            XMapWindow(dpy, x_top(h));
            x_end();
        }
        was = v;
    }
    UNLOCK;
    return was;
}

API BOOL ShowWindowAsync(HWND h, int cmd)
{
    LOCK;
    int k = kind(h);
    UNLOCK;
    if (!k) FAIL(ERROR_INVALID_WINDOW_HANDLE, 0);
    ShowWindow(h, cmd);
    return 1;
}

API BOOL SetWindowPos(HWND h, HWND after, int x0, int y0, int cx, int cy, uint32_t flags)
{
    LOCK;
    Win *w = find(h);
    int k = kind(h);
    if (w && !w->own) {
        RECT r = w->rect;
        if (!(flags & SWP_NOMOVE)) { r.right += x0 - r.left; r.bottom += y0 - r.top; r.left = x0; r.top = y0; }
        if (!(flags & SWP_NOSIZE)) { r.right = r.left + (cx > w->min.cx ? cx : w->min.cx); r.bottom = r.top + (cy > w->min.cy ? cy : w->min.cy); }
        w->rect = r;
        if (!(w->style & (WS_MINIMIZE | WS_MAXIMIZE))) w->normal = r;
        if (flags & SWP_SHOWWINDOW) w->style |= WS_VISIBLE;
        if (flags & SWP_HIDEWINDOW) w->style &= ~WS_VISIBLE;
        if (!(flags & SWP_NOZORDER)) {
            if (after == HWND_TOPMOST) w->exstyle |= WS_EX_TOPMOST;
            if (after == HWND_NOTOPMOST) w->exstyle &= ~WS_EX_TOPMOST;
            int i = w - wins, j = index_of(after);
            if (after == HWND_BOTTOM) move_to(i, nwins - 1);
            else if (j >= 0 && j != i) move_to(i, j > i ? j : j + 1);
            else if (j < 0) move_to(i, 0);
            sort_tiers();
        }
        if (!(flags & SWP_NOACTIVATE)) foreground = h;
        write_table();
    } else if (k && !listed(h) && (flags & (SWP_NOMOVE | SWP_NOSIZE)) != (SWP_NOMOVE | SWP_NOSIZE) && x()) {
        /* The program's own window: under Mono a Form's handle is its client window, so the
           top-level X window holding it is moved and sized (there is no frame, no window manager). */
        x_begin();
        Window top = x_top(h);
        XWindowAttributes a;
        if (XGetWindowAttributes(dpy, top, &a))
            XMoveResizeWindow(dpy, top, flags & SWP_NOMOVE ? a.x : x0, flags & SWP_NOMOVE ? a.y : y0,
                              flags & SWP_NOSIZE || cx <= 0 ? (unsigned)a.width : (unsigned)cx,
                              flags & SWP_NOSIZE || cy <= 0 ? (unsigned)a.height : (unsigned)cy);
        x_end();
    }
    UNLOCK;
    if (!k) FAIL(ERROR_INVALID_WINDOW_HANDLE, 0);
    return 1;
}

API BOOL GetWindowPlacement(HWND h, WINDOWPLACEMENT *p)
{
    LOCK;
    Win *w = find(h);
    int ok = 1;
    RECT r;
    p->ptMin.x = p->ptMin.y = p->ptMax.x = p->ptMax.y = -1;
    if (w && !w->own) {
        p->flags = (w->style & WS_MINIMIZE) && w->restore_max ? 2 : 0;   /* WPF_RESTORETOMAXIMIZED */
        p->showCmd = (w->style & WS_MINIMIZE) ? 2 : (w->style & WS_MAXIMIZE) ? 3 : 1;
        p->rcNormal = w->normal;
    } else if (x_window(h, &r, NULL)) {
        p->flags = 0; p->showCmd = 1; p->rcNormal = r;
    } else ok = 0;
    UNLOCK;
    if (!ok) FAIL(ERROR_INVALID_WINDOW_HANDLE, 0);
    return 1;
}

API BOOL SetWindowPlacement(HWND h, const WINDOWPLACEMENT *p)
{
    LOCK;
    Win *w = find(h);
    int k = kind(h);
    if (w && !w->own) {
        w->normal = p->rcNormal;
        if (p->flags & 2) w->restore_max = 1;
        w->style &= ~(WS_MINIMIZE | WS_MAXIMIZE);
        w->rect = w->normal;
        show(w, p->showCmd);
        write_table();
    }
    UNLOCK;
    if (!k) FAIL(ERROR_INVALID_WINDOW_HANDLE, 0);
    return 1;
}

API BOOL PostMessageW(HWND h, uint32_t msg, LONG_PTR wp, LONG_PTR lp)
{
    (void)wp; (void)lp;
    LOCK;
    Win *w = find(h);
    int k = h == 0 ? 2 : kind(h);
    if (w && !w->own && msg == WM_CLOSE) {
        int i = w - wins;
        memmove(&wins[i], &wins[i + 1], (nwins - i - 1) * sizeof(Win));
        nwins--;
        if (foreground == h) foreground = 0;
        write_table();
    }
    UNLOCK;
    if (!k) FAIL(ERROR_INVALID_WINDOW_HANDLE, 0);
    return 1;
}

API int GetWindowTextLengthW(HWND h)
{
    LOCK;
    Win *w = find(h);
    int n = w && !w->own ? utf8_to_16(w->title, NULL, 0) : 0;
    UNLOCK;
    return n;
}

API int GetWindowTextW(HWND h, WCHAR *buf, int max)
{
    LOCK;
    Win *w = find(h);
    int n = w && !w->own ? copy_text(w->title, buf, max) : copy_text("", buf, max);
    UNLOCK;
    return n;
}

API int GetClassNameW(HWND h, WCHAR *buf, int max)
{
    LOCK;
    Win *w = find(h);
    int k = kind(h);
    Win *p = child_of(h, NULL);
    int n = w && !w->own ? copy_text(w->cls, buf, max) : copy_text(p ? p->child : "", buf, max);
    UNLOCK;
    if (!k && !p) FAIL(ERROR_INVALID_WINDOW_HANDLE, 0);
    return n;
}

static LONG_PTR get_long(HWND h, int index)
{
    LOCK;
    Win *w = find(h);
    int k = kind(h);
    LONG_PTR v = 0;
    if (w) v = index == GWL_STYLE ? w->style : index == GWL_EXSTYLE ? w->exstyle : 0;
    UNLOCK;
    if (!k) FAIL(ERROR_INVALID_WINDOW_HANDLE, 0);
    if (index != GWL_STYLE && index != GWL_EXSTYLE) FAIL(ERROR_INVALID_INDEX, 0);
    errno = 0;
    return v;
}

static LONG_PTR set_long(HWND h, int index, LONG_PTR value)
{
    if (index != GWL_STYLE && index != GWL_EXSTYLE) FAIL(ERROR_INVALID_INDEX, 0);
    LOCK;
    int k = kind(h);
    Win *w = k ? own(h, 1) : NULL;
    LONG_PTR old = 0;
    if (w) {
        long *field = index == GWL_STYLE ? &w->style : &w->exstyle;
        old = *field;
        *field = (long)(int32_t)value;   /* 32-bit styles, sign-extended as GetWindowLongPtr gives them */
        if (!w->own) { sort_tiers(); write_table(); }
    }
    UNLOCK;
    if (!k) FAIL(ERROR_INVALID_WINDOW_HANDLE, 0);
    errno = 0;
    return old;
}

API int32_t GetWindowLongW(HWND h, int index) { return (int32_t)get_long(h, index); }
API LONG_PTR GetWindowLongPtrW(HWND h, int index) { return get_long(h, index); }
API int32_t SetWindowLongW(HWND h, int index, int32_t v) { return (int32_t)set_long(h, index, (uint32_t)v); }
API LONG_PTR SetWindowLongPtrW(HWND h, int index, LONG_PTR v) { return set_long(h, index, v); }

/* ---------------- gdi objects ---------------- */

enum { O_FREE, O_DC, O_BITMAP, O_RGN, O_PROCESS, O_HOOK, O_WINEVENT, O_SNAPSHOT };
typedef struct {
    int kind;
    /* DC */ HWND wnd; int screen; HGDIOBJ selected; int stretch_mode;
    /* bitmap */ int w, h, topdown, in_dc; uint8_t *bits;
    /* region */ RECT box; int complex;
    /* process */ uint32_t pid;
    /* snapshot: PROCESSENTRY32W records */ uint8_t *procs; int nprocs, next;
} Obj;

#define OBJ_BASE ((intptr_t)0x40000000)
static Obj *objs;
static int nobjs;
static HGDIOBJ stock_bitmap;

static HANDLE new_obj(int kind)
{
    int i = 1;
    while (i < nobjs && objs[i].kind != O_FREE) i++;
    if (i >= nobjs) { int n = nobjs ? nobjs * 2 : 64; objs = realloc(objs, n * sizeof(Obj)); memset(objs + nobjs, 0, (n - nobjs) * sizeof(Obj)); nobjs = n; }
    memset(&objs[i], 0, sizeof(Obj));
    objs[i].kind = kind;
    return OBJ_BASE + i * 8;
}

static Obj *obj(HANDLE h, int kind)
{
    intptr_t i = (h - OBJ_BASE) / 8;
    if (h < OBJ_BASE || (h - OBJ_BASE) % 8 || i <= 0 || i >= nobjs || objs[i].kind != kind) return NULL;
    return &objs[i];
}

static void free_obj(Obj *o) { free(o->bits); free(o->procs); memset(o, 0, sizeof *o); }

API HDC GetDC(HWND h)
{
    LOCK;
    HDC dc = h == 0 || kind(h) ? new_obj(O_DC) : 0;
    if (dc) { obj(dc, O_DC)->screen = 1; obj(dc, O_DC)->wnd = h; }
    UNLOCK;
    return dc;
}

API int ReleaseDC(HWND h, HDC dc)
{
    (void)h;
    LOCK;
    Obj *o = obj(dc, O_DC);
    int ok = o && o->screen;
    if (ok) free_obj(o);
    UNLOCK;
    return ok;
}

API HDC CreateCompatibleDC(HDC dc)
{
    (void)dc;
    LOCK;
    if (!stock_bitmap) { stock_bitmap = new_obj(O_BITMAP); Obj *b = obj(stock_bitmap, O_BITMAP); b->w = b->h = 1; b->bits = calloc(1, 4); }
    HDC m = new_obj(O_DC);
    obj(m, O_DC)->selected = stock_bitmap;
    UNLOCK;
    return m;
}

API BOOL DeleteDC(HDC dc)
{
    LOCK;
    Obj *o = obj(dc, O_DC);
    if (o) {
        Obj *b = obj(o->selected, O_BITMAP);
        if (b) b->in_dc = 0;
        free_obj(o);
    }
    UNLOCK;
    return o != NULL;
}

API HGDIOBJ SelectObject(HDC dc, HGDIOBJ h)
{
    LOCK;
    Obj *o = obj(dc, O_DC), *b = obj(h, O_BITMAP), *r = obj(h, O_RGN);
    HGDIOBJ prev = 0;
    if (o && b && !o->screen && (!b->in_dc || o->selected == h)) {
        Obj *old = obj(o->selected, O_BITMAP);
        if (old) old->in_dc = 0;
        prev = o->selected;
        o->selected = h;
        if (h != stock_bitmap) b->in_dc = 1;
    } else if (o && r) prev = (HGDIOBJ)(r->complex ? 3 : 2);   /* a region selects as the clip: returns its type */
    UNLOCK;
    return prev;
}

API BOOL DeleteObject(HGDIOBJ h)
{
    LOCK;
    Obj *b = obj(h, O_BITMAP), *r = obj(h, O_RGN);
    int ok = (b && !b->in_dc) || r;
    if (h == stock_bitmap) ok = 1;
    else if (ok) free_obj(b ? b : r);
    UNLOCK;
    return ok;
}

API HGDIOBJ CreateDIBSection(HDC dc, const BITMAPINFOHEADER *bi, uint32_t usage, void **bits, HANDLE section, uint32_t offset)
{
    (void)dc; (void)usage; (void)section; (void)offset;
    if (bits) *bits = NULL;
    if (!bi || bi->biBitCount != 32 || bi->biWidth <= 0 || bi->biHeight == 0 || bi->biCompression != 0)
        FAIL(ERROR_INVALID_PARAMETER, 0);
    int w = bi->biWidth, h = bi->biHeight < 0 ? -bi->biHeight : bi->biHeight;
    uint8_t *p = calloc((size_t)w * h, 4);
    if (!p) FAIL(8, 0);   /* ERROR_NOT_ENOUGH_MEMORY */
    LOCK;
    HGDIOBJ hb = new_obj(O_BITMAP);
    Obj *b = obj(hb, O_BITMAP);
    b->w = w; b->h = h; b->topdown = bi->biHeight < 0; b->bits = p;
    UNLOCK;
    if (bits) *bits = p;
    return hb;
}

/* A DIB section's BITMAP (32 bytes) or DIBSECTION (104 bytes); returns the bytes written. */
API int GetObjectA(HGDIOBJ h, int size, void *out)
{
    LOCK;
    Obj *b = obj(h, O_BITMAP);
    int n = 0;
    if (b && out && (size == 32 || size >= 104)) {
        uint8_t *p = out;
        int32_t bm[4] = { 0, b->w, b->h, b->w * 4 };
        uint16_t planes_bpp[2] = { 1, 32 };
        memset(p, 0, size >= 104 ? 104 : 32);
        memcpy(p, bm, 16); memcpy(p + 16, planes_bpp, 4); memcpy(p + 24, &b->bits, 8);
        if (size >= 104) {
            int32_t hdr[3] = { 40, b->w, b->topdown ? -b->h : b->h };
            uint32_t img = (uint32_t)(b->w * b->h * 4);
            memcpy(p + 32, hdr, 12); memcpy(p + 44, planes_bpp, 4); memcpy(p + 52, &img, 4);
        }
        n = size >= 104 ? 104 : 32;
    }
    UNLOCK;
    return n;
}

/* Pixel (x, y) counted from the top of a 32-bit DIB. */
static uint8_t *pixel(Obj *b, int x0, int y0)
{
    int row = b->topdown ? y0 : b->h - 1 - y0;
    return b->bits + ((size_t)row * b->w + x0) * 4;
}

API HGDIOBJ CreateRectRgn(int l, int t, int r, int b)
{
    LOCK;
    HGDIOBJ h = new_obj(O_RGN);
    Obj *o = obj(h, O_RGN);
    o->box.left = l < r ? l : r; o->box.right = l < r ? r : l;
    o->box.top = t < b ? t : b; o->box.bottom = t < b ? b : t;
    UNLOCK;
    return h;
}

API HGDIOBJ CreatePolygonRgn(const POINT *pts, int n, int mode)
{
    (void)mode;
    if (!pts || n < 3) return 0;
    RECT box = { pts[0].x, pts[0].y, pts[0].x, pts[0].y };
    for (int i = 1; i < n; i++) {
        if (pts[i].x < box.left) box.left = pts[i].x;
        if (pts[i].x > box.right) box.right = pts[i].x;
        if (pts[i].y < box.top) box.top = pts[i].y;
        if (pts[i].y > box.bottom) box.bottom = pts[i].y;
    }
    /* a polygon that isn't an axis-aligned rectangle is a complex region */
    int rect = n == 4;
    for (int i = 0; i < n && rect; i++)
        rect = (pts[i].x == box.left || pts[i].x == box.right) && (pts[i].y == box.top || pts[i].y == box.bottom);
    HGDIOBJ h = CreateRectRgn(box.left, box.top, box.right, box.bottom);
    LOCK;
    obj(h, O_RGN)->complex = !rect;
    UNLOCK;
    return h;
}

API int SetWindowRgn(HWND h, HGDIOBJ rgn, BOOL redraw)
{
    (void)redraw;
    LOCK;
    int k = kind(h);
    Obj *r = obj(rgn, O_RGN);
    Win *w = k ? own(h, 1) : NULL;
    if (w) {
        w->has_rgn = r != NULL;
        if (r) { w->rgn = r->box; w->rgn_complex = r->complex; free_obj(r); }   /* the system owns the region now */
        if (!w->own) write_table();
    }
    UNLOCK;
    if (!k) FAIL(ERROR_INVALID_WINDOW_HANDLE, 0);
    return 1;
}

API int GetWindowRgnBox(HWND h, RECT *box)
{
    LOCK;
    Win *w = find(h);
    int type = 0;   /* ERROR: no window region */
    if (w && w->has_rgn) { *box = w->rgn; type = w->rgn_complex ? 3 : 2; }
    UNLOCK;
    return type;
}

API int SetStretchBltMode(HDC dc, int mode)
{
    LOCK;
    Obj *o = obj(dc, O_DC);
    int prev = 0;
    if (o) { prev = o->stretch_mode ? o->stretch_mode : 1; o->stretch_mode = mode; }   /* BLACKONWHITE by default */
    UNLOCK;
    return prev;
}

API BOOL SetBrushOrgEx(HDC dc, int x0, int y0, POINT *prev)
{
    (void)x0; (void)y0;
    if (prev) prev->x = prev->y = 0;
    LOCK;
    Obj *o = obj(dc, O_DC);
    UNLOCK;
    return o != NULL;
}

/* Copies (and scales) a source rectangle into the destination DC's bitmap. The source is a DIB or
 * the screen (read from the X root window); HALFTONE averages, the other modes pick a pixel. */
API BOOL StretchBlt(HDC dst, int xd, int yd, int wd, int hd, HDC src, int xs, int ys, int ws, int hs, uint32_t rop)
{
    if (rop != 0x00CC0020 || wd <= 0 || hd <= 0 || ws <= 0 || hs <= 0) FAIL(ERROR_INVALID_PARAMETER, 0);   /* SRCCOPY only */
    LOCK;
    Obj *d = obj(dst, O_DC), *s = obj(src, O_DC);
    Obj *db = d ? obj(d->selected, O_BITMAP) : NULL, *sb = s && !s->screen ? obj(s->selected, O_BITMAP) : NULL;
    XImage *img = NULL;
    RECT scr, cut = { xs, ys, xs + ws, ys + hs };
    if (s && s->screen && screen_rect(&scr)) {
        if (cut.left < 0) cut.left = 0;
        if (cut.top < 0) cut.top = 0;
        if (cut.right > scr.right) cut.right = scr.right;
        if (cut.bottom > scr.bottom) cut.bottom = scr.bottom;
        if (cut.right > cut.left && cut.bottom > cut.top) {
            x_begin();
            img = XGetImage(dpy, DefaultRootWindow(dpy), cut.left, cut.top, cut.right - cut.left, cut.bottom - cut.top, AllPlanes, ZPixmap);
            x_end();
        }
    }
    if (!db || (!sb && !(s && s->screen))) { if (img) XDestroyImage(img); UNLOCK; FAIL(ERROR_INVALID_HANDLE, 0); }
    int halftone = d->stretch_mode == 4;
    for (int y = 0; y < hd; y++) {
        int ty = yd + y;
        if (ty < 0 || ty >= db->h) continue;
        int y1 = ys + (int)((long)y * hs / hd), y2 = ys + (int)((long)(y + 1) * hs / hd);
        if (y2 <= y1 || !halftone) y2 = y1 + 1;
        for (int xx = 0; xx < wd; xx++) {
            int tx = xd + xx;
            if (tx < 0 || tx >= db->w) continue;
            int x1 = xs + (int)((long)xx * ws / wd), x2 = xs + (int)((long)(xx + 1) * ws / wd);
            if (x2 <= x1 || !halftone) x2 = x1 + 1;
            unsigned sum[4] = { 0, 0, 0, 0 }, cnt = 0;
            for (int sy = y1; sy < y2; sy++)
                for (int sx = x1; sx < x2; sx++) {
                    uint32_t c = 0;   /* outside the source: black */
                    if (sb) { if (sx >= 0 && sy >= 0 && sx < sb->w && sy < sb->h) memcpy(&c, pixel(sb, sx, sy), 4); }
                    else if (img && sx >= cut.left && sy >= cut.top && sx < cut.right && sy < cut.bottom)
                        c = (uint32_t)XGetPixel(img, sx - cut.left, sy - cut.top) & 0xFFFFFF;   /* GDI leaves alpha 0 */
                    for (int i = 0; i < 4; i++) sum[i] += (c >> (8 * i)) & 255;
                    cnt++;
                }
            uint8_t *p = pixel(db, tx, ty);
            for (int i = 0; i < 4; i++) p[i] = (uint8_t)(sum[i] / cnt);
        }
    }
    if (img) XDestroyImage(img);
    UNLOCK;
    return 1;
}

/* ---------------- layered windows ---------------- */

/* Puts the source DC's DIB into the program's own X window (the program paints premultiplied
 * BGRA; without a compositor the pixels are shown as they are). Only the window's owner may do
 * this, so listed windows are refused. */
API BOOL UpdateLayeredWindow(HWND h, HDC dst, POINT *ptDst, SIZE *size, HDC src, POINT *ptSrc,
                             uint32_t key, void *blend, uint32_t flags)
{
    (void)dst; (void)key; (void)blend; (void)flags;
    LOCK;
    Win *w = find(h);
    RECT wr, tr;
    if ((w && !w->own) || !x_window(h, &wr, NULL)) { UNLOCK; FAIL(w ? ERROR_ACCESS_DENIED : ERROR_INVALID_WINDOW_HANDLE, 0); }
    Obj *s = src ? obj(src, O_DC) : NULL;
    Obj *b = s ? obj(s->selected, O_BITMAP) : NULL;
    if (!src) { UNLOCK; return 1; }   /* only moving, which the program never asks for */
    if (!b || s->selected == stock_bitmap) { UNLOCK; FAIL(ERROR_INVALID_PARAMETER, 0); }
    Window top = x_frame(h, &tr);
    int sx = ptSrc ? ptSrc->x : 0, sy = ptSrc ? ptSrc->y : 0;
    int cw = size ? size->cx : tr.right - tr.left, ch = size ? size->cy : tr.bottom - tr.top;
    if (sx < 0 || sy < 0 || cw <= 0 || ch <= 0 || sx + cw > b->w || sy + ch > b->h) { UNLOCK; FAIL(ERROR_INVALID_PARAMETER, 0); }
    XWindowAttributes a;
    x_begin();
    /* As on Windows, the window takes the place and size it is given: its top-level X window, and
       the client window in it, which Mono would size only later (a layered window has no frame). */
    int nx = ptDst ? ptDst->x : tr.left, ny = ptDst ? ptDst->y : tr.top;
    if (nx != tr.left || ny != tr.top || cw != tr.right - tr.left || ch != tr.bottom - tr.top)
        XMoveResizeWindow(dpy, top, nx, ny, (unsigned)cw, (unsigned)ch);
    if (top != (Window)h && (cw != wr.right - wr.left || ch != wr.bottom - wr.top))
        XResizeWindow(dpy, (Window)h, (unsigned)cw, (unsigned)ch);
    XGetWindowAttributes(dpy, (Window)h, &a);
    int ok = 0;
    if (x_end() && (a.depth == 24 || a.depth == 32)) {
        uint8_t *data = b->bits;
        if (!b->topdown) {   /* bottom-up DIB: hand X the rows top first */
            data = malloc((size_t)b->w * b->h * 4);
            for (int y = 0; y < b->h; y++) memcpy(data + (size_t)y * b->w * 4, pixel(b, 0, y), (size_t)b->w * 4);
        }
        XImage *img = XCreateImage(dpy, a.visual, a.depth, ZPixmap, 0, (char *)data, b->w, b->h, 32, b->w * 4);
        if (img) {
            img->byte_order = LSBFirst;   /* BGRA in memory */
            x_begin();
            /* X without a compositor has no per-pixel alpha: as on Windows, fully transparent
               pixels neither show nor take the mouse, so they are cut out of the window's shape. */
            int stride = (cw + 7) / 8;
            char *bits = calloc((size_t)stride * ch, 1);
            for (int y = 0; y < ch; y++)
                for (int x = 0; x < cw; x++)
                    if (data[((size_t)(sy + y) * b->w + sx + x) * 4 + 3]) bits[(size_t)y * stride + x / 8] |= (char)(1 << (x % 8));
            Pixmap mask = XCreateBitmapFromData(dpy, (Window)h, bits, (unsigned)cw, (unsigned)ch);
            /* Mono's Handle is the client window; its top-level frame window is shaped too. */
            Window win = (Window)h, root, parent, *kids; unsigned nk; int ox = 0, oy = 0;
            for (;;) {
                XShapeCombineMask(dpy, win, ShapeBounding, ox, oy, mask, ShapeSet);
                XShapeCombineMask(dpy, win, ShapeInput, ox, oy, mask, ShapeSet);
                if (!XQueryTree(dpy, win, &root, &parent, &kids, &nk)) break;
                if (kids) XFree(kids);
                if (parent == root || !parent) break;
                Window child;
                XTranslateCoordinates(dpy, (Window)h, parent, 0, 0, &ox, &oy, &child);
                win = parent;
            }
            XFreePixmap(dpy, mask);
            free(bits);
            /* Drawn after the shape is set: X keeps no pixels drawn outside the shape it had. */
            GC gc = XCreateGC(dpy, (Window)h, 0, NULL);
            XPutImage(dpy, (Window)h, gc, img, sx, sy, 0, 0, cw, ch);
            XFreeGC(dpy, gc);
            ok = x_end();
            img->data = NULL;
            XDestroyImage(img);
        }
        if (data != b->bits) free(data);
    }
    UNLOCK;
    if (!ok) FAIL(ERROR_INVALID_WINDOW_HANDLE, 0);
    return 1;
}

API BOOL SetWindowDisplayAffinity(HWND h, uint32_t aff)
{
    LOCK;
    Win *w = find(h);
    int k = kind(h);
    if (w && !w->own) { UNLOCK; FAIL(ERROR_ACCESS_DENIED, 0); }   /* only for the caller's own windows */
    if (k) own(h, 1)->affinity = aff;
    UNLOCK;
    if (!k) FAIL(ERROR_INVALID_WINDOW_HANDLE, 0);
    return 1;
}

API BOOL GetWindowDisplayAffinity(HWND h, uint32_t *aff)
{
    LOCK;
    Win *w = find(h);
    int k = kind(h);
    if (aff) *aff = w ? w->affinity : 0;
    UNLOCK;
    if (!k) FAIL(ERROR_INVALID_WINDOW_HANDLE, 0);
    return 1;
}

/* ---------------- input ---------------- */

API BOOL TrackMouseEvent(TRACKMOUSEEVENT *t)
{
    if (!t || t->cbSize != sizeof(TRACKMOUSEEVENT)) FAIL(ERROR_INVALID_PARAMETER, 0);
    return 1;
}

/* The input goes to the foreground window; listed windows take no input, so it is only counted. */
API uint32_t SendInput(uint32_t n, void *inputs, int cb)
{
    if (!inputs || cb != 40) FAIL(ERROR_INVALID_PARAMETER, 0);   /* sizeof(INPUT) on 64-bit */
    return n;
}

API BOOL GetCursorPos(POINT *p)
{
    LOCK;
    Window root, child;
    int rx = 0, ry = 0, wx, wy;
    unsigned mask;
    int ok = x() && XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, &rx, &ry, &wx, &wy, &mask);
    UNLOCK;
    if (p) { p->x = rx; p->y = ry; }
    return ok;
}

static KeySym vk_keysym(int vk, int right)
{
    if ((vk >= '0' && vk <= '9') || (vk >= 'A' && vk <= 'Z')) return vk >= 'A' ? XK_a + (vk - 'A') : XK_0 + (vk - '0');
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    switch (vk) {
    case 0x08: return XK_BackSpace;  case 0x09: return XK_Tab;     case 0x0D: return XK_Return;
    case 0x10: return right ? XK_Shift_R : XK_Shift_L;   case 0x11: return right ? XK_Control_R : XK_Control_L;
    case 0x12: return right ? XK_Alt_R : XK_Alt_L;       case 0x1B: return XK_Escape;
    case 0x20: return XK_space;      case 0x25: return XK_Left;    case 0x26: return XK_Up;
    case 0x27: return XK_Right;      case 0x28: return XK_Down;    case 0x2C: return XK_Print;
    case 0x2E: return XK_Delete;     case 0x5B: return XK_Super_L; case 0x5C: return XK_Super_R;
    case 0xA0: return XK_Shift_L;    case 0xA1: return XK_Shift_R; case 0xA2: return XK_Control_L;
    case 0xA3: return XK_Control_R;  case 0xA4: return XK_Alt_L;   case 0xA5: return XK_Alt_R;
    }
    return NoSymbol;
}

/* Whether the key (or mouse button) is down now, read from the X server. */
API int16_t GetAsyncKeyState(int vk)
{
    LOCK;
    int down = 0;
    if (x()) {
        if (vk == 1 || vk == 2 || vk == 4) {   /* VK_LBUTTON, VK_RBUTTON, VK_MBUTTON */
            Window root, child;
            int a, b, c, d;
            unsigned mask = 0;
            XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, &a, &b, &c, &d, &mask);
            down = (mask & (vk == 1 ? Button1Mask : vk == 2 ? Button3Mask : Button2Mask)) != 0;
        } else {
            char keys[32];
            XQueryKeymap(dpy, keys);
            for (int right = 0; right < 2 && !down; right++) {
                KeySym ks = vk_keysym(vk, right);
                KeyCode kc = ks == NoSymbol ? 0 : XKeysymToKeycode(dpy, ks);
                down = kc && (keys[kc / 8] & (1 << (kc % 8)));
            }
        }
    }
    UNLOCK;
    return down ? (int16_t)0x8000 : 0;
}

/* ---------------- hooks: a handle, never a call back ---------------- */

API HANDLE SetWindowsHookExW(int id, void *proc, HANDLE mod, uint32_t thread)
{
    (void)mod; (void)thread;
    if (!proc || id < -1 || id > 14) FAIL(ERROR_INVALID_PARAMETER, 0);
    LOCK; HANDLE h = new_obj(O_HOOK); UNLOCK;
    return h;
}

API BOOL UnhookWindowsHookEx(HANDLE h)
{
    LOCK; Obj *o = obj(h, O_HOOK); if (o) free_obj(o); UNLOCK;
    if (!o) FAIL(1404, 0);   /* ERROR_INVALID_HOOK_HANDLE */
    return 1;
}

API LONG_PTR CallNextHookEx(HANDLE h, int code, LONG_PTR wp, LONG_PTR lp) { (void)h; (void)code; (void)wp; (void)lp; return 0; }

API HANDLE SetWinEventHook(uint32_t min, uint32_t max, HANDLE mod, void *proc, uint32_t pid, uint32_t tid, uint32_t flags)
{
    (void)mod; (void)pid; (void)tid; (void)flags;
    if (!proc || min > max) return 0;
    LOCK; HANDLE h = new_obj(O_WINEVENT); UNLOCK;
    return h;
}

API BOOL UnhookWinEvent(HANDLE h)
{
    LOCK; Obj *o = obj(h, O_WINEVENT); if (o) free_obj(o); UNLOCK;
    return o != NULL;
}

/* ---------------- hotkeys: registered, never pressed ---------------- */

typedef struct { HWND hwnd; int id; uint32_t mods, vk; } HotKey;
static HotKey *hotkeys;
static int nhotkeys;

API BOOL RegisterHotKey(HWND h, int id, uint32_t mods, uint32_t vk)
{
    LOCK;
    int taken = 0;
    for (int i = 0; i < nhotkeys; i++)
        if ((hotkeys[i].mods & 0xF) == (mods & 0xF) && hotkeys[i].vk == vk) taken = 1;   /* MOD_NOREPEAT aside */
    if (!taken) {
        hotkeys = realloc(hotkeys, (nhotkeys + 1) * sizeof(HotKey));
        hotkeys[nhotkeys++] = (HotKey){ h, id, mods, vk };
    }
    UNLOCK;
    if (taken) FAIL(1409, 0);   /* ERROR_HOTKEY_ALREADY_REGISTERED */
    return 1;
}

API BOOL UnregisterHotKey(HWND h, int id)
{
    LOCK;
    int found = 0;
    for (int i = 0; i < nhotkeys; i++)
        if (hotkeys[i].hwnd == h && hotkeys[i].id == id) { hotkeys[i] = hotkeys[--nhotkeys]; found = 1; break; }
    UNLOCK;
    if (!found) FAIL(1419, 0);  /* ERROR_HOTKEY_NOT_REGISTERED */
    return 1;
}

/* ---------------- cross-process messages ---------------- */

/* Finds a listed top-level window by class and title after `after`; message-only windows
 * (parent HWND_MESSAGE) and child windows are never listed. */
API HWND FindWindowExW(HWND parent, HWND after, const WCHAR *cls, const WCHAR *title)
{
    if (parent != 0) return 0;
    char c[1024], t[1024];
    if (cls) utf16_to_8(cls, c, sizeof c);
    if (title) utf16_to_8(title, t, sizeof t);
    LOCK;
    sync_table();
    HWND r = 0;
    int i = after ? index_of(after) + 1 : 0;
    for (; i > 0 || !after; i++) {
        if (i >= nwins) break;
        Win *w = &wins[i];
        if (!w->own && (!cls || !strcasecmp(w->cls, c)) && (!title || !strcmp(w->title, t))) { r = w->hwnd; break; }
    }
    UNLOCK;
    return r;
}

/* Listed windows are other programs that don't answer; a message to them times out. */
API LONG_PTR SendMessageTimeoutA(HWND h, uint32_t msg, LONG_PTR wp, void *lp, uint32_t flags, uint32_t timeout, LONG_PTR *result)
{
    (void)msg; (void)wp; (void)lp; (void)flags; (void)timeout;
    if (result) *result = 0;
    LOCK; int k = kind(h); UNLOCK;
    FAIL(k ? 1460 : ERROR_INVALID_WINDOW_HANDLE, 0);   /* ERROR_TIMEOUT */
}

/* ---------------- monitors and DPI: the X screen at 96 dpi ---------------- */

#define THE_MONITOR ((HMONITOR)0x10001)

static HMONITOR monitor_for(const RECT *r, uint32_t flags)
{
    RECT s;
    if (!screen_rect(&s)) return 0;
    int hit = r->left < s.right && r->right > s.left && r->top < s.bottom && r->bottom > s.top;
    return hit || flags != 0 ? THE_MONITOR : 0;   /* MONITOR_DEFAULTTONULL (0) gives none off screen */
}

API HMONITOR MonitorFromWindow(HWND h, uint32_t flags)
{
    RECT r;
    LOCK;
    HMONITOR m = 0;
    if (GetWindowRect(h, &r)) m = monitor_for(&r, flags);
    else if (flags && screen_rect(&r)) m = THE_MONITOR;
    UNLOCK;
    return m;
}

API HMONITOR MonitorFromPoint(POINT p, uint32_t flags)
{
    RECT r = { p.x, p.y, p.x + 1, p.y + 1 };
    LOCK; HMONITOR m = monitor_for(&r, flags); UNLOCK;
    return m;
}

API HMONITOR MonitorFromRect(const RECT *r, uint32_t flags)
{
    LOCK; HMONITOR m = monitor_for(r, flags); UNLOCK;
    return m;
}

API BOOL GetMonitorInfoW(HMONITOR m, MONITORINFOEXW *mi)
{
    RECT s;
    LOCK; int ok = m == THE_MONITOR && screen_rect(&s); UNLOCK;
    if (!ok || !mi || (mi->cbSize != 40 && mi->cbSize != (int)sizeof(MONITORINFOEXW))) return 0;
    mi->rcMonitor = mi->rcWork = s;
    mi->rcWork.bottom -= TASKBAR;     /* the work area ends above the taskbar */
    mi->dwFlags = 1;                  /* MONITORINFOF_PRIMARY */
    if (mi->cbSize == (int)sizeof(MONITORINFOEXW)) copy_text("\\\\.\\DISPLAY1", mi->szDevice, 32);
    return 1;
}

API uint32_t GetDpiForWindow(HWND h) { return IsWindow(h) ? 96 : 0; }

API int GetDpiForMonitor(HMONITOR m, int type, uint32_t *dx, uint32_t *dy)
{
    if (m != THE_MONITOR || type < 0 || type > 2 || !dx || !dy) return E_INVALIDARG;
    *dx = *dy = 96;
    return S_OK;
}

/* Awareness contexts are Windows' pseudo handles (-1 unaware ... -5 unaware GDI-scaled). The
 * program's windows have what it set with SetProcessDpiAwarenessContext; listed windows are taken
 * as per-monitor v2. */
static HANDLE process_awareness = -1;   /* unaware until the program sets it */

API BOOL SetProcessDpiAwarenessContext(HANDLE c)
{
    if (c > -1 || c < -5) FAIL(ERROR_INVALID_PARAMETER, 0);
    LOCK;
    int set = process_awareness != -1;
    if (!set) process_awareness = c;
    UNLOCK;
    if (set) FAIL(ERROR_ACCESS_DENIED, 0);   /* it can be set once */
    return 1;
}

API HANDLE GetThreadDpiAwarenessContext(void) { return process_awareness; }

API HANDLE GetWindowDpiAwarenessContext(HWND h)
{
    LOCK;
    Win *w = find(h);
    int k = kind(h);
    UNLOCK;
    return !k ? 0 : w && !w->own ? -4 : process_awareness;
}

API int GetAwarenessFromDpiAwarenessContext(HANDLE c)
{
    switch (c) { case -1: case -5: return 0; case -2: return 1; case -3: case -4: return 2; }
    return -1;
}

API BOOL AreDpiAwarenessContextsEqual(HANDLE a, HANDLE b) { return GetAwarenessFromDpiAwarenessContext(a) >= 0 && a == b; }

/* ---------------- dwmapi ---------------- */

API int DwmSetWindowAttribute(HWND h, int attr, const void *value, int cb)
{
    (void)attr;
    if (!value || cb <= 0) return E_INVALIDARG;
    return IsWindow(h) ? S_OK : E_HANDLE;
}

/* DWMWA_EXTENDED_FRAME_BOUNDS: a sizable listed window has Windows 10's invisible 7-pixel resize
 * borders left, right and bottom; DWMWA_CLOAKED: nothing is cloaked. */
API int DwmGetWindowAttribute(HWND h, int attr, void *value, int cb)
{
    if (!value) return E_INVALIDARG;
    if (!IsWindow(h)) return E_HANDLE;
    if (attr == 14 && cb == 4) { *(int32_t *)value = 0; return S_OK; }
    if (attr != 9 || cb != (int)sizeof(RECT)) return E_INVALIDARG;
    RECT r;
    if (!GetWindowRect(h, &r)) return E_HANDLE;
    LOCK;
    Win *w = find(h);
    if (w && !w->own && (w->style & WS_THICKFRAME) && !(w->style & (WS_MINIMIZE | WS_MAXIMIZE))) {
        r.left += 7; r.right -= 7; r.bottom -= 7;
    }
    UNLOCK;
    *(RECT *)value = r;
    return S_OK;
}

/* ---------------- kernel32, ntdll: processes are Linux processes ---------------- */

API HANDLE GetModuleHandleW(const WCHAR *name)
{
    char n[1024];
    void *m;
    if (!name) m = dlopen(NULL, RTLD_LAZY);
    else { utf16_to_8(name, n, sizeof n); m = dlopen(n, RTLD_LAZY | RTLD_NOLOAD); }
    if (!m) FAIL(ERROR_MOD_NOT_FOUND, 0);
    return (HANDLE)m;
}

API HANDLE OpenProcess(uint32_t access, BOOL inherit, uint32_t pid)
{
    (void)access; (void)inherit;
    if (pid == 0 || (kill((pid_t)pid, 0) != 0 && errno != EPERM)) FAIL(ERROR_INVALID_PARAMETER, 0);
    LOCK;
    HANDLE h = new_obj(O_PROCESS);
    obj(h, O_PROCESS)->pid = pid;
    UNLOCK;
    return h;
}

API BOOL CloseHandle(HANDLE h)
{
    LOCK; Obj *o = obj(h, O_PROCESS); if (!o) o = obj(h, O_SNAPSHOT); if (o) free_obj(o); UNLOCK;
    if (!o) FAIL(ERROR_INVALID_HANDLE, 0);
    return 1;
}

static uint32_t process_pid(HANDLE h) { LOCK; Obj *o = obj(h, O_PROCESS); uint32_t p = o ? o->pid : 0; UNLOCK; return p; }

API BOOL QueryFullProcessImageNameW(HANDLE h, uint32_t flags, WCHAR *buf, uint32_t *size)
{
    (void)flags;
    uint32_t pid = process_pid(h);
    if (!pid) FAIL(ERROR_INVALID_HANDLE, 0);
    char link[64], path[4096];
    snprintf(link, sizeof link, "/proc/%u/exe", pid);
    ssize_t n = readlink(link, path, sizeof path - 1);
    if (n < 0) FAIL(ERROR_ACCESS_DENIED, 0);
    path[n] = 0;
    int units = utf8_to_16(path, NULL, 0);
    if (!size || (uint32_t)units + 1 > *size) FAIL(ERROR_INSUFFICIENT_BUFFER, 0);
    *size = (uint32_t)copy_text(path, buf, units + 1);
    return 1;
}

/* ProcessCommandLineInformation (60): a UNICODE_STRING followed by the command line, its
 * arguments from /proc joined with spaces, quoted where they hold a space. */
API int32_t NtQueryInformationProcess(HANDLE h, int cls, void *info, uint32_t len, uint32_t *ret_len)
{
    uint32_t pid = process_pid(h);
    if (!pid) return (int32_t)0xC0000008;                 /* STATUS_INVALID_HANDLE */
    if (cls != 60) return (int32_t)0xC0000003;            /* STATUS_INVALID_INFO_CLASS */
    char p[64], raw[32768], line[65536];
    snprintf(p, sizeof p, "/proc/%u/cmdline", pid);
    FILE *f = fopen(p, "r");
    if (!f) return (int32_t)0xC0000022;                   /* STATUS_ACCESS_DENIED */
    size_t n = fread(raw, 1, sizeof raw - 1, f);
    fclose(f);
    raw[n] = 0;
    size_t o = 0;
    for (size_t i = 0; i < n && o + 4 < sizeof line; ) {
        const char *arg = raw + i;
        size_t len_arg = strlen(arg);
        int quote = !*arg || strpbrk(arg, " \t");
        if (o) line[o++] = ' ';
        o += snprintf(line + o, sizeof line - o, quote ? "\"%s\"" : "%s", arg);
        if (o >= sizeof line) o = sizeof line - 1;
        i += len_arg + 1;
    }
    line[o] = 0;
    uint32_t units = (uint32_t)utf8_to_16(line, NULL, 0);
    uint32_t need = 16 + (units + 1) * 2;
    if (ret_len) *ret_len = need;
    if (!info || len < need) return (int32_t)0xC0000004;  /* STATUS_INFO_LENGTH_MISMATCH */
    uint8_t *b = info;
    WCHAR *text = (WCHAR *)(b + 16);
    copy_text(line, text, units + 1);
    uint16_t l = (uint16_t)(units * 2), ml = (uint16_t)(units * 2 + 2);
    memcpy(b, &l, 2); memcpy(b + 2, &ml, 2); memset(b + 4, 0, 4);
    memcpy(b + 8, &text, sizeof text);
    return 0;
}

/* TH32CS_SNAPPROCESS: the processes in /proc, as PROCESSENTRY32W records (568 bytes on 64-bit). */
#define PE_SIZE 568
API HANDLE CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid)
{
    (void)pid;
    if (!(flags & 2)) FAIL(ERROR_INVALID_PARAMETER, (HANDLE)-1);
    FILE *f;
    char path[64], buf[1024];
    uint8_t *recs = NULL;
    int n = 0;
    DIR *d = opendir("/proc");
    struct dirent *de;
    while (d && (de = readdir(d))) {
        uint32_t p = (uint32_t)strtoul(de->d_name, NULL, 10);
        if (!p) continue;
        snprintf(path, sizeof path, "/proc/%u/stat", p);
        if (!(f = fopen(path, "r"))) continue;
        size_t len = fread(buf, 1, sizeof buf - 1, f);
        fclose(f);
        buf[len] = 0;
        /* pid (comm) state ppid ... num_threads is field 20 */
        char *open = strchr(buf, '('), *close = strrchr(buf, ')');
        if (!open || !close) continue;
        *close = 0;
        unsigned ppid = 0;
        long threads = 1;
        sscanf(close + 2, "%*c %u %*d %*d %*d %*d %*u %*u %*u %*u %*u %*u %*u %*d %*d %*d %*d %ld", &ppid, &threads);
        recs = realloc(recs, (size_t)(n + 1) * PE_SIZE);
        uint8_t *r = recs + (size_t)n++ * PE_SIZE;
        memset(r, 0, PE_SIZE);
        uint32_t v = PE_SIZE, t = (uint32_t)threads;
        memcpy(r, &v, 4); memcpy(r + 8, &p, 4); memcpy(r + 28, &t, 4); memcpy(r + 32, &ppid, 4);
        copy_text(open + 1, (WCHAR *)(r + 44), 260);
    }
    if (d) closedir(d);
    LOCK;
    HANDLE h = new_obj(O_SNAPSHOT);
    Obj *o = obj(h, O_SNAPSHOT);
    o->procs = recs; o->nprocs = n;
    UNLOCK;
    return h;
}

static BOOL process_entry(HANDLE h, void *entry, int first)
{
    uint32_t size = entry ? *(uint32_t *)entry : 0;
    if (size < PE_SIZE) FAIL(24, 0);   /* ERROR_BAD_LENGTH */
    LOCK;
    Obj *o = obj(h, O_SNAPSHOT);
    int i = o ? (first ? 0 : o->next) : -1;
    if (o && i < o->nprocs) { memcpy(entry, o->procs + (size_t)i * PE_SIZE, PE_SIZE); o->next = i + 1; }
    UNLOCK;
    if (!o) FAIL(ERROR_INVALID_HANDLE, 0);
    if (i >= o->nprocs) FAIL(18, 0);   /* ERROR_NO_MORE_FILES */
    return 1;
}

API BOOL Process32FirstW(HANDLE h, void *entry) { return process_entry(h, entry, 1); }
API BOOL Process32NextW(HANDLE h, void *entry) { return process_entry(h, entry, 0); }

/* ---------------- shell32 ---------------- */

/* There is no shell here with known folders to hand out items from. */
API int32_t SHCreateItemInKnownFolder(const void *folder, uint32_t flags, const WCHAR *item, const void *iid, void **out)
{
    (void)folder; (void)flags; (void)item; (void)iid;
    if (out) *out = NULL;
    return (int32_t)0x80070002;   /* HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND) */
}

/* Nothing here keeps a shell cache to drop. */
API void SHChangeNotify(int event, uint32_t flags, LONG_PTR a, LONG_PTR b) { (void)event; (void)flags; (void)a; (void)b; }
