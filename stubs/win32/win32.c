/* Stand-in for the Win32 DLLs the program imports (user32, gdi32, shell32, kernel32, comctl32,
 * dwmapi, winmm, powrprof, advapi32); mono.config maps each DLL name here. Each function does
 * what it honestly can on Linux and otherwise answers as a machine without that facility would.
 * It never suspends, powers off, restarts, locks or logs out this machine: it prints the call.
 * Setting: NINJA_MENU_CHOICE=N makes a popup menu answer the command id N (unset: dismissed). */
#define _XOPEN_SOURCE 700
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <time.h>
#include <ftw.h>
#include <sys/stat.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

typedef int32_t BOOL;
typedef uint16_t WCHAR;
#define S_OK 0
#define E_FAIL ((int32_t)0x80004005)

static void say(const char *what) { printf("[win32 stand-in] %s\n", what); fflush(stdout); }

/* UTF-16 (what Mono marshals for CharSet.Unicode) to UTF-8; returns the chars read. */
static size_t utf8(const WCHAR *w, char *out, size_t cap)
{
    size_t i = 0, o = 0;
    while (w && w[i] && o + 4 < cap) {
        uint32_t c = w[i++];
        if (c >= 0xD800 && c < 0xDC00 && w[i]) c = 0x10000 + ((c - 0xD800) << 10) + (w[i++] - 0xDC00);
        if (c < 0x80) out[o++] = c;
        else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 63); out[o++] = 0x80 | (c & 63); }
        else { out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | (c >> 12 & 63); out[o++] = 0x80 | (c >> 6 & 63); out[o++] = 0x80 | (c & 63); }
    }
    out[o] = 0;
    return i;
}

/* ── libgdiplus, which Mono's System.Drawing sits on ─────────────────────────── */
typedef struct { uint32_t width, height; int32_t stride; int32_t format; uint8_t *scan0; uintptr_t reserved; } BitmapData;
typedef struct { int32_t x, y, w, h; } GpRect;
extern int GdipBitmapLockBits(void *bmp, const GpRect *r, unsigned flags, int format, BitmapData *d);
extern int GdipBitmapUnlockBits(void *bmp, BitmapData *d);
extern int GdipDisposeImage(void *img);
extern int GdipCreatePath(int fill, void **path);
extern int GdipAddPathArc(void *path, float x, float y, float w, float h, float start, float sweep);
extern int GdipClosePathFigure(void *path);
extern int GdipCreateRegionPath(void *path, void **region);
extern int GdipDeletePath(void *path);
extern int GdipDeleteRegion(void *region);

/* gdi32: a region is a libgdiplus region, which Mono's Region.FromHrgn clones. The live ones are
 * listed so that DeleteObject tells them from bitmaps. */
static void *regions[64];
void *CreateRoundRectRgn(int l, int t, int r, int b, int w, int h)
{
    void *path = NULL, *region = NULL;
    float x = l, y = t, cw = w, ch = h;
    GdipCreatePath(0, &path);
    GdipAddPathArc(path, x, y, cw, ch, 180, 90);
    GdipAddPathArc(path, r - cw, y, cw, ch, 270, 90);
    GdipAddPathArc(path, r - cw, b - ch, cw, ch, 0, 90);
    GdipAddPathArc(path, x, b - ch, cw, ch, 90, 90);
    GdipClosePathFigure(path);
    GdipCreateRegionPath(path, &region);
    GdipDeletePath(path);
    for (int i = 0; i < 64; i++) if (!regions[i]) { regions[i] = region; break; }
    return region;
}

/* A device context only remembers the bitmap selected into it. */
typedef struct { void *bitmap; } DC;
void *GetDC(void *hwnd) { static DC screen; return &screen; }
int ReleaseDC(void *hwnd, void *dc) { return 1; }
void *CreateCompatibleDC(void *dc) { return calloc(1, sizeof(DC)); }
BOOL DeleteDC(void *dc) { free(dc); return 1; }
void *SelectObject(void *dc, void *obj) { void *old = ((DC *)dc)->bitmap; ((DC *)dc)->bitmap = obj; return old; }
BOOL DeleteObject(void *obj)
{
    for (int i = 0; obj && i < 64; i++) if (regions[i] == obj) { regions[i] = NULL; return GdipDeleteRegion(obj) == 0; }
    return obj && GdipDisposeImage(obj) == 0;
}

