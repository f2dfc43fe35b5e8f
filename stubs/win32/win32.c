/*
 * Stand-in for the Windows DLLs (user32, kernel32, shell32, ntdll) that these Linux machines lack.
 * Exports only the entry points the project's [DllImport]s call (mapped by Mono <dllmap>) and does
 * the work here: processes from /proc, windows on the X display (Xvfb, no window manager), hotkeys
 * as X key grabs on the root window, input through XTEST. Win32 error codes go to errno, which Mono
 * reports as the last Win32 error. BOOL is a 4-byte int, handles are pointer-size.
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/XRes.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <unistd.h>

typedef int BOOL;
typedef intptr_t HANDLE;
typedef uint16_t WCHAR;

static int fail(int code) { errno = code; return 0; }

/* UTF-8 (or Latin-1 when latin) to UTF-16; out may be NULL to count. */
static int to16(const unsigned char *s, size_t n, WCHAR *out, int latin)
{
    int k = 0;
    for (size_t i = 0; i < n;) {
        unsigned c = s[i], len = latin || c < 0xC0 ? 1 : c >= 0xF0 ? 4 : c >= 0xE0 ? 3 : 2;
        if (i + len > n) len = 1;
        if (len > 1) { c &= 0x3F >> (len - 1); for (unsigned j = 1; j < len; j++) c = c << 6 | (s[i + j] & 0x3F); }
        i += len;
        if (c >= 0x10000) {
            if (out) { out[k] = 0xD800 | (c - 0x10000) >> 10; out[k + 1] = 0xDC00 | (c & 0x3FF); }
            k += 2;
        } else { if (out) out[k] = c; k++; }
    }
    return k;
}

/* ---------- kernel32 / ntdll / shell32: processes ---------- */

/* A process handle is the pid itself. */
HANDLE OpenProcess(unsigned access, BOOL inherit, int pid)
{
    char path[32];
    struct stat st;
    snprintf(path, sizeof path, "/proc/%d", pid);
    if (pid <= 0 || stat(path, &st)) return fail(87); /* ERROR_INVALID_PARAMETER, as Windows */
    return pid;
}

BOOL CloseHandle(HANDLE handle) { return handle ? 1 : fail(6); }

BOOL QueryFullProcessImageNameW(HANDLE process, unsigned flags, WCHAR *name, int *size)
{
    char path[32], target[4096];
    snprintf(path, sizeof path, "/proc/%d/exe", (int)process);
    ssize_t n = readlink(path, target, sizeof target);
    if (n < 0) return fail(errno == EACCES ? 5 : 6);
    int k = to16((unsigned char *)target, n, NULL, 0);
    if (k + 1 > *size) return fail(122); /* ERROR_INSUFFICIENT_BUFFER */
    to16((unsigned char *)target, n, name, 0);
    name[k] = 0;
    *size = k;
    return 1;
}

/* Class 60 (ProcessCommandLineInformation): UNICODE_STRING followed by the text, built from
   /proc/pid/cmdline with Windows quoting. */
typedef struct { uint16_t Length, MaximumLength; WCHAR *Buffer; } UNICODE_STRING;

