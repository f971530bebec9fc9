/*
 * Stand-in for Windows' user32.dll on Linux: the five functions PanelRadio imports, done on X11.
 * Mono loads it as libuser32.so from beside the exe. Window handles are X window ids.
 */
#include <X11/Xlib.h>
#include <X11/extensions/XRes.h>

static Display *d;

// A window that vanished between two calls gives BadWindow; the call then fails instead of
// Xlib ending the process.
static int ignore(Display *x, XErrorEvent *e) { return 0; }

static Display *display(void) {
    if (!d) { XSetErrorHandler(ignore); d = XOpenDisplay(0); }
    return d;
}

int SetProcessDPIAware(void) { return 1; }

// The focus may sit on a child; the window the code wants is its top-level, the root's child.
Window GetForegroundWindow(void) {
    Window w, root, parent, *kids;
    unsigned n;
    int revert;
    if (!display()) return 0;
    XGetInputFocus(d, &w, &revert);
    if (w == None || w == PointerRoot) return 0;
    while (XQueryTree(d, w, &root, &parent, &kids, &n)) {
        if (kids) XFree(kids);
        if (parent == root) return w;
        w = parent;
    }
    return 0;
}

// No window manager sets _NET_WM_PID here, so the X server is asked which client owns the window.
int GetWindowThreadProcessId(Window w, int *pid) {
    XResClientIdSpec spec = { w, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids;
    long n;
    *pid = 0;
    if (!display() || !w || XResQueryClientIds(d, 1, &spec, &n, &ids) != Success) return 0;
    for (long i = 0; i < n && !*pid; i++) { pid_t p = XResGetClientPid(&ids[i]); if (p > 0) *pid = p; }
    XResClientIdsDestroy(n, ids);
    return *pid;
}

// Filled as a RECT {left, top, right, bottom}; with left = top = 0 it reads as width and height.
int GetClientRect(Window w, int r[4]) {
    XWindowAttributes a;
    if (!display() || !w || !XGetWindowAttributes(d, w, &a)) return 0;
    r[0] = r[1] = 0; r[2] = a.width; r[3] = a.height;
    return 1;
}

int ClientToScreen(Window w, int p[2]) {
    Window child;
    if (!display() || !w) return 0;
    return XTranslateCoordinates(d, w, DefaultRootWindow(d), p[0], p[1], &p[0], &p[1], &child);
}