/* ── user32: windows are X windows (Mono's handles are their ids) ──────────────── */
static Display *dpy;
static int ignore_x_errors(Display *d, XErrorEvent *e) { return 0; }

/* Paints the bitmap into the window as its background, blending alpha over black, so the X
 * server itself repaints it when the window is exposed. */
BOOL UpdateLayeredWindow(void *hwnd, void *dst, void *pos, void *size, void *src, void *srcpt, uint32_t key, void *blend, uint32_t flags)
{
    void *bmp = src ? ((DC *)src)->bitmap : NULL;
    if (!bmp) return 0;
    if (!dpy) { dpy = XOpenDisplay(NULL); XSetErrorHandler(ignore_x_errors); }
    if (!dpy) return 0;
    Window win = (Window)(uintptr_t)hwnd;
    XWindowAttributes wa;
    if (!XGetWindowAttributes(dpy, win, &wa)) return 0;
    BitmapData d;
    if (GdipBitmapLockBits(bmp, NULL, 1, 0x26200A, &d) != 0) return 0;
    uint8_t alpha = blend ? ((uint8_t *)blend)[2] : 255;
    uint32_t *px = malloc((size_t)d.width * d.height * 4);
    for (uint32_t y = 0; y < d.height; y++) {
        uint32_t *row = (uint32_t *)(d.scan0 + (size_t)y * d.stride);
        for (uint32_t x = 0; x < d.width; x++) {
            uint32_t c = row[x], a = (c >> 24) * alpha / 255;
            px[y * d.width + x] = ((c >> 16 & 255) * a / 255) << 16 | ((c >> 8 & 255) * a / 255) << 8 | (c & 255) * a / 255;
        }
    }
    GdipBitmapUnlockBits(bmp, &d);
    XImage *img = XCreateImage(dpy, wa.visual, wa.depth, ZPixmap, 0, (char *)px, d.width, d.height, 32, 0);
    Pixmap pm = XCreatePixmap(dpy, win, d.width, d.height, wa.depth);
    GC gc = XCreateGC(dpy, pm, 0, NULL);
    XPutImage(dpy, pm, gc, img, 0, 0, 0, 0, d.width, d.height);
    XSetWindowBackgroundPixmap(dpy, win, pm);
    XClearWindow(dpy, win);
    XFreeGC(dpy, gc);
    XFreePixmap(dpy, pm);
    XDestroyImage(img); /* frees px */
    XFlush(dpy);
    return 1;
}

BOOL SetWindowPos(void *h, void *after, int x, int y, int cx, int cy, uint32_t flags) { return 1; }
BOOL SetProcessDPIAware(void) { return 1; }
/* Window queries: there is no Win32 window here. */
void *GetForegroundWindow(void) { return NULL; }
void *GetShellWindow(void) { return NULL; }
void *GetDesktopWindow(void) { return NULL; }
BOOL GetWindowRect(void *h, int32_t *r) { memset(r, 0, 16); return 0; }
int GetClassNameW(void *h, WCHAR *buf, int n) { if (n > 0) buf[0] = 0; return 0; }
void *FindWindowW(const WCHAR *cls, const WCHAR *title) { return NULL; }
intptr_t SetWindowLongPtrW(void *h, int i, intptr_t v) { return 0; }
int32_t SetWindowLongW(void *h, int i, int32_t v) { return 0; }
BOOL PostMessageW(void *h, uint32_t msg, uintptr_t w, intptr_t l) { return 0; }
BOOL DestroyIcon(void *h) { return 1; }
/* Menus: made and filled, but never tracked, so a menu is always dismissed. */
void *CreatePopupMenu(void) { static int menu; return &menu; }
BOOL AppendMenuW(void *m, uint32_t flags, uintptr_t id, const WCHAR *text) { return 1; }
BOOL DestroyMenu(void *m) { return 1; }
/* The user's pick is NINJA_MENU_CHOICE's command id (1 is ShellMenu's own entry); unset, dismissed. */
int TrackPopupMenuEx(void *m, uint32_t flags, int x, int y, void *owner, void *tpm)
{
    const char *c = getenv("NINJA_MENU_CHOICE");
    int id = c ? atoi(c) : 0;
    char b[64];
    snprintf(b, sizeof b, "TrackPopupMenuEx: chose %d", id);
    say(id ? b : "TrackPopupMenuEx: dismissed");
    return id;
}
BOOL LockWorkStation(void) { say("LockWorkStation (not done on this machine)"); return 1; }
BOOL ExitWindowsEx(uint32_t flags, uint32_t reason)
{
    char b[96];
    snprintf(b, sizeof b, "ExitWindowsEx flags=0x%x: %s (not done on this machine)", flags, flags & 2 ? "restart" : "shutdown");
    say(b);
    return 1;
}