int NtQueryInformationProcess(HANDLE process, int cls, void *buffer, unsigned length, unsigned *returned)
{
    if (cls != 60) return (int)0xC0000003; /* STATUS_INVALID_INFO_CLASS */
    char path[32];
    snprintf(path, sizeof path, "/proc/%d/cmdline", (int)process);
    int fd = open(path, O_RDONLY);
    if (fd < 0) return (int)0xC0000008; /* STATUS_INVALID_HANDLE */
    char *raw = NULL;
    size_t n = 0, cap = 0;
    ssize_t r;
    do {
        if (n + 4096 > cap) raw = realloc(raw, cap = 2 * cap + 4096);
        r = read(fd, raw + n, cap - n);
        if (r > 0) n += r;
    } while (r > 0);
    close(fd);
    char *line = malloc(3 * n + 8), *o = line;
    for (size_t i = 0; i < n;) {
        char *arg = raw + i;
        size_t len = strnlen(arg, n - i);
        int quote = !len;
        for (size_t j = 0; j < len; j++) quote |= arg[j] == ' ' || arg[j] == '\t' || arg[j] == '"';
        if (o > line) *o++ = ' ';
        if (quote) *o++ = '"';
        for (size_t j = 0, bs = 0; j <= len; j++) {
            if (j < len && arg[j] == '\\') { bs++; continue; }
            /* backslashes before a quote (or the closing quote) are doubled */
            size_t times = (j < len && arg[j] != '"') || (!quote && j == len) ? bs : 2 * bs + (j < len);
            while (times--) *o++ = '\\';
            if (j < len) *o++ = arg[j];
            bs = 0;
        }
        if (quote) *o++ = '"';
        i += len + 1;
    }
    free(raw);
    int full = to16((unsigned char *)line, o - line, NULL, 0), k = full > 32766 ? 32766 : full;
    unsigned need = sizeof(UNICODE_STRING) + 2 * (k + 1);
    if (returned) *returned = need;
    if (length < need) { free(line); return (int)0xC0000004; } /* STATUS_INFO_LENGTH_MISMATCH */
    UNICODE_STRING *us = buffer;
    WCHAR *text = (WCHAR *)(us + 1), *all = malloc(2 * full + 2);
    to16((unsigned char *)line, o - line, all, 0);
    memcpy(text, all, 2 * k);
    text[k] = 0;
    free(all);
    free(line);
    us->Length = 2 * k;
    us->MaximumLength = 2 * (k + 1);
    us->Buffer = text;
    return 0;
}

static int blank(WCHAR c) { return c == ' ' || c == '\t'; }

/* Windows argv rules; one block: pointer array (NULL-terminated), then the strings. */
WCHAR **CommandLineToArgvW(const WCHAR *command, int *count)
{
    if (!count) return (WCHAR **)(intptr_t)fail(87);
    size_t len = 0;
    while (command && command[len]) len++;
    WCHAR *tmp = malloc(2 * (len + 4096 + 2)), *o = tmp;
    const WCHAR *p = command;
    int argc = 1;
    if (!len) { /* empty: the path of the current executable */
        char exe[4096];
        ssize_t n = readlink("/proc/self/exe", exe, sizeof exe);
        o += to16((unsigned char *)exe, n > 0 ? n : 0, o, 0);
    } else if (*p == '"') { /* program name: up to the next quote, no escapes */
        for (p++; *p && *p != '"'; ) *o++ = *p++;
        if (*p) p++;
    } else while (*p && !blank(*p)) *o++ = *p++;
    *o++ = 0;
    for (;; argc++) {
        while (p && blank(*p)) p++;
        if (!p || !*p) break;
        for (int quoted = 0;;) {
            int bs = 0;
            while (*p == '\\') { bs++; p++; }
            if (*p == '"') {
                for (; bs >= 2; bs -= 2) *o++ = '\\';
                if (bs) { *o++ = '"'; p++; }
                else if (quoted && p[1] == '"') { *o++ = '"'; p += 2; }
                else { quoted = !quoted; p++; }
                continue;
            }
            while (bs--) *o++ = '\\';
            if (!*p || (!quoted && blank(*p))) break;
            *o++ = *p++;
        }
        *o++ = 0;
    }
    WCHAR **block = malloc((argc + 1) * sizeof(WCHAR *) + 2 * (o - tmp));
    WCHAR *s = (WCHAR *)(block + argc + 1);
    memcpy(s, tmp, 2 * (o - tmp));
    free(tmp);
    for (int i = 0; i < argc; i++) { block[i] = s; while (*s++) ; }
    block[argc] = NULL;
    *count = argc;
    return block;
}

HANDLE LocalFree(void *memory) { free(memory); return 0; }

/* Client end: the peer (server) pid; the server's own end (a named socket): this process. */
BOOL GetNamedPipeServerProcessId(HANDLE pipe, unsigned *id)
{
    struct ucred cred;
    struct sockaddr_un self;
    socklen_t len = sizeof cred, slen = sizeof self;
    if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &cred, &len) ||
        getsockname((int)pipe, (struct sockaddr *)&self, &slen)) return fail(6);
    *id = slen > sizeof(sa_family_t) && self.sun_path[0] ? (unsigned)getpid() : (unsigned)cred.pid;
    return 1;
}

