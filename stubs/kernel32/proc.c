/*
 * Part of the kernel32 stand-in (see kernel32.c): processes. CreateProcess runs a .exe under
 * /usr/bin/mono (any other file as it is) through a small monitor process that outlives the
 * caller: the monitor waitpid()s the child, keeps the job rules for it (job.c) and writes its exit
 * code under STANDIN_STATE, so waiting and exit codes work from any process a handle reaches.
 * The child stops itself before exec until it is resumed (or joined to its creator's job).
 */
#define _GNU_SOURCE
#include <fcntl.h>
#include <limits.h>
#include <poll.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/prctl.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <time.h>
#include "handles.h"

#define STILL_ACTIVE 259
#define CREATE_SUSPENDED 0x4

/* An exit record, kept by the monitor of a process started here; done is 0 while it runs. */
struct record { uint64_t start; uint32_t code; int32_t done; pid_t monitor; };
/* The exit code TerminateProcess asked for, read by the monitor when the kill lands. */
struct intent { uint64_t start; uint32_t code; };
/* The program a started process runs, and whether its exec is done (before, it is still a copy
 * of its creator). */
struct image { uint64_t start; int32_t started; char path[PATH_MAX]; };

void state_path(char *path, const char *kind, pid_t pid)
{
    mkdir(STANDIN_STATE, 0777);
    snprintf(path, 96, STANDIN_STATE "/%s-%d", kind, (int)pid);
}

static int load(const char *kind, pid_t pid, void *data, size_t size)
{
    char path[96];
    state_path(path, kind, pid);
    int fd = open(path, O_RDONLY | O_CLOEXEC), got = fd >= 0 && read(fd, data, size) == (ssize_t)size;
    if (fd >= 0) close(fd);
    return got;
}

/* Written whole and renamed into place, so a reader sees the old record or the new one. */
static void store(const char *kind, pid_t pid, const void *data, size_t size)
{
    char path[96], temp[112];
    state_path(path, kind, pid);
    snprintf(temp, sizeof temp, "%s.%d", path, (int)getpid());
    int fd = open(temp, O_WRONLY | O_CREAT | O_TRUNC | O_CLOEXEC, 0666);
    if (fd < 0) return;
    if (write(fd, data, size) == (ssize_t)size) rename(temp, path);
    else unlink(temp);
    close(fd);
}

/* The state letter of a process (R, S, T, Z...) and its start time, or 0 when there is none. */
char process_state(pid_t pid, uint64_t *start)
{
    char path[64], text[1024], *field;
    snprintf(path, sizeof path, "/proc/%d/stat", (int)pid);
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0) return 0;
    ssize_t size = read(fd, text, sizeof text - 1);
    close(fd);
    if (size <= 0) return 0;
    text[size] = 0;
    if (!(field = strrchr(text, ')')) || field[1] != ' ') return 0;
    field += 2;
    char state = *field;
    /* Field 3 is the state; field 22, nineteen further, the start time. */
    for (int skip = 0; skip < 19 && field; skip++) if ((field = strchr(field, ' '))) field++;
    if (start) *start = field ? strtoull(field, NULL, 10) : 0;
    return state;
}

/* Running (or stopped), and the same process when a start time is given. */
int process_alive(pid_t pid, uint64_t start)
{
    uint64_t now;
    char state = process_state(pid, &now);
    return state && state != 'Z' && state != 'X' && (!start || now == start);
}

/* 1 once the process has ended, with *known telling whether its exit code is recorded. */
static int ended(pid_t pid, uint32_t *code, int *known)
{
    struct record record;
    uint64_t start = 0;
    char state = process_state(pid, &start);
    int gone = !state || state == 'Z' || state == 'X';
    *known = 0;
    if (load("exit", pid, &record, sizeof record) && (gone || record.start == start)) {
        /* Ended but not yet reaped by its monitor, which records it at once: waits for that. */
        for (int tries = 0; gone && !record.done && process_alive(record.monitor, 0) && tries < 1000; tries++)
            if (usleep(1000) < 0 || !load("exit", pid, &record, sizeof record)) break;
        if (record.done) { *code = record.code; *known = 1; return 1; }
        return gone && !process_alive(record.monitor, 0);
    }
    return gone;
}

