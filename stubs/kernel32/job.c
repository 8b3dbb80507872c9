/*
 * Part of the kernel32 stand-in (see kernel32.c): job objects and their completion ports. A job
 * is a file under STANDIN_STATE, changed under flock by every process that touches it: the limits
 * as set, the accounting, the members and the port. Each member's monitor (proc.c) keeps the rules
 * for its member: memory (RssAnon, Linux having no commit charge) against the limits and the
 * peaks, the end of the job when its last handle closes or its creator dies, and the exit
 * messages. A port is a datagram socket with an abstract name; messages carry Windows' numbers.
 */
#define _GNU_SOURCE
#include <fcntl.h>
#include <poll.h>
#include <stddef.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/socket.h>
#include <sys/un.h>
#include "handles.h"

enum { LIMIT_ACTIVE_PROCESS = 0x8, LIMIT_PROCESS_MEMORY = 0x100, LIMIT_JOB_MEMORY = 0x200, LIMIT_BREAKAWAY_OK = 0x800,
       LIMIT_KILL_ON_JOB_CLOSE = 0x2000, CREATE_BREAKAWAY_FROM_JOB = 0x01000000 };
enum { MSG_ACTIVE_PROCESS_LIMIT = 3, MSG_ACTIVE_PROCESS_ZERO = 4, MSG_NEW_PROCESS = 6, MSG_EXIT_PROCESS = 7,
       MSG_ABNORMAL_EXIT_PROCESS = 8, MSG_PROCESS_MEMORY_LIMIT = 9, MSG_JOB_MEMORY_LIMIT = 10 };

/* JOBOBJECT_EXTENDED_LIMIT_INFORMATION (class 9), as the callers lay it out on x86_64. */
struct limits {
    int64_t processTime, jobTime;
    uint32_t flags;
    uint64_t minimumWorkingSet, maximumWorkingSet;
    uint32_t activeProcesses;
    uint64_t affinity;
    uint32_t priorityClass, schedulingClass;
    uint64_t io[6];
    uint64_t processMemoryLimit, jobMemoryLimit, peakProcessMemoryUsed, peakJobMemoryUsed;
};
_Static_assert(sizeof(struct limits) == 144, "class 9 layout");
/* JOBOBJECT_BASIC_ACCOUNTING_INFORMATION (class 1). */
struct accounting { int64_t times[4]; uint32_t pageFaults, totalProcesses, activeProcesses, terminatedProcesses; };

#define MEMBERS 64
struct job {
    struct limits limits;
    uint32_t total, terminated;
    pid_t creator;
    int32_t handles, closed, memoryEnded;
    uint64_t creatorStart;
    pid_t portOwner;
    int32_t portNumber;
    int64_t portKey;
    int32_t count;
    pid_t member[MEMBERS];
};
/* member-PID: the job a process belongs to. */
struct member { pid_t creator; int32_t number; uint64_t start; };
struct packet { uint32_t message; int64_t key, value; };

static void job_path(char *path, pid_t creator, int number)
{
    char job[32];
    snprintf(job, sizeof job, "job%d", number);
    state_path(path, job, creator);
}

/* Opens and locks the job; the caller saves (or not) and closes with unlock. */
static int lock(pid_t creator, int number, struct job *job)
{
    char path[96];
    job_path(path, creator, number);
    int fd = open(path, O_RDWR | O_CLOEXEC);
    if (fd < 0) return -1;
    flock(fd, LOCK_EX);
    if (pread(fd, job, sizeof *job, 0) == sizeof *job) return fd;
    close(fd);
    return -1;
}

static int unlock(int fd, const struct job *job, int save)
{
    int error = errno;
    if (save) pwrite(fd, job, sizeof *job, 0);
    close(fd);
    errno = error;
    return 1;
}

