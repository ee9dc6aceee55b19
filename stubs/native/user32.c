/*
 * Stand-in for the user32 calls of PririNix's wheel hook (Windows' input system), which can't be
 * had off Windows. Built with gcc when the program is not built on Windows and placed next to
 * PririNix.exe as libuser32.so, where Mono looks for user32.dll.
 *
 * Its mouse is a text one. Once a hook has been set, it reads wheel events from the program's
 * standard input, one a line: "<delta> <x> <y> <pid> [ctrl]". Each goes to the hook as a
 * WM_MOUSEWHEEL, and a line on standard output says whether the hook swallowed it or let it pass
 * (with no hook set, every event passes). The window under the point belongs to the line's pid.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define WH_MOUSE_LL 14
#define WM_MOUSEWHEEL 0x020A
#define VK_CONTROL 0x11

typedef intptr_t (*HOOKPROC)(int code, uintptr_t wparam, intptr_t lparam);
typedef struct { int x, y; } POINT;
typedef struct { POINT pt; uint32_t mouseData, flags, time; uintptr_t extraInfo; } MSLLHOOKSTRUCT;

static HOOKPROC volatile hook;
static pthread_t reader;
static int reader_started;
/* The line being handed to the hook, for the calls the hook makes back. */
static int line_pid, line_ctrl;

static void *read_wheel(void *unused)
{
    (void)unused;
    char line[256];
    while (fgets(line, sizeof line, stdin))
    {
        int delta, x, y, pid;
        char word[16] = "";
        if (sscanf(line, "%d %d %d %d %15s", &delta, &x, &y, &pid, word) < 4)
            continue;
        line_pid = pid;
        line_ctrl = strcmp(word, "ctrl") == 0;
        MSLLHOOKSTRUCT info = { { x, y }, (uint32_t)(delta & 0xFFFF) << 16, 0, 0, 0 };
        HOOKPROC proc = hook;
        intptr_t swallowed = proc ? proc(0, WM_MOUSEWHEEL, (intptr_t)&info) : 0;
        printf("wheel %d %d %d %d: %s\n", delta, x, y, pid, swallowed ? "swallowed" : "passed");
        fflush(stdout);
    }
    return NULL;
}

void *SetWindowsHookEx(int id, HOOKPROC proc, void *module, uint32_t thread)
{
    (void)module;
    (void)thread;
    if (id != WH_MOUSE_LL)
        return NULL;
    hook = proc;
    if (!reader_started)
    {
        reader_started = 1;
        pthread_create(&reader, NULL, read_wheel, NULL);
    }
    return (void *)proc;
}

int UnhookWindowsHookEx(void *handle)
{
    if (handle == (void *)hook)
        hook = NULL;
    return 1;
}

/* Nothing else is hooked, so the next hook is the app itself: the event passes. */
intptr_t CallNextHookEx(void *handle, int code, uintptr_t wparam, intptr_t lparam)
{
    (void)handle;
    (void)code;
    (void)wparam;
    (void)lparam;
    return 0;
}

/* A window handle carries its process id above the low byte. */
void *WindowFromPoint(POINT point)
{
    (void)point;
    return (void *)(((intptr_t)line_pid << 8) | 1);
}

uint32_t GetWindowThreadProcessId(void *window, uint32_t *pid)
{
    uint32_t owner = (uint32_t)((intptr_t)window >> 8);
    if (pid)
        *pid = owner;
    return owner;
}

short GetAsyncKeyState(int key)
{
    return key == VK_CONTROL && line_ctrl ? (short)0x8000 : 0;
}
