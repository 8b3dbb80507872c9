/*
 * Part of the kernel32 stand-in (see kernel32.c): handle values shared by its files. A process
 * handle names the process itself, so a value handed to another process keeps its meaning there;
 * GetCurrentProcess's pseudo handle (-1) names the caller. State that several processes share
 * lives under STANDIN_STATE.
 */
#ifndef STANDIN_HANDLES_H
#define STANDIN_HANDLES_H
#include <stdint.h>
#include <unistd.h>

#define STANDIN_STATE "/dev/shm/eid-standin"
#define PROCESS_HANDLE_BASE ((intptr_t)0x40000000)

static inline intptr_t process_handle(pid_t pid) { return PROCESS_HANDLE_BASE + ((intptr_t)pid << 2); }
/* The pid a process handle names, or 0 when the value is no process handle. */
static inline pid_t handle_pid(intptr_t handle)
{
    if (handle == -1) return getpid();
    if (handle <= PROCESS_HANDLE_BASE || handle >= PROCESS_HANDLE_BASE * 2 || (handle & 3)) return 0;
    return (pid_t)((handle - PROCESS_HANDLE_BASE) >> 2);
}
#endif