/* The job the process belongs to, unless its record is another's that had the same pid. */
static int member_of(pid_t pid, struct member *member)
{
    char path[96];
    uint64_t start = 0;
    char state = process_state(pid, &start);
    state_path(path, "member", pid);
    int fd = open(path, O_RDONLY | O_CLOEXEC), got = fd >= 0 && read(fd, member, sizeof *member) == sizeof *member;
    if (fd >= 0) close(fd);
    return got && (!state || state == 'Z' || member->start == start);
}

static int job_of(intptr_t handle, pid_t *creator, int *number)
{
    struct member member;
    if (handle) return tagged(handle, JOB_HANDLE_TAG, creator, number);
    if (!member_of(getpid(), &member)) return 0;
    *creator = member.creator;
    *number = member.number;
    return 1;
}

static socklen_t port_address(struct sockaddr_un *address, pid_t owner, int number)
{
    memset(address, 0, sizeof *address);
    address->sun_family = AF_UNIX;
    int length = snprintf(address->sun_path + 1, sizeof address->sun_path - 1, "eid-standin-port-%d-%d", (int)owner, number);
    return (socklen_t)(offsetof(struct sockaddr_un, sun_path) + 1 + length);
}

static void post(const struct job *job, uint32_t message, pid_t pid)
{
    struct sockaddr_un address;
    struct packet packet = { message, job->portKey, pid };
    if (!job->portOwner) return;
    socklen_t length = port_address(&address, job->portOwner, job->portNumber);
    int fd = socket(AF_UNIX, SOCK_DGRAM | SOCK_CLOEXEC, 0);
    if (fd < 0) return;
    sendto(fd, &packet, sizeof packet, MSG_DONTWAIT, (struct sockaddr *)&address, length);
    close(fd);
}

/* Joins a process, unless the job already holds as many active processes as it allows. */
static int add(struct job *job, int number, pid_t pid)
{
    char path[96];
    struct member member = { job->creator, number, 0 };
    if (job->closed || job->count >= MEMBERS || ((job->limits.flags & LIMIT_ACTIVE_PROCESS) && (uint32_t)job->count >= job->limits.activeProcesses)) {
        post(job, MSG_ACTIVE_PROCESS_LIMIT, 0);
        return fail(ERROR_NOT_ENOUGH_QUOTA);
    }
    process_state(pid, &member.start);
    state_path(path, "member", pid);
    int fd = open(path, O_WRONLY | O_CREAT | O_TRUNC | O_CLOEXEC, 0666);
    if (fd < 0) return fail(ERROR_ACCESS_DENIED);
    write(fd, &member, sizeof member);
    close(fd);
    job->member[job->count++] = pid;
    job->total++;
    post(job, MSG_NEW_PROCESS, pid);
    return 1;
}

/* RssAnon, counted from the member's exec on (before it, the pages are its creator's). */
static uint64_t private_memory(pid_t pid)
{
    char path[64], text[4096], *field;
    uint64_t start;
    if (!process_state(pid, &start) || !process_started(pid, start)) return 0;
    snprintf(path, sizeof path, "/proc/%d/status", (int)pid);
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    ssize_t size = fd >= 0 ? read(fd, text, sizeof text - 1) : -1;
    if (fd >= 0) close(fd);
    if (size <= 0) return 0;
    text[size] = 0;
    return (field = strstr(text, "RssAnon:")) ? strtoull(field + 8, NULL, 10) * 1024 : 0;
}

intptr_t CreateJobObject(void *security, const uint16_t *name)
{
    static int next;
    char path[96];
    struct job job;
    memset(&job, 0, sizeof job);
    job.creator = getpid();
    job.handles = 1;
    process_state(job.creator, &job.creatorStart);
    for (int tries = 0; tries < 0xFFFF; tries++) {
        int number = __sync_add_and_fetch(&next, 1) & 0xFFFF;
        job_path(path, job.creator, number);
        int fd = open(path, O_RDWR | O_CREAT | O_EXCL | O_CLOEXEC, 0666);
        if (fd < 0) continue;
        int written = write(fd, &job, sizeof job) == sizeof job;
        close(fd);
        return written ? tagged_handle(JOB_HANDLE_TAG, job.creator, number) : fail(ERROR_ACCESS_DENIED);
    }
    return fail(ERROR_ACCESS_DENIED);
}