/* 0 while a process started here has not yet exec'd its program. */
int process_started(pid_t pid, uint64_t start)
{
    struct image image;
    return !load("image", pid, &image, sizeof image) || image.start != start || image.started;
}

void process_terminate(pid_t pid, uint32_t code)
{
    struct intent intent = { 0, code };
    if (process_state(pid, &intent.start)) store("kill", pid, &intent, sizeof intent);
    kill(pid, SIGKILL);
}

static void wake(int signal_number) { (void)signal_number; }

/* The monitor: reaps the child, applies its job's rules meanwhile, notes when its exec is done
 * (the exec pipe closes) and records how it ended. */
static void monitor(pid_t child, struct image *image, int exec)
{
    sigset_t unblocked;
    struct sigaction action;
    struct timespec tick = { 0, 20 * 1000 * 1000 };
    struct pollfd started = { exec, POLLIN, 0 };
    struct record record = { image->start, STILL_ACTIVE, 0, getpid() };
    struct intent intent;
    int status = 0, ending = 0, abnormal = 0;
    pid_t reaped;
    char byte, path[96];
    sigemptyset(&unblocked);
    memset(&action, 0, sizeof action);
    action.sa_handler = wake;
    sigaction(SIGCHLD, &action, NULL);
    while ((reaped = waitpid(child, &status, WNOHANG)) != child && !(reaped < 0 && errno != EINTR)) {
        job_watch(child, &ending);
        if (ppoll(&started, 1, &tick, &unblocked) > 0 && read(exec, &byte, 1) <= 0) {
            started.fd = -1;
            image->started = 1;
            store("image", child, image, sizeof *image);
        }
    }
    int intended = load("kill", child, &intent, sizeof intent) && intent.start == image->start;
    state_path(path, "kill", child);
    unlink(path);
    if (WIFEXITED(status)) record.code = WEXITSTATUS(status);
    else if (intended) record.code = intent.code;
    else { record.code = 128 + WTERMSIG(status); abnormal = 1; }
    record.done = 1;
    job_exited(child, abnormal);
    store("exit", child, &record, sizeof record);
    state_path(path, "image", child);
    unlink(path);
}

/* Runs in the monitor, forked (twice) from the caller: starts the child stopped, reports its pid
 * through the pipe, then watches it. Only plain system calls run between fork and exec. */
static void monitor_main(int report, char **argv, const char *directory, const char *program)
{
    sigset_t children, none;
    int exec[2];
    prctl(PR_SET_NAME, "eid-monitor");
    for (int signal_number = 1; signal_number < NSIG; signal_number++) signal(signal_number, SIG_DFL);
    sigemptyset(&none);
    sigemptyset(&children);
    sigaddset(&children, SIGCHLD);
    sigprocmask(SIG_SETMASK, &children, NULL);
    if (report > 3) close_range(3, report - 1, 0);
    close_range(report + 1, ~0U, 0);
    if (pipe2(exec, O_CLOEXEC) < 0) _exit(1);
    pid_t child = _Fork();
    if (child == 0) {
        close(report);
        close(exec[0]);
        sigprocmask(SIG_SETMASK, &none, NULL);
        if (directory && chdir(directory) < 0) _exit(127);
        raise(SIGSTOP);
        execv(argv[0], argv);
        _exit(127);
    }
    close(exec[1]);
    struct image image = { 0, 0, "" };
    struct record record = { 0, STILL_ACTIVE, 0, getpid() };
    if (child > 0) {
        char path[96];
        process_state(child, &image.start);
        record.start = image.start;
        snprintf(image.path, sizeof image.path, "%s", program);
        state_path(path, "kill", child);
        unlink(path);
        /* A record of an earlier process with this pid is no longer true. */
        state_path(path, "member", child);
        unlink(path);
        store("image", child, &image, sizeof image);
        store("exit", child, &record, sizeof record);
    }
    if (write(report, &child, sizeof child) < 0 || child <= 0) _exit(1);
    close(report);
    int quiet = open("/dev/null", O_RDWR);
    for (int fd = 0; fd < 3; fd++) dup2(quiet, fd);
    monitor(child, &image, exec[0]);
    _exit(0);
}

