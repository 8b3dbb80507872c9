/*
 * Stand-in for the Windows kernel32.dll calls the programs make, for Mono on Linux. Mono routes
 * [DllImport("kernel32.dll")] here through the dllmap in each program's .exe.config, and finds
 * libkernel32.so beside the program. Each function does the real work with Linux calls; failures
 * leave Windows' error number in errno, which Mono saves for Marshal.GetLastWin32Error. This file
 * has the clock, the pipe calls and the handle basics; proc.c the processes, job.c the job objects.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <sys/syscall.h>
#include <time.h>
#include "handles.h"

/* FILETIME: 100-ns intervals since 1601-01-01 UTC, from the real-time clock. */
void GetSystemTimePreciseAsFileTime(int64_t *fileTime)
{
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    *fileTime = (int64_t)now.tv_sec * 10000000LL + now.tv_nsec / 100 + 116444736000000000LL;
}

/* Mono's named pipes are Unix stream sockets and their handle is the socket descriptor: the bytes
 * waiting are FIONREAD's count, and a peer that has closed with nothing left unread is a broken
 * pipe. Only the count is reported (the callers peek with no buffer). */
int PeekNamedPipe(intptr_t pipe, void *buffer, uint32_t size, uint32_t *bytesRead, uint32_t *available, uint32_t *left)
{
    char probe;
    int waiting = 0;
    ssize_t seen = recv((int)pipe, &probe, 1, MSG_PEEK | MSG_DONTWAIT);
    if (seen == 0) return fail(ERROR_BROKEN_PIPE);
    if (seen < 0) {
        if (errno == ENOTCONN) return fail(ERROR_PIPE_NOT_CONNECTED);
        if (errno == ECONNRESET || errno == EPIPE) return fail(ERROR_BROKEN_PIPE);
        if (errno != EAGAIN && errno != EWOULDBLOCK) return fail(ERROR_INVALID_HANDLE);
    } else if (ioctl((int)pipe, FIONREAD, &waiting) < 0) return fail(ERROR_INVALID_HANDLE);
    *available = (uint32_t)waiting;
    return 1;
}

/* The peer of a pipe is the process at the socket's other end (its credentials from connect or
 * listen). */
static int peer_pid(intptr_t pipe, uint32_t *pid)
{
    struct ucred peer;
    socklen_t length = sizeof peer;
    if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &peer, &length) < 0 || peer.pid <= 0) return fail(ERROR_INVALID_HANDLE);
    *pid = (uint32_t)peer.pid;
    return 1;
}
int GetNamedPipeClientProcessId(intptr_t pipe, uint32_t *pid) { return peer_pid(pipe, pid); }
int GetNamedPipeServerProcessId(intptr_t pipe, uint32_t *pid) { return peer_pid(pipe, pid); }

intptr_t GetCurrentProcess(void) { return -1; }
uint32_t GetCurrentProcessId(void) { return (uint32_t)getpid(); }
uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

/* Process and thread handles hold nothing in the process that uses them; a job handle's close may
 * end the job's members, and a port's closes its socket. */
int CloseHandle(intptr_t handle)
{
    pid_t pid;
    int number;
    if ((handle_pid(handle) && handle != -1) || thread_pid(handle)) return 1;
    if (tagged(handle, JOB_HANDLE_TAG, &pid, &number) && pid == getpid()) return job_close(pid, number);
    if (tagged(handle, PORT_HANDLE_TAG, &pid, &number)) return port_close(handle);
    return fail(ERROR_INVALID_HANDLE);
}
