/*
 * Part of the kernel32 stand-in (see kernel32.c), also standing in for psapi.dll and user32.dll:
 * the calls with which the host's LiveSource reads the game. psapi: EnumProcesses lists /proc;
 * EnumProcessModules and GetModuleFileNameExW list the files a process maps from their start
 * (/proc/PID/maps), a module's handle being its lowest address, as on Windows. kernel32:
 * ReadProcessMemory is process_vm_readv. user32: a process's window is its file window-PID under
 * STANDIN_STATE ("x y width height dpi" of the client area on screen), and the file foreground
 * there holds the PID whose window is in front; the game stand-in (stubs/game) writes both. A
 * window's handle names its PID; a window whose process has gone is gone.
 */
#define _GNU_SOURCE
#include "handles.h"
#include <ctype.h>
#include <dirent.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/uio.h>

#define WINDOW_BASE ((intptr_t)0x20000000)

int EnumProcesses(uint32_t *ids, uint32_t bytes, uint32_t *needed)
{
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    uint32_t count = 0;
    if (!proc) return fail(ERROR_ACCESS_DENIED);
    while ((count + 1) * 4 <= bytes && (entry = readdir(proc)))
        if (isdigit((unsigned char)entry->d_name[0])) ids[count++] = (uint32_t)atoi(entry->d_name);
    closedir(proc);
    *needed = count * 4;
    return 1;
}

/* Calls visit with the start and path of each file mapped from its offset 0, until visit says 1. */
static int each_module(intptr_t process, int (*visit)(uintptr_t, const char *, void *), void *data)
{
    char name[64], line[4352];
    pid_t pid = handle_pid(process);
    FILE *maps;
    if (!pid) return fail(ERROR_INVALID_HANDLE);
    snprintf(name, sizeof name, "/proc/%d/maps", (int)pid);
    if (!(maps = fopen(name, "r"))) return fail(ERROR_ACCESS_DENIED);
    while (fgets(line, sizeof line, maps)) {
        unsigned long start, offset;
        int at = 0;
        if (sscanf(line, "%lx-%*x %*s %lx %*s %*s %n", &start, &offset, &at) < 2 || line[at] != '/' || offset) continue;
        line[strcspn(line, "\n")] = 0;
        if (visit(start, line + at, data)) break;
    }
    fclose(maps);
    return 1;
}

struct listing { uintptr_t *modules; uint32_t room, count; };
static int list_module(uintptr_t start, const char *path, void *data)
{
    struct listing *list = data;
    if (list->count < list->room) list->modules[list->count] = start;
    list->count++;
    return 0;
}

int EnumProcessModules(intptr_t process, uintptr_t *modules, uint32_t bytes, uint32_t *needed)
{
    struct listing list = { modules, bytes / sizeof *modules, 0 };
    if (!each_module(process, list_module, &list)) return 0;
    *needed = list.count * sizeof *modules;
    return 1;
}

struct naming { uintptr_t module; uint16_t *name; uint32_t size, length; };
/* Writes the path as UTF-16, cut to the room there is, as Windows does. */
static int name_module(uintptr_t start, const char *path, void *data)
{
    struct naming *naming = data;
    const unsigned char *s = (const unsigned char *)path;
    if (start != naming->module) return 0;
    while (*s && naming->length + 2 < naming->size) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*s & 0xC0) == 0x80; more--) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) {
            naming->name[naming->length++] = 0xD800 | ((c - 0x10000) >> 10);
            c = 0xDC00 | (c & 0x3FF);
        }
        naming->name[naming->length++] = (uint16_t)c;
    }
    naming->name[naming->length] = 0;
    return 1;
}

uint32_t GetModuleFileNameExW(intptr_t process, uintptr_t module, uint16_t *name, uint32_t size)
{
    struct naming naming = { module, name, size, 0 };
    if (!size || !each_module(process, name_module, &naming)) return 0;
    name[naming.length] = 0;
    if (!naming.length) errno = 126; /* ERROR_MOD_NOT_FOUND */
    return naming.length;
}

int ReadProcessMemory(intptr_t process, const void *address, void *buffer, size_t size, size_t *done)
{
    pid_t pid = handle_pid(process);
    struct iovec local = { buffer, size }, remote = { (void *)address, size };
    ssize_t count = pid ? process_vm_readv(pid, &local, 1, &remote, 1, 0) : -1;
    if (done) *done = count < 0 ? 0 : (size_t)count;
    if (count == (ssize_t)size) return 1;
    return fail(pid ? 299 : ERROR_INVALID_HANDLE); /* 299: ERROR_PARTIAL_COPY */
}

static intptr_t window_handle(pid_t pid) { return WINDOW_BASE + ((intptr_t)pid << 2); }
/* The PID owning a window that exists, with its client area and DPI in values; 0 for none. */
static pid_t window_read(intptr_t window, int values[5])
{
    char name[96];
    FILE *file;
    int ok;
    pid_t pid = window > WINDOW_BASE && window < WINDOW_BASE * 2 && !(window & 3) ? (pid_t)((window - WINDOW_BASE) >> 2) : 0;
    if (!pid || (kill(pid, 0) && errno == ESRCH)) return 0;
    snprintf(name, sizeof name, STANDIN_STATE "/window-%d", (int)pid);
    if (!(file = fopen(name, "r"))) return 0;
    ok = fscanf(file, "%d %d %d %d %d", &values[0], &values[1], &values[2], &values[3], &values[4]) == 5;
    fclose(file);
    return ok ? pid : 0;
}

intptr_t GetForegroundWindow(void)
{
    int pid = 0, values[5];
    FILE *file = fopen(STANDIN_STATE "/foreground", "r");
    if (file) {
        if (fscanf(file, "%d", &pid) != 1) pid = 0;
        fclose(file);
    }
    return pid > 0 && window_read(window_handle(pid), values) ? window_handle(pid) : 0;
}

int EnumWindows(int (*visit)(intptr_t, intptr_t), intptr_t data)
{
    DIR *state = opendir(STANDIN_STATE);
    struct dirent *entry;
    int values[5], going = 1;
    if (!state) return 1;
    while (going && (entry = readdir(state)))
        if (!strncmp(entry->d_name, "window-", 7) && window_read(window_handle(atoi(entry->d_name + 7)), values))
            going = visit(window_handle(atoi(entry->d_name + 7)), data);
    closedir(state);
    return 1;
}

/* The thread is the process's first, whose id on Linux is the PID. */
uint32_t GetWindowThreadProcessId(intptr_t window, uint32_t *pid)
{
    int values[5];
    pid_t owner = window_read(window, values);
    if (pid) *pid = (uint32_t)owner;
    return (uint32_t)owner;
}

int IsWindowVisible(intptr_t window) { int values[5]; return window_read(window, values) != 0; }

int GetClientRect(intptr_t window, int32_t rect[4])
{
    int values[5];
    if (!window_read(window, values)) return fail(1400); /* ERROR_INVALID_WINDOW_HANDLE */
    rect[0] = rect[1] = 0;
    rect[2] = values[2];
    rect[3] = values[3];
    return 1;
}

int ClientToScreen(intptr_t window, int32_t point[2])
{
    int values[5];
    if (!window_read(window, values)) return 0;
    point[0] += values[0];
    point[1] += values[1];
    return 1;
}

uint32_t GetDpiForWindow(intptr_t window) { int values[5]; return window_read(window, values) ? (uint32_t)values[4] : 0; }