/* UTF-16 (as Mono marshals CharSet.Unicode strings) to UTF-8, and back. */
static char *utf8(const uint16_t *text)
{
    size_t length = 0, at = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1);
    for (size_t index = 0; index < length; index++) {
        uint32_t code = text[index];
        if (code >= 0xD800 && code < 0xDC00 && text[index + 1] >= 0xDC00 && text[index + 1] < 0xE000)
            code = 0x10000 + ((code - 0xD800) << 10) + (text[++index] - 0xDC00);
        if (code < 0x80) out[at++] = (char)code;
        else if (code < 0x800) { out[at++] = (char)(0xC0 | code >> 6); out[at++] = (char)(0x80 | (code & 63)); }
        else if (code < 0x10000) { out[at++] = (char)(0xE0 | code >> 12); out[at++] = (char)(0x80 | ((code >> 6) & 63)); out[at++] = (char)(0x80 | (code & 63)); }
        else { out[at++] = (char)(0xF0 | code >> 18); out[at++] = (char)(0x80 | ((code >> 12) & 63)); out[at++] = (char)(0x80 | ((code >> 6) & 63)); out[at++] = (char)(0x80 | (code & 63)); }
    }
    out[at] = 0;
    return out;
}

static size_t utf16(const unsigned char *text, uint16_t *out)
{
    size_t at = 0;
    while (*text) {
        uint32_t code = *text++;
        int more = code >= 0xF0 ? 3 : code >= 0xE0 ? 2 : code >= 0xC0 ? 1 : 0;
        if (more) code &= 0x3F >> more;
        while (more-- && (*text & 0xC0) == 0x80) code = code << 6 | (*text++ & 63);
        if (code >= 0x10000) { out[at++] = (uint16_t)(0xD800 + ((code - 0x10000) >> 10)); code = 0xDC00 + ((code - 0x10000) & 0x3FF); }
        out[at++] = (uint16_t)code;
    }
    out[at] = 0;
    return at;
}

/* Splits a Windows command line as the C runtime does: spaces and tabs outside quotes separate
 * arguments, 2n backslashes before a quote give n and toggle quoting, 2n+1 give n and a quote,
 * and "" inside quotes is one quote. */
static char **split(const char *line, int *count)
{
    char **args = calloc(strlen(line) / 2 + 2, sizeof *args);
    *count = 0;
    while (*line) {
        while (*line == ' ' || *line == '\t') line++;
        if (!*line) break;
        char *arg = malloc(strlen(line) + 1), *out = arg;
        int quoted = 0;
        while (*line && (quoted || (*line != ' ' && *line != '\t'))) {
            size_t slashes = 0;
            while (line[slashes] == '\\') slashes++;
            if (line[slashes] == '"') {
                for (size_t index = 0; index < slashes / 2; index++) *out++ = '\\';
                line += slashes;
                if (slashes % 2) *out++ = '"';
                else if (quoted && line[1] == '"') { *out++ = '"'; line++; }
                else quoted = !quoted;
                line++;
            } else if (slashes) {
                for (; slashes; slashes--) *out++ = *line++;
            } else *out++ = *line++;
        }
        *out = 0;
        args[(*count)++] = arg;
    }
    return args;
}

struct process_information { intptr_t process, thread; uint32_t processId, threadId; };

/* Forks the monitor (detached through a middle process) and waits until the child has stopped
 * before its exec; it then joins the caller's job, if any, and runs unless started suspended. */
