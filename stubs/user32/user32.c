// Stand-in for Windows' user32 on machines without Windows: the display and window calls that the
// add-on's Native makes, built to libuser32.so (x86-64 Linux, whose C ABI .NET uses for them here).
// Monitors come from SSP_MONITORS, "WxH+X+Y" entries separated by commas, the first the main one
// (e.g. "1920x1080+0+0,1920x1080+1920+0"; a negative offset is "-1920"), read on each
// EnumDisplayMonitors; unset or empty means one 1920x1080 monitor at 0,0. There is one visible
// top-level window, owned by the calling process, whose style and rect the setters change.
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef int64_t LONG_PTR;
typedef void *HWND, *HMONITOR, *HDC;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { DWORD cbSize; RECT rcMonitor, rcWork; DWORD dwFlags; } MONITORINFO;
typedef BOOL (*MONITORENUMPROC)(HMONITOR, HDC, RECT *, LONG_PTR);
typedef BOOL (*WNDENUMPROC)(HWND, LONG_PTR);

#define GWL_STYLE (-16)
#define MONITORINFOF_PRIMARY 1u
#define SWP_NOSIZE 0x1u
#define SWP_NOMOVE 0x2u
#define SWP_SHOWWINDOW 0x40u
#define SWP_HIDEWINDOW 0x80u
#define WS_VISIBLE 0x10000000LL
#define WS_OVERLAPPEDWINDOW 0x00CF0000LL

static RECT mons[16];
static int nmons;
static struct { LONG_PTR style; RECT rect; } win = { WS_OVERLAPPEDWINDOW | WS_VISIBLE, { 0, 0, 1920, 1080 } };
#define HWIN ((HWND)&win)

// Reads SSP_MONITORS into mons; entries that don't parse are skipped.
static void read_monitors(void) {
    const char *env = getenv("SSP_MONITORS");
    if (!env || !*env) env = "1920x1080+0+0";
    char buf[1024];
    snprintf(buf, sizeof buf, "%s", env);
    nmons = 0;
    for (char *save, *e = strtok_r(buf, ",", &save); e && nmons < 16; e = strtok_r(NULL, ",", &save)) {
        int w, h, x, y;
        if (sscanf(e, " %dx%d%d%d", &w, &h, &x, &y) == 4 && w > 0 && h > 0)
            mons[nmons++] = (RECT){ x, y, x + w, y + h };
    }
}

// Monitor handles are 1-based indexes into the last list read.
BOOL EnumDisplayMonitors(HDC hdc, const RECT *clip, MONITORENUMPROC proc, LONG_PTR data) {
    if (hdc || clip || !proc) return 0;
    read_monitors();
    for (int i = 0; i < nmons; i++) {
        RECT r = mons[i];
        if (!proc((HMONITOR)(intptr_t)(i + 1), NULL, &r, data)) break;
    }
    return 1;
}

BOOL GetMonitorInfoW(HMONITOR mon, MONITORINFO *info) {
    intptr_t i = (intptr_t)mon - 1;
    if (i < 0 || i >= nmons || !info || info->cbSize < sizeof *info) return 0;
    info->rcMonitor = info->rcWork = mons[i];
    info->dwFlags = i == 0 ? MONITORINFOF_PRIMARY : 0;
    return 1;
}

BOOL EnumWindows(WNDENUMPROC proc, LONG_PTR data) {
    return proc && proc(HWIN, data);
}

// The window's thread is the process's main thread, whose id on Linux is the process id.
DWORD GetWindowThreadProcessId(HWND hwnd, DWORD *pid) {
    if (hwnd != HWIN) return 0;
    if (pid) *pid = (DWORD)getpid();
    return (DWORD)getpid();
}

BOOL IsWindowVisible(HWND hwnd) { return hwnd == HWIN && (win.style & WS_VISIBLE) != 0; }

LONG_PTR GetWindowLongPtrW(HWND hwnd, int index) {
    return hwnd == HWIN && index == GWL_STYLE ? win.style : 0;
}

LONG_PTR SetWindowLongPtrW(HWND hwnd, int index, LONG_PTR value) {
    if (hwnd != HWIN || index != GWL_STYLE) return 0;
    LONG_PTR old = win.style;
    win.style = value;
    return old;
}

BOOL GetWindowRect(HWND hwnd, RECT *r) {
    if (hwnd != HWIN || !r) return 0;
    *r = win.rect;
    return 1;
}

// The z-order argument is accepted and has no effect: there is only one window.
BOOL SetWindowPos(HWND hwnd, HWND after, int x, int y, int cx, int cy, unsigned flags) {
    (void)after;
    if (hwnd != HWIN) return 0;
    if (!(flags & SWP_NOMOVE)) { win.rect.right += x - win.rect.left; win.rect.bottom += y - win.rect.top; win.rect.left = x; win.rect.top = y; }
    if (!(flags & SWP_NOSIZE)) { win.rect.right = win.rect.left + cx; win.rect.bottom = win.rect.top + cy; }
    if (flags & SWP_SHOWWINDOW) win.style |= WS_VISIBLE;
    if (flags & SWP_HIDEWINDOW) win.style &= ~WS_VISIBLE;
    return 1;
}