/* Class 9 sets the limits (the peaks stay the job's own); class 7 associates the port once and
 * reports the members already in the job to it. */
int SetInformationJobObject(intptr_t handle, int kind, const void *value, uint32_t bytes)
{
    struct job job;
    pid_t creator, owner;
    int number, port, fd;
    if (!tagged(handle, JOB_HANDLE_TAG, &creator, &number) || (fd = lock(creator, number, &job)) < 0) return fail(ERROR_INVALID_HANDLE);
    if (kind == 9 && bytes == sizeof job.limits) {
        uint64_t peakProcess = job.limits.peakProcessMemoryUsed, peakJob = job.limits.peakJobMemoryUsed;
        memcpy(&job.limits, value, sizeof job.limits);
        job.limits.peakProcessMemoryUsed = peakProcess;
        job.limits.peakJobMemoryUsed = peakJob;
    } else if (kind == 7 && bytes == 2 * sizeof(intptr_t)) {
        const intptr_t *association = value;
        if (job.portOwner || !tagged(association[1], PORT_HANDLE_TAG, &owner, &port)) { unlock(fd, &job, 0); return fail(ERROR_INVALID_PARAMETER); }
        job.portOwner = owner;
        job.portNumber = port;
        job.portKey = association[0];
        for (int index = 0; index < job.count; index++) post(&job, MSG_NEW_PROCESS, job.member[index]);
    } else {
        unlock(fd, &job, 0);
        return fail(kind == 9 || kind == 7 ? ERROR_BAD_LENGTH : ERROR_INVALID_PARAMETER);
    }
    return unlock(fd, &job, 1);
}

/* Class 9: the limits with the peaks; class 1: the process counts; class 3: the member ids. A
 * NULL job is the caller's own. */
int QueryInformationJobObject(intptr_t handle, int kind, void *value, uint32_t bytes, uint32_t *returned)
{
    struct job job;
    struct accounting counts;
    pid_t creator;
    int number, fd, error = 0;
    uint32_t length = 0;
    if (!job_of(handle, &creator, &number) || (fd = lock(creator, number, &job)) < 0) return fail(ERROR_INVALID_HANDLE);
    if (kind == 9) {
        if (bytes != sizeof job.limits) error = ERROR_BAD_LENGTH;
        else memcpy(value, &job.limits, length = sizeof job.limits);
    } else if (kind == 1) {
        memset(&counts, 0, sizeof counts);
        counts.totalProcesses = job.total;
        counts.activeProcesses = (uint32_t)job.count;
        counts.terminatedProcesses = job.terminated;
        if (bytes < sizeof counts) error = ERROR_BAD_LENGTH;
        else memcpy(value, &counts, length = sizeof counts);
    } else if (kind == 3) {
        uint32_t fit = bytes < 8 + sizeof(uintptr_t) ? 0 : (bytes - 8) / sizeof(uintptr_t);
        uint32_t *header = value, listed = (uint32_t)job.count < fit ? (uint32_t)job.count : fit;
        if (!fit) error = ERROR_BAD_LENGTH;
        else {
            header[0] = (uint32_t)job.count;
            header[1] = listed;
            for (uint32_t index = 0; index < listed; index++) ((uintptr_t *)(header + 2))[index] = (uintptr_t)job.member[index];
            length = 8 + listed * sizeof(uintptr_t);
            if (listed < (uint32_t)job.count) error = ERROR_MORE_DATA;
        }
    } else error = ERROR_INVALID_PARAMETER;
    unlock(fd, &job, 0);
    if (returned) *returned = length;
    return error ? fail(error) : 1;
}