/* No icons here: nothing extracted. */
int SHDefExtractIconW(const WCHAR *file, int index, unsigned flags, HANDLE *large, HANDLE *small, unsigned sizes)
{
    if (large) *large = 0;
    if (small) *small = 0;
    return (int)0x80004005; /* E_FAIL */
}

BOOL DestroyIcon(HANDLE icon) { return icon ? 1 : fail(1402); }

/* ---------- user32: the X display ---------- */

static Display *dpy;
static int tried, xerror;
static int (*previous)(Display *, XErrorEvent *);
static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static Window root;
static unsigned numlock;
enum { NET_STATE, MAX_V, MAX_H, HIDDEN, NET_NAME, UTF8, POST, ATOMS };
static Atom atom[ATOMS];
static char *names[ATOMS] = { "_NET_WM_STATE", "_NET_WM_STATE_MAXIMIZED_VERT", "_NET_WM_STATE_MAXIMIZED_HORZ",
    "_NET_WM_STATE_HIDDEN", "_NET_WM_NAME", "UTF8_STRING", "_SWF_PostMessageAtom" };

static struct { Window hwnd; int id; KeyCode key; unsigned mods, fs, vk; } hot[64];
static int hots;

/* Errors on our connection are noted, not fatal; other connections keep their handler. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d != dpy) return previous ? previous(d, e) : 0;
    if (!xerror) xerror = e->error_code;
    return 0;
}

static void *watch(void *unused);
static void map_function_keys(Display *d);

static Display *lock(void)
{
    pthread_mutex_lock(&gate);
    if (!dpy && !tried) {
        tried = 1;
        XInitThreads();
        if ((dpy = XOpenDisplay(NULL))) {
            root = DefaultRootWindow(dpy);
            XInternAtoms(dpy, names, ATOMS, False, atom);
            previous = XSetErrorHandler(on_error);
            map_function_keys(dpy);
            XModifierKeymap *mods = XGetModifierMapping(dpy);
            KeyCode num = XKeysymToKeycode(dpy, XK_Num_Lock);
            for (int i = 0; num && i < 8 * mods->max_keypermod; i++)
                if (mods->modifiermap[i] == num) numlock = 1u << i / mods->max_keypermod;
            XFreeModifiermap(mods);
            XSync(dpy, False);
            XSetErrorHandler(previous);
            pthread_t thread;
            pthread_create(&thread, NULL, watch, NULL);
            pthread_detach(thread);
        }
    }
    if (!dpy) { pthread_mutex_unlock(&gate); errno = 1400; return NULL; } /* ERROR_INVALID_WINDOW_HANDLE */
    previous = XSetErrorHandler(on_error);
    xerror = 0;
    return dpy;
}

/* Waits for the server, so late errors are caught, and returns the first error code. */
static int unlock(void)
{
    XSync(dpy, False);
    XSetErrorHandler(previous);
    int e = xerror;
    pthread_mutex_unlock(&gate);
    return e;
}

/* The top-level (root child) window containing w, or 0. */
static Window top(Display *d, Window w)
{
    Window r, parent, *kids;
    unsigned n;
    while (w && w != root && XQueryTree(d, w, &r, &parent, &kids, &n)) {
        if (kids) XFree(kids);
        if (parent == root) return w;
        w = parent;
    }
    return 0;
}

static Window owner(Display *d, Window w)
{
    Window o = 0;
    return XGetTransientForHint(d, w, &o) && o && o != root ? top(d, o) : 0;
}

static int viewable(Display *d, Window w)
{
    XWindowAttributes a;
    return w && XGetWindowAttributes(d, w, &a) && a.map_state == IsViewable;
}

static int has_state(Display *d, Window w, Atom which)
{
    Atom type, *v = NULL;
    int format, found = 0;
    unsigned long n = 0, after;
    if (w && XGetWindowProperty(d, w, atom[NET_STATE], 0, 64, False, XA_ATOM, &type, &format, &n, &after,
                                (unsigned char **)&v) == Success && v) {
        for (unsigned long i = 0; i < n; i++) found |= v[i] == which;
        XFree(v);
    }
    return found;
}

