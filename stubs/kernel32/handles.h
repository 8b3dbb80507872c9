/*
 * Part of the kernel32 stand-in (see kernel32.c): handle values shared by its files. A process
 * handle names the process itself, so a value handed to another process keeps its meaning there;
 * GetCurrentProcess's pseudo handle (-1) names the caller. State that several processes share
 * lives under STANDIN_STATE.
 */
#ifndef STANDIN_HANDLES_H
#define STANDIN_HANDLES_H
#include <errno.h>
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

/* A thread handle names a started process's main thread; job and port handles name their
 * creator and its own number for them. */
#define THREAD_HANDLE_BASE (PROCESS_HANDLE_BASE * 2)
#define JOB_HANDLE_TAG ((intptr_t)1 << 40)
#define PORT_HANDLE_TAG ((intptr_t)2 << 40)
static inline intptr_t thread_handle(pid_t pid) { return THREAD_HANDLE_BASE + ((intptr_t)pid << 2); }
static inline pid_t thread_pid(intptr_t handle)
{
    if (handle <= THREAD_HANDLE_BASE || handle >= THREAD_HANDLE_BASE + PROCESS_HANDLE_BASE || (handle & 3)) return 0;
    return (pid_t)((handle - THREAD_HANDLE_BASE) >> 2);
}
static inline intptr_t tagged_handle(intptr_t tag, pid_t pid, int number) { return tag | ((intptr_t)pid << 16) | number; }
static inline int tagged(intptr_t handle, intptr_t tag, pid_t *pid, int *number)
{
    if ((handle & ~(((intptr_t)1 << 40) - 1)) != tag) return 0;
    *pid = (pid_t)((handle >> 16) & 0xffffff);
    *number = (int)(handle & 0xffff);
    return *pid > 0;
}

/* Windows error numbers, which Mono's Marshal.GetLastWin32Error reads from errno. */
enum {
    ERROR_FILE_NOT_FOUND = 2, ERROR_ACCESS_DENIED = 5, ERROR_INVALID_HANDLE = 6, ERROR_BAD_LENGTH = 24,
    ERROR_INVALID_PARAMETER = 87, ERROR_BROKEN_PIPE = 109, ERROR_INSUFFICIENT_BUFFER = 122,
    ERROR_PIPE_NOT_CONNECTED = 233, ERROR_MORE_DATA = 234, WAIT_TIMEOUT = 258, ERROR_DIRECTORY = 267,
    ERROR_NOT_ENOUGH_QUOTA = 1816
};
static inline int fail(int error) { errno = error; return 0; }

/* Shared by the process and job files, not exported. */
#pragma GCC visibility push(hidden)
char process_state(pid_t pid, uint64_t *start);
int process_alive(pid_t pid, uint64_t start);
int process_started(pid_t pid, uint64_t start);
void process_terminate(pid_t pid, uint32_t code);
void state_path(char *path, const char *kind, pid_t pid);
void job_watch(pid_t pid, int *ending);
void job_exited(pid_t pid, int abnormal);
int job_inherit(pid_t parent, pid_t child, uint32_t flags);
int job_close(pid_t creator, int number);
int port_close(intptr_t port);
#pragma GCC visibility pop
#endif