int AssignProcessToJobObject(intptr_t handle, intptr_t process)
{
    struct job job;
    struct member member;
    pid_t creator, pid = handle_pid(process);
    int number, fd;
    if (!pid || !tagged(handle, JOB_HANDLE_TAG, &creator, &number)) return fail(ERROR_INVALID_HANDLE);
    if (!process_alive(pid, 0)) return fail(ERROR_ACCESS_DENIED);
    if (member_of(pid, &member)) return member.creator == creator && member.number == number ? 1 : fail(ERROR_ACCESS_DENIED);
    if ((fd = lock(creator, number, &job)) < 0) return fail(ERROR_INVALID_HANDLE);
    int added = add(&job, number, pid);
    return unlock(fd, &job, added) && added;
}

int IsProcessInJob(intptr_t process, intptr_t handle, int *result)
{
    struct member member;
    pid_t creator, pid = handle_pid(process);
    int number;
    if (!pid || (handle && !tagged(handle, JOB_HANDLE_TAG, &creator, &number))) return fail(ERROR_INVALID_HANDLE);
    *result = member_of(pid, &member) && (!handle || (member.creator == creator && member.number == number));
    return 1;
}

int TerminateJobObject(intptr_t handle, uint32_t code)
{
    struct job job;
    pid_t creator;
    int number, fd;
    if (!tagged(handle, JOB_HANDLE_TAG, &creator, &number) || (fd = lock(creator, number, &job)) < 0) return fail(ERROR_INVALID_HANDLE);
    for (int index = 0; index < job.count; index++) process_terminate(job.member[index], code);
    return unlock(fd, &job, 0);
}

/* The job's last handle: with kill-on-job-close its members end now. */
int job_close(pid_t creator, int number)
{
    struct job job;
    char path[96];
    int fd = lock(creator, number, &job);
    if (fd < 0) return fail(ERROR_INVALID_HANDLE);
    if (--job.handles <= 0) {
        job.closed = 1;
        if (job.limits.flags & LIMIT_KILL_ON_JOB_CLOSE)
            for (int index = 0; index < job.count; index++) kill(job.member[index], SIGKILL);
        job_path(path, creator, number);
        if (!job.count) unlink(path);
    }
    return unlock(fd, &job, 1);
}

/* A process started by a member joins the member's job before it runs (or fails the start, past
 * the active-process limit), unless it breaks away from a job that allows it. */
int job_inherit(pid_t parent, pid_t child, uint32_t flags)
{
    struct member member;
    struct job job;
    int fd, added;
    if (!member_of(parent, &member) || (fd = lock(member.creator, member.number, &job)) < 0) return 1;
    if (flags & CREATE_BREAKAWAY_FROM_JOB) added = (job.limits.flags & LIMIT_BREAKAWAY_OK) ? 1 : fail(ERROR_ACCESS_DENIED);
    else if (!(added = add(&job, member.number, child))) job.terminated++;
    return unlock(fd, &job, 1) && added;
}

/* One monitor turn for a member: the job's end when its creator is gone or its handle closed, the
 * peaks, and the memory limits, a member over its own ended alone, a job over its limit whole. */
void job_watch(pid_t pid, int *ending)
{
    struct member member;
    struct job job;
    uint64_t own = 0, sum = 0;
    int fd;
    if (*ending || !member_of(pid, &member) || (fd = lock(member.creator, member.number, &job)) < 0) return;
    if (!job.closed && !process_alive(job.creator, job.creatorStart)) job.closed = 1;
    if (job.closed && (job.limits.flags & LIMIT_KILL_ON_JOB_CLOSE)) {
        kill(pid, SIGKILL);
        *ending = 1;
        unlock(fd, &job, 1);
        return;
    }
    for (int index = 0; index < job.count; index++) {
        uint64_t used = private_memory(job.member[index]);
        if (job.member[index] == pid) own = used;
        if (used > job.limits.peakProcessMemoryUsed) job.limits.peakProcessMemoryUsed = used;
        sum += used;
    }
    if (sum > job.limits.peakJobMemoryUsed) job.limits.peakJobMemoryUsed = sum;
    if ((job.limits.flags & LIMIT_PROCESS_MEMORY) && own > job.limits.processMemoryLimit) {
        job.terminated++;
        post(&job, MSG_PROCESS_MEMORY_LIMIT, pid);
        kill(pid, SIGKILL);
        *ending = 1;
    } else if ((job.limits.flags & LIMIT_JOB_MEMORY) && sum > job.limits.jobMemoryLimit && !job.memoryEnded) {
        job.memoryEnded = 1;
        job.terminated += (uint32_t)job.count;
        post(&job, MSG_JOB_MEMORY_LIMIT, pid);
        for (int index = 0; index < job.count; index++) kill(job.member[index], SIGKILL);
    }
    unlock(fd, &job, 1);
}

