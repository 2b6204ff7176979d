/*
 * Stand-in for the Windows user32.dll and kernel32.dll functions that PelriRix declares,
 * which Mono on Linux does not have. The window functions work over the X server's top-level
 * windows: a window handle is the X window id, its title comes from _NET_WM_NAME or WM_NAME,
 * its process id from _NET_WM_PID (0 when the window has none), its rectangle is in screen
 * coordinates. GetTickCount64 gives the milliseconds since boot. PelriRix.exe.config maps
 * user32.dll and kernel32.dll here with Mono's dllmap; a function not here (SetDllDirectory)
 * fails into the caller's own catch as on a system without it.
 */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int (*EnumWindowsProc)(void *hwnd, void *lparam);

typedef struct { int32_t left, top, right, bottom; } RECT;

static Display *dpy;

static Display *display(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    return dpy;
}

static int ignore_error(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

/* A window that is gone gives an X error; it is ignored for the call, and the caller sees 0. */
static int attributes(Window w, XWindowAttributes *attr)
{
    XErrorHandler old = XSetErrorHandler(ignore_error);
    int ok = XGetWindowAttributes(dpy, w, attr);
    XSync(dpy, False);
    XSetErrorHandler(old);
    return ok;
}

static unsigned char *property(Window w, const char *name, Atom type, unsigned long *count)
{
    Atom actual;
    int format;
    unsigned long after;
    unsigned char *data = NULL;
    XErrorHandler old = XSetErrorHandler(ignore_error);
    int status = XGetWindowProperty(dpy, w, XInternAtom(dpy, name, False), 0, 1024, False, type,
                                    &actual, &format, count, &after, &data);
    XSync(dpy, False);
    XSetErrorHandler(old);
    if (status != Success || actual == None || *count == 0) {
        if (data) XFree(data);
        return NULL;
    }
    return data;
}

int EnumWindows(EnumWindowsProc proc, void *lparam)
{
    Window root, parent, *children = NULL;
    unsigned int n;
    unsigned long count = 0;
    /* Under a window manager the root's children are its frames; its client list (bottom to top)
       names the programs' own windows. */
    unsigned char *list = display() ? property(DefaultRootWindow(dpy), "_NET_CLIENT_LIST_STACKING", XA_WINDOW, &count) : NULL;
    if (list) {
        for (unsigned long i = count; i > 0; i--) {
            if (!proc((void *)(uintptr_t)((unsigned long *)list)[i - 1], lparam)) break;
        }
        XFree(list);
        return 1;
    }
    if (!display() || !XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &n)) return 0;
    /* XQueryTree lists bottom to top; Windows lists top to bottom. */
    for (unsigned int i = n; i > 0; i--) {
        if (!proc((void *)(uintptr_t)children[i - 1], lparam)) break;
    }
    if (children) XFree(children);
    return 1;
}

int IsWindowVisible(void *hwnd)
{
    XWindowAttributes attr;
    return display() && attributes((Window)(uintptr_t)hwnd, &attr) && attr.map_state == IsViewable;
}

/* UTF-8 title into UTF-16, as the W function gives it; returns the characters written. */
int GetWindowTextW(void *hwnd, uint16_t *text, int max)
{
    unsigned long count = 0;
    int n = 0;
    if (max <= 0) return 0;
    text[0] = 0;
    if (!display()) return 0;
    Window w = (Window)(uintptr_t)hwnd;
    unsigned char *s = property(w, "_NET_WM_NAME", XInternAtom(dpy, "UTF8_STRING", False), &count);
    if (!s) s = property(w, "WM_NAME", AnyPropertyType, &count);
    if (!s) return 0;
    for (unsigned long i = 0; i < count && n < max - 1;) {
        uint32_t c = s[i];
        int len = c < 0x80 ? 1 : c < 0xE0 ? 2 : c < 0xF0 ? 3 : 4;
        if (len > 1) c &= 0xFF >> (len + 1);
        for (int k = 1; k < len && i + k < count; k++) c = (c << 6) | (s[i + k] & 0x3F);
        i += len;
        if (c >= 0x10000) {
            if (n + 2 > max - 1) break;
            c -= 0x10000;
            text[n++] = (uint16_t)(0xD800 + (c >> 10));
            text[n++] = (uint16_t)(0xDC00 + (c & 0x3FF));
        } else {
            text[n++] = (uint16_t)c;
        }
    }
    text[n] = 0;
    XFree(s);
    return n;
}

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    XWindowAttributes attr;
    unsigned long count = 0;
    if (pid) *pid = 0;
    if (!display() || !attributes((Window)(uintptr_t)hwnd, &attr)) return 0;
    unsigned char *data = property((Window)(uintptr_t)hwnd, "_NET_WM_PID", XA_CARDINAL, &count);
    if (data) {
        if (pid) *pid = (uint32_t)*(unsigned long *)data;
        XFree(data);
    }
    return 1;
}

int GetWindowRect(void *hwnd, RECT *rect)
{
    XWindowAttributes attr;
    Window child;
    int x, y;
    Window w = (Window)(uintptr_t)hwnd;
    if (!display() || !attributes(w, &attr)) return 0;
    /* The whole window, its border included, as Windows gives it. */
    XTranslateCoordinates(dpy, w, attr.root, -attr.border_width, -attr.border_width, &x, &y, &child);
    rect->left = x;
    rect->top = y;
    rect->right = x + attr.width + 2 * attr.border_width;
    rect->bottom = y + attr.height + 2 * attr.border_width;
    return 1;
}

uint64_t GetTickCount64(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_BOOTTIME, &ts);
    return (uint64_t)ts.tv_sec * 1000 + (uint64_t)(ts.tv_nsec / 1000000);
}