/* powrprof and advapi32 */
BOOL SetSuspendState(BOOL hibernate, BOOL force, BOOL wake)
{
    say(hibernate ? "SetSuspendState: hibernate (not done on this machine)" : "SetSuspendState: sleep (not done on this machine)");
    return 1;
}
BOOL OpenProcessToken(void *proc, uint32_t access, void **token) { *token = NULL; return 0; }
BOOL LookupPrivilegeValueW(const WCHAR *sys, const WCHAR *name, int64_t *luid) { return 0; }
BOOL AdjustTokenPrivileges(void *t, BOOL all, void *n, uint32_t len, void *p, void *r) { return 0; }
BOOL CloseHandle(void *h) { return 1; }

/* dwmapi: no compositor attributes here. */
int32_t DwmSetWindowAttribute(void *h, uint32_t attr, void *val, uint32_t size) { return E_FAIL; }

/* ── kernel32: /proc ───────────────────────────────────────────────────────────── */
BOOL GetSystemTimes(int64_t *idle, int64_t *kernel, int64_t *user)
{
    unsigned long long u, n, s, i, w, q, sq;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int got = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu", &u, &n, &s, &i, &w, &q, &sq);
    fclose(f);
    if (got < 7) return 0;
    /* Windows counts idle inside kernel time, in 100 ns units; /proc counts 1/100 s. */
    *idle = (int64_t)(i + w) * 100000;
    *kernel = (int64_t)(s + q + sq + i + w) * 100000;
    *user = (int64_t)(u + n) * 100000;
    return 1;
}

typedef struct { uint32_t len, load; uint64_t totalPhys, availPhys, totalPage, availPage, totalVirt, availVirt, availExt; } MEMSTAT;
BOOL GlobalMemoryStatusEx(MEMSTAT *m)
{
    char key[64];
    unsigned long long kb, total = 0, avail = 0, swapT = 0, swapF = 0;
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    while (fscanf(f, "%63s %llu kB\n", key, &kb) == 2) {
        if (!strcmp(key, "MemTotal:")) total = kb;
        else if (!strcmp(key, "MemAvailable:")) avail = kb;
        else if (!strcmp(key, "SwapTotal:")) swapT = kb;
        else if (!strcmp(key, "SwapFree:")) swapF = kb;
    }
    fclose(f);
    m->totalPhys = total * 1024; m->availPhys = avail * 1024;
    m->totalPage = (total + swapT) * 1024; m->availPage = (avail + swapF) * 1024;
    m->totalVirt = m->availVirt = m->totalPhys; m->availExt = 0;
    m->load = total ? (uint32_t)(100 - avail * 100 / total) : 0;
    return 1;
}

/* ── winmm: no sound device here ──────────────────────────────────────────────── */
int32_t mciSendStringW(const WCHAR *cmd, WCHAR *ret, uint32_t len, void *cb)
{
    char b[1200] = "mciSendString: ";
    utf8(cmd, b + 15, sizeof b - 15);
    say(b);
    if (ret && len) ret[0] = 0;
    return 0;
}