/* A member has ended: it leaves the active list, and the port hears of it (and of the job's last
 * active process). A closed job goes with its last member. */
void job_exited(pid_t pid, int abnormal)
{
    struct member member;
    struct job job;
    char path[96];
    int fd, left = 0;
    if (!member_of(pid, &member) || (fd = lock(member.creator, member.number, &job)) < 0) return;
    for (int index = 0; index < job.count; index++)
        if (job.member[index] != pid) job.member[left++] = job.member[index];
    int removed = left < job.count;
    job.count = left;
    post(&job, abnormal ? MSG_ABNORMAL_EXIT_PROCESS : MSG_EXIT_PROCESS, pid);
    if (removed && !left) post(&job, MSG_ACTIVE_PROCESS_ZERO, 0);
    job_path(path, member.creator, member.number);
    if (job.closed && !left) unlink(path);
    unlock(fd, &job, 1);
}

/* This process's ports by number; a port's name (with its owner's pid and number) is never
 * reused by the process, so late messages for a closed port reach no other. */
static int ports[4096];
static int port_count;

intptr_t CreateIoCompletionPort(intptr_t file, intptr_t existing, intptr_t key, uint32_t threads)
{
    struct sockaddr_un address;
    if (file != -1 || existing) return fail(ERROR_INVALID_PARAMETER);
    int number = __sync_add_and_fetch(&port_count, 1);
    int fd = number < 4096 ? socket(AF_UNIX, SOCK_DGRAM | SOCK_CLOEXEC, 0) : -1;
    if (fd < 0) return fail(ERROR_ACCESS_DENIED);
    if (bind(fd, (struct sockaddr *)&address, port_address(&address, getpid(), number)) < 0) {
        close(fd);
        return fail(ERROR_ACCESS_DENIED);
    }
    ports[number] = fd;
    return tagged_handle(PORT_HANDLE_TAG, getpid(), number);
}

static int port_of(intptr_t port)
{
    pid_t owner;
    int number;
    return tagged(port, PORT_HANDLE_TAG, &owner, &number) && owner == getpid() && number < 4096 && ports[number] > 0 ? number : 0;
}

/* The next message (its number, the job's key and the process id), or WAIT_TIMEOUT. */
int GetQueuedCompletionStatus(intptr_t port, uint32_t *message, intptr_t *key, intptr_t *value, uint32_t milliseconds)
{
    struct packet packet;
    int number = port_of(port), ready;
    if (!number) return fail(ERROR_INVALID_HANDLE);
    struct pollfd wait = { ports[number], POLLIN, 0 };
    while ((ready = poll(&wait, 1, milliseconds == 0xFFFFFFFF ? -1 : (int)milliseconds)) < 0 && errno == EINTR) {}
    *value = 0;
    if (ready == 0) return fail(WAIT_TIMEOUT);
    if (ready < 0 || recv(wait.fd, &packet, sizeof packet, 0) != sizeof packet) return fail(ERROR_INVALID_HANDLE);
    *message = packet.message;
    *key = (intptr_t)packet.key;
    *value = (intptr_t)packet.value;
    return 1;
}

int port_close(intptr_t port)
{
    int number = port_of(port);
    if (!number) return fail(ERROR_INVALID_HANDLE);
    close(ports[number]);
    ports[number] = 0;
    return 1;
}