/* Rewrites _NET_WM_STATE: drops the atoms in del, then appends those in add. */
static void edit_state(Display *d, Window w, const Atom *del, int ndel, const Atom *add, int nadd)
{
    Atom type, *v = NULL, list[64];
    int format, n = 0;
    unsigned long count = 0, after;
    XGetWindowProperty(d, w, atom[NET_STATE], 0, 56, False, XA_ATOM, &type, &format, &count, &after, (unsigned char **)&v);
    for (unsigned long i = 0; v && i < count; i++) {
        int drop = 0;
        for (int j = 0; j < ndel; j++) drop |= v[i] == del[j];
        if (!drop) list[n++] = v[i];
    }
    if (v) XFree(v);
    for (int j = 0; j < nadd; j++) list[n++] = add[j];
    XChangeProperty(d, w, atom[NET_STATE], XA_ATOM, 32, PropModeReplace, (unsigned char *)list, n);
}

typedef BOOL (*EnumProc)(HANDLE window, HANDLE parameter);

BOOL EnumWindows(EnumProc callback, HANDLE parameter)
{
    Window r, p, *kids = NULL;
    unsigned n = 0;
    Display *d = lock();
    if (!d) return 0;
    XQueryTree(d, root, &r, &p, &kids, &n);
    unlock();
    BOOL all = 1;
    for (unsigned i = n; all && i-- > 0;) all = callback(kids[i], parameter); /* topmost first */
    if (kids) XFree(kids);
    return all;
}