static int start(char **argv, const char *directory, const char *program, uint32_t flags, struct process_information *info)
{
    int report[2];
    pid_t child = 0;
    if (pipe2(report, O_CLOEXEC) < 0) return ERROR_INVALID_PARAMETER;
    pid_t middle = _Fork();
    if (middle == 0) {
        if (_Fork() == 0) monitor_main(report[1], argv, directory, program);
        _exit(0);
    }
    close(report[1]);
    if (middle > 0) waitpid(middle, NULL, 0);
    ssize_t got = read(report[0], &child, sizeof child);
    close(report[0]);
    if (got != sizeof child || child <= 0) return ERROR_INVALID_PARAMETER;
    char state;
    for (int tries = 0; (state = process_state(child, NULL)) != 'T'; tries++) {
        if (!state || state == 'Z' || tries > 50000) { kill(child, SIGKILL); return ERROR_INVALID_PARAMETER; }
        usleep(100);
    }
    if (!job_inherit(getpid(), child, flags)) {
        int error = errno;
        kill(child, SIGKILL);
        return error;
    }
    if (!(flags & CREATE_SUSPENDED)) kill(child, SIGCONT);
    info->process = process_handle(child);
    info->thread = thread_handle(child);
    info->processId = info->threadId = (uint32_t)child;
    return 0;
}

int CreateProcess(const uint16_t *application, const uint16_t *commandLine, void *processSecurity, void *threadSecurity,
                  int inheritHandles, uint32_t flags, void *environment, const uint16_t *directory, void *startup,
                  struct process_information *info)
{
    static const uint16_t empty[1] = { 0 };
    int count, error = 0;
    char *line = utf8(commandLine ? commandLine : empty), **args = split(line, &count);
    char *program = application ? utf8(application) : count ? strdup(args[0]) : NULL;
    char *folder = directory ? utf8(directory) : NULL;
    char **argv = calloc(count + 3, sizeof *argv);
    size_t length = program ? strlen(program) : 0;
    int at = 0;
    struct stat place;
    if (length > 4 && !strcasecmp(program + length - 4, ".exe")) argv[at++] = "/usr/bin/mono";
    argv[at++] = program;
    for (int index = 1; index < count; index++) argv[at++] = args[index];
    if (!program || access(program, F_OK) < 0) error = ERROR_FILE_NOT_FOUND;
    else if (folder && (stat(folder, &place) < 0 || !S_ISDIR(place.st_mode))) error = ERROR_DIRECTORY;
    else {
        char image[PATH_MAX];
        error = start(argv, folder, realpath(program, image) ? image : program, flags, info);
    }
    for (int index = 0; index < count; index++) free(args[index]);
    free(args); free(argv); free(line); free(program); free(folder);
    return error ? fail(error) : 1;
}

/* A started process's one thread: resuming a stopped one returns its previous count, 1. */
uint32_t ResumeThread(intptr_t thread)
{
    pid_t pid = thread_pid(thread);
    char state = pid ? process_state(pid, NULL) : 0;
    if (!state || state == 'Z') { errno = ERROR_INVALID_HANDLE; return 0xFFFFFFFF; }
    if (state != 'T') return 0;
    kill(pid, SIGCONT);
    return 1;
}

uint32_t WaitForSingleObject(intptr_t handle, uint32_t milliseconds)
{
    pid_t pid = handle_pid(handle);
    uint32_t code;
    int known;
    struct timespec begin, now;
    if (!pid) { errno = ERROR_INVALID_HANDLE; return 0xFFFFFFFF; }
    clock_gettime(CLOCK_MONOTONIC, &begin);
    for (;;) {
        if (ended(pid, &code, &known)) return 0;
        clock_gettime(CLOCK_MONOTONIC, &now);
        int64_t elapsed = (now.tv_sec - begin.tv_sec) * 1000LL + (now.tv_nsec - begin.tv_nsec) / 1000000;
        if (milliseconds != 0xFFFFFFFF && elapsed >= milliseconds) return WAIT_TIMEOUT;
        usleep(2000);
    }
}

int GetExitCodeProcess(intptr_t process, uint32_t *code)
{
    pid_t pid = handle_pid(process);
    int known;
    if (!pid) return fail(ERROR_INVALID_HANDLE);
    if (!ended(pid, code, &known)) *code = STILL_ACTIVE;
    else if (!known) return fail(ERROR_INVALID_HANDLE);
    return 1;
}