/* ── shell32: no shell namespace or icons; the recycle bin is the freedesktop trash ─ */
int32_t SHParseDisplayName(const WCHAR *name, void *bc, void **pidl, uint32_t in, uint32_t *out) { *pidl = NULL; return E_FAIL; }
int32_t SHBindToParent(void *pidl, void *riid, void **ppv, void **last) { *ppv = NULL; return E_FAIL; }
uintptr_t SHGetFileInfoW(void *path, uint32_t attr, void *info, uint32_t size, uint32_t flags) { return 0; }
int32_t SHGetImageList(int list, void *riid, void **ppv) { *ppv = NULL; return E_FAIL; }
void *ImageList_GetIcon(void *himl, int i, uint32_t flags) { return NULL; }

static char trash[1100];
static const char *trash_dir(const char *sub)
{
    const char *data = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    if (data && *data) snprintf(trash, sizeof trash, "%s/Trash/%s", data, sub);
    else snprintf(trash, sizeof trash, "%s/.local/share/Trash/%s", home ? home : "/tmp", sub);
    return trash;
}
static void mkdirs(const char *p)
{
    char b[1024];
    snprintf(b, sizeof b, "%s", p);
    for (char *s = b + 1; *s; s++) if (*s == '/') { *s = 0; mkdir(b, 0700); *s = '/'; }
    mkdir(b, 0700);
}

static long long rb_items, rb_size;
static int rb_count(const char *p, const struct stat *st, int type, struct FTW *f)
{
    if (f->level == 1) rb_items++;
    if (type == FTW_F) rb_size += st->st_size;
    return 0;
}
typedef struct { uint32_t cbSize; int64_t size, items; } RBINFO;
int32_t SHQueryRecycleBinW(const WCHAR *root, RBINFO *info)
{
    rb_items = rb_size = 0;
    nftw(trash_dir("files"), rb_count, 16, FTW_PHYS);
    info->size = rb_size;
    info->items = rb_items;
    return S_OK;
}

static int rb_remove(const char *p, const struct stat *st, int type, struct FTW *f)
{
    if (f->level > 0) remove(p);
    return 0;
}
int32_t SHEmptyRecycleBinW(void *hwnd, const WCHAR *root, uint32_t flags)
{
    say("SHEmptyRecycleBin: emptying the trash folder");
    nftw(trash_dir("files"), rb_remove, 16, FTW_DEPTH | FTW_PHYS);
    nftw(trash_dir("info"), rb_remove, 16, FTW_DEPTH | FTW_PHYS);
    return S_OK;
}

/* SHFileOperation: only FO_DELETE with FOF_ALLOWUNDO (send to the recycle bin) is served. */
typedef struct { void *hwnd; uint32_t func; const WCHAR *from, *to; uint16_t flags; BOOL aborted; void *maps; const WCHAR *title; } FILEOP;
int SHFileOperationW(FILEOP *op)
{
    if (op->func != 3 || !(op->flags & 0x40)) return 0x78; /* DE_ACCESSDENIEDSRC */
    const WCHAR *w = op->from;
    while (*w) {
        char path[1024], name[1100], files[2200], info[2200];
        w += utf8(w, path, sizeof path) + 1;
        const char *base = strrchr(path, '/');
        base = base ? base + 1 : path;
        mkdirs(trash_dir("files"));
        mkdirs(trash_dir("info"));
        int n;
        for (n = 0; n < 1000; n++) {
            if (n) snprintf(name, sizeof name, "%s.%d", base, n); else snprintf(name, sizeof name, "%s", base);
            snprintf(info, sizeof info, "%s/%s.trashinfo", trash_dir("info"), name);
            FILE *f = fopen(info, "wx");
            if (!f) continue;
            char when[32];
            time_t now = time(NULL);
            strftime(when, sizeof when, "%Y-%m-%dT%H:%M:%S", localtime(&now));
            fprintf(f, "[Trash Info]\nPath=%s\nDeletionDate=%s\n", path, when);
            fclose(f);
            break;
        }
        if (n == 1000) return 0x7C; /* DE_INVALIDFILES */
        snprintf(files, sizeof files, "%s/%s", trash_dir("files"), name);
        if (rename(path, files) != 0) { remove(info); return 0x7C; /* DE_INVALIDFILES */ }
    }
    op->aborted = 0;
    return 0;
}