/* The pid of the X client that created the window (X-Resource extension). */
unsigned GetWindowThreadProcessId(HANDLE window, int *pid)
{
    XResClientIdSpec spec = { window, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long n = 0;
    int found = 0;
    Display *d = window ? lock() : NULL;
    if (d) {
        if (XResQueryClientIds(d, 1, &spec, &n, &ids) == Success)
            for (long i = 0; i < n; i++) if (XResGetClientPid(&ids[i]) > 0) found = XResGetClientPid(&ids[i]);
        XResClientIdsDestroy(n, ids);
        unlock();
    }
    if (pid) *pid = found;
    return found;
}

BOOL IsWindowVisible(HANDLE window)
{
    Display *d = lock();
    if (!d) return 0;
    int v = viewable(d, window);
    unlock();
    return v;
}

HANDLE GetWindow(HANDLE window, unsigned command)
{
    Display *d = command == 4 ? lock() : NULL; /* GW_OWNER only */
    if (!d) return 0;
    Window o = owner(d, window);
    unlock();
    return o;
}

/* The topmost visible window owned by this one, else the window itself. */
HANDLE GetLastActivePopup(HANDLE window)
{
    Window r, p, *kids = NULL, found = window;
    unsigned n = 0;
    Display *d = lock();
    if (!d) return 0;
    XQueryTree(d, root, &r, &p, &kids, &n);
    for (unsigned i = n; found == (Window)window && i-- > 0;)
        if (kids[i] != (Window)window && viewable(d, kids[i]) && owner(d, kids[i]) == (Window)window) found = kids[i];
    if (kids) XFree(kids);
    unlock();
    return found;
}

BOOL IsZoomed(HANDLE window)
{
    Display *d = lock();
    if (!d) return 0;
    Window w = top(d, window);
    int z = has_state(d, w, atom[MAX_V]) && has_state(d, w, atom[MAX_H]);
    unlock();
    return z;
}

BOOL IsIconic(HANDLE window)
{
    Display *d = lock();
    if (!d) return 0;
    int i = has_state(d, top(d, window), atom[HIDDEN]);
    unlock();
    return i;
}

/* No window manager: 3 (maximize) fills the screen and records the maximized state; 9 (restore)
   maps the window, clearing the hidden state, or the maximized one when it was not hidden. */
BOOL ShowWindowAsync(HANDLE window, int command)
{
    Display *d = command == 3 || command == 9 ? lock() : NULL;
    if (!d) return 0;
    Window w = top(d, window);
    if (w && command == 3) {
        edit_state(d, w, atom + MAX_V, 3, atom + MAX_V, 2); /* drops MAX_V, MAX_H, HIDDEN */
        XMoveResizeWindow(d, w, 0, 0, DisplayWidth(d, DefaultScreen(d)), DisplayHeight(d, DefaultScreen(d)));
    } else if (w) {
        int hidden = has_state(d, w, atom[HIDDEN]);
        edit_state(d, w, atom + (hidden ? HIDDEN : MAX_V), hidden ? 1 : 2, NULL, 0);
    }
    if (w) XMapRaised(d, w);
    return !unlock() && w;
}

BOOL SetForegroundWindow(HANDLE window)
{
    Display *d = lock();
    if (!d) return 0;
    Window w = top(d, window);
    if (w) {
        XRaiseWindow(d, w);
        XSetInputFocus(d, w, RevertToParent, CurrentTime);
    }
    return !unlock() && w;
}

HANDLE GetForegroundWindow(void)
{
    Window focus = 0;
    int revert;
    Display *d = lock();
    if (!d) return 0;
    XGetInputFocus(d, &focus, &revert);
    Window w = focus > PointerRoot ? top(d, focus) : 0;
    unlock();
    return w;
}

BOOL FlashWindowEx(void *info) { return 1; }
BOOL AllowSetForegroundWindow(unsigned id) { return 1; }

int GetWindowTextW(HANDLE window, WCHAR *text, int maximum)
{
    Atom type;
    int format, k = 0;
    unsigned long n = 0, after;
    unsigned char *v = NULL;
    if (maximum <= 0) return 0;
    Display *d = lock();
    if (d) {
        if (XGetWindowProperty(d, window, atom[NET_NAME], 0, 4096, False, atom[UTF8], &type, &format, &n, &after, &v) != Success || !v) {
            if (v) XFree(v);
            v = NULL;
            XGetWindowProperty(d, window, XA_WM_NAME, 0, 4096, False, AnyPropertyType, &type, &format, &n, &after, &v);
        }
        unlock();
    }
    if (v) {
        WCHAR *all = malloc(2 * (n + 1));
        k = to16(v, n, all, type == XA_STRING);
        if (k > maximum - 1) k = maximum - 1;
        memcpy(text, all, 2 * k);
        free(all);
        XFree(v);
    }
    text[k] = 0;
    return k;
}

/* ---------- user32: keyboard ---------- */

static int vk_is(unsigned vk, KeySym s)
{
    switch (vk) {
    case 0x10: return s == XK_Shift_L || s == XK_Shift_R;
    case 0x11: return s == XK_Control_L || s == XK_Control_R;
    case 0x12: return s == XK_Alt_L || s == XK_Alt_R;
    case 0x5B: return s == XK_Super_L;
    case 0x5C: return s == XK_Super_R;
    }
    return vk >= 0x70 && vk <= 0x87 && s == XK_F1 + vk - 0x70;
}

/* First keycode carrying the key's keysym (only pressed ones when down is given), else 0. */
static KeyCode find_key(Display *d, unsigned vk, const char *down)
{
    int lo, hi, per;
    XDisplayKeycodes(d, &lo, &hi);
    KeySym *map = XGetKeyboardMapping(d, lo, hi - lo + 1, &per);
    KeyCode key = 0;
    for (int k = lo; map && k <= hi && !key; k++)
        for (int j = 0; j < per; j++)
            if (vk_is(vk, map[(k - lo) * per + j]) && (!down || down[k >> 3] & 1 << (k & 7))) key = k;
    if (map) XFree(map);
    return key;
}

/* Xvfb has no keycodes for F13..F24: give them spare (empty) keycodes, once for the server. */
static void map_function_keys(Display *d)
{
    int lo, hi, per;
    XGrabServer(d);
    XDisplayKeycodes(d, &lo, &hi);
    KeySym *map = XGetKeyboardMapping(d, lo, hi - lo + 1, &per);
    for (unsigned vk = 0x7C, k = hi; map && vk <= 0x87; vk++) {
        if (find_key(d, vk, NULL)) continue;
        for (; (int)k >= lo; k--) {
            int used = 0;
            for (int j = 0; j < per; j++) used |= map[(k - lo) * per + j] != NoSymbol;
            if (!used) break;
        }
        if ((int)k < lo) break;
        KeySym s = XK_F1 + vk - 0x70;
        XChangeKeyboardMapping(d, k--, 1, &s, 1);
    }
    if (map) XFree(map);
    XUngrabServer(d);
}

static unsigned x_mods(unsigned fs)
{
    return (fs & 1 ? Mod1Mask : 0) | (fs & 2 ? ControlMask : 0) | (fs & 4 ? ShiftMask : 0) | (fs & 8 ? Mod4Mask : 0);
}

static void grab(Display *d, KeyCode key, unsigned mods, int on)
{
    unsigned extra[4] = { 0, LockMask, numlock, LockMask | numlock };
    for (int i = 0; i < 4; i++)
        if (on) XGrabKey(d, key, mods | extra[i], root, False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(d, key, mods | extra[i], root);
}

BOOL RegisterHotKey(HANDLE window, int id, unsigned modifiers, unsigned vk)
{
    Display *d = lock();
    if (!d) return 0;
    KeyCode key = find_key(d, vk, NULL);
    unsigned mods = x_mods(modifiers);
    int ok = key && hots < 64;
    for (int i = 0; i < hots; i++) ok &= hot[i].key != key || hot[i].mods != mods; /* taken in this process */
    if (ok) {
        xerror = 0;
        grab(d, key, mods, 1);
        XSync(d, False);
        if (xerror) { grab(d, key, mods, 0); ok = 0; } /* BadAccess: another client holds it */
        else hot[hots++] = (typeof(hot[0])){ window, id, key, mods, modifiers & 15, vk };
    }
    unlock();
    return ok ? 1 : fail(key ? 1409 : 87); /* ERROR_HOTKEY_ALREADY_REGISTERED */
}

BOOL UnregisterHotKey(HANDLE window, int id)
{
    int found = 0;
    Display *d = lock();
    if (!d) return 0;
    for (int i = 0; i < hots; i++) {
        if (found || hot[i].hwnd != (Window)window || hot[i].id != id) continue;
        grab(d, hot[i].key, hot[i].mods, 0);
        hot[i] = hot[--hots];
        found = 1;
    }
    unlock();
    return found ? 1 : fail(1419); /* ERROR_HOTKEY_NOT_REGISTERED */
}

/* Grabbed keys become WM_HOTKEY, posted to the registering window as Mono's posted-message event. */
static void *watch(void *unused)
{
    struct pollfd fd = { ConnectionNumber(dpy), POLLIN, 0 };
    for (;;) {
        poll(&fd, 1, 100);
        if (!XEventsQueued(dpy, QueuedAfterReading)) continue;
        Display *d = lock();
        while (XPending(d)) {
            XEvent e;
            XNextEvent(d, &e);
            if (e.type != KeyPress) continue;
            unsigned state = e.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
            for (int i = 0; i < hots; i++) {
                if (hot[i].key != e.xkey.keycode || hot[i].mods != state || !hot[i].hwnd) continue;
                XEvent m = { 0 };
                m.xclient.type = ClientMessage;
                m.xclient.window = hot[i].hwnd;
                m.xclient.message_type = atom[POST];
                m.xclient.format = 32;
                m.xclient.data.l[0] = hot[i].hwnd;
                m.xclient.data.l[1] = 0x0312; /* WM_HOTKEY */
                m.xclient.data.l[2] = hot[i].id;
                m.xclient.data.l[3] = (long)hot[i].vk << 16 | hot[i].fs;
                XSendEvent(d, hot[i].hwnd, False, 0, &m);
            }
        }
        unlock();
    }
    return unused;
}

typedef struct {
    unsigned type;
    union {
        struct { uint16_t vk, scan; unsigned flags, time; uintptr_t extra; } ki;
        struct { int dx, dy; unsigned data, flags, time; uintptr_t extra; } mi;
    };
} INPUT;

unsigned SendInput(unsigned count, const INPUT *inputs, int size)
{
    unsigned sent = 0;
    if (size != sizeof(INPUT)) return fail(87);
    Display *d = lock();
    if (!d) return 0;
    for (KeyCode key; sent < count && inputs[sent].type == 1 && (key = find_key(d, inputs[sent].ki.vk, NULL)); sent++)
        XTestFakeKeyEvent(d, key, !(inputs[sent].ki.flags & 2), CurrentTime); /* 2 = KEYEVENTF_KEYUP */
    unlock();
    return sent;
}

short GetAsyncKeyState(int vk)
{
    char keys[32];
    Display *d = lock();
    if (!d) return 0;
    XQueryKeymap(d, keys);
    int down = find_key(d, vk, keys) != 0;
    unlock();
    return down ? (short)0x8000 : 0;
}