/* Ends the process with that exit code (the monitor records it when the kill lands). */
int TerminateProcess(intptr_t process, uint32_t code)
{
    pid_t pid = handle_pid(process);
    uint32_t ignored;
    int known;
    if (!pid) return fail(ERROR_INVALID_HANDLE);
    if (ended(pid, &ignored, &known)) return fail(ERROR_ACCESS_DENIED);
    process_terminate(pid, code);
    return 1;
}

intptr_t OpenProcess(uint32_t access, int inherit, uint32_t pid)
{
    struct record record;
    if (!pid || (!process_state((pid_t)pid, NULL) && !load("exit", (pid_t)pid, &record, sizeof record))) return fail(ERROR_INVALID_PARAMETER);
    return process_handle((pid_t)pid);
}

uint32_t GetProcessId(intptr_t process)
{
    pid_t pid = handle_pid(process);
    return pid ? (uint32_t)pid : (uint32_t)fail(ERROR_INVALID_HANDLE);
}

/* A process handle means the same in every process, so its duplicate is the same value. */
int DuplicateHandle(intptr_t sourceProcess, intptr_t source, intptr_t targetProcess, intptr_t *target,
                    uint32_t access, int inherit, uint32_t options)
{
    pid_t pid = source == -1 ? handle_pid(sourceProcess) : handle_pid(source);
    if (!pid || !handle_pid(sourceProcess) || !handle_pid(targetProcess)) return fail(ERROR_INVALID_HANDLE);
    *target = process_handle(pid);
    return 1;
}

static int wide_copy(const char *text, uint16_t *image, uint32_t *size)
{
    uint16_t *wide = malloc((strlen(text) + 1) * sizeof *wide);
    size_t count = utf16((const unsigned char *)text, wide);
    int fits = count < *size;
    if (fits) { memcpy(image, wide, (count + 1) * sizeof *wide); *size = (uint32_t)count; }
    free(wide);
    return fits ? 1 : fail(ERROR_INSUFFICIENT_BUFFER);
}

/* The program file: for a process started here, the one it was started with; for another under
 * mono, the .exe it runs (its first argument that is no option), else the executable itself. */
int QueryFullProcessImageName(intptr_t process, uint32_t flags, uint16_t *image, uint32_t *size)
{
    char path[64], line[4096], name[4096 + 64], resolved[PATH_MAX];
    pid_t pid = handle_pid(process);
    ssize_t length = -1;
    struct image started;
    uint64_t start;
    if (pid && process_state(pid, &start) && load("image", pid, &started, sizeof started) && started.start == start)
        return wide_copy(started.path, image, size);
    snprintf(path, sizeof path, "/proc/%d/cmdline", (int)pid);
    int fd = pid ? open(path, O_RDONLY | O_CLOEXEC) : -1;
    if (fd >= 0) { length = read(fd, line, sizeof line - 1); close(fd); }
    if (length <= 0) return fail(ERROR_INVALID_HANDLE);
    line[length] = 0;
    const char *program = strrchr(line, '/') ? strrchr(line, '/') + 1 : line, *exe = NULL;
    if (!strncmp(program, "mono", 4))
        for (const char *arg = line + strlen(line) + 1; arg < line + length && !exe; arg += strlen(arg) + 1)
            if (*arg != '-') exe = arg;
    if (exe && *exe != '/') {
        snprintf(path, sizeof path, "/proc/%d/cwd", (int)pid);
        ssize_t at = readlink(path, name, sizeof name - 2 - strlen(exe));
        if (at < 0) return fail(ERROR_INVALID_HANDLE);
        name[at] = '/';
        strcpy(name + at + 1, exe);
    } else if (exe) strcpy(name, exe);
    else {
        snprintf(path, sizeof path, "/proc/%d/exe", (int)pid);
        ssize_t at = readlink(path, name, sizeof name - 1);
        if (at < 0) return fail(ERROR_INVALID_HANDLE);
        name[at] = 0;
    }
    return wide_copy(realpath(name, resolved) ? resolved : name, image, size);
}
