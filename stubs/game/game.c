/*
 * Stand-in for the game, "Expedition Into Darkness.exe" of the Steam demo, which is not to be had
 * here. Copied into a game folder under that name (stubs/game/layout.sh) and started from there,
 * it maps the folder's GameAssembly.dll, so that the module shows among its mappings as the
 * game's does, and keeps the player's pose at offset 0x1000 inside it: position and facing as six
 * floats, then the map number 1 as an int. Its window (client area at 100,100, 1280 x 720, 96 DPI)
 * and whether that window is in front are written under STANDIN_STATE, where the user32 calls of
 * the stand-in library (stubs/kernel32/reader.c) read them. The player starts at
 * (80.894, 1.109, 72.146) facing +Z, in front; a tester moves it with typed lines:
 *   at X Y Z       stand at a point          move DX DZ   walk by metres on the floor
 *   face DEGREES   face a heading (0 is +Z, 90 is +X)
 *   up, down       climb or descend one floor (4 m)
 *   front, back    bring the window in front, or another window
 *   quit           leave the game, as the end of input does
 * Each line is answered with the player's pose.
 */
#define _GNU_SOURCE
#include "../kernel32/handles.h"
#include <fcntl.h>
#include <libgen.h>
#include <math.h>
#include <stdio.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/prctl.h>
#include <sys/stat.h>

static float *pose;
static int in_front;

/* Replaces a state file at once, so a reader never sees half of it. */
static void put(const char *path, const char *text)
{
    char temp[160];
    FILE *file;
    snprintf(temp, sizeof temp, "%s.%d", path, (int)getpid());
    if (!(file = fopen(temp, "w"))) return;
    fputs(text, file);
    fclose(file);
    rename(temp, path);
}

static void front(int yes)
{
    char text[24];
    snprintf(text, sizeof text, "%d\n", yes ? (int)getpid() : 0);
    put(STANDIN_STATE "/foreground", text);
    in_front = yes;
}

static void face(double degrees)
{
    pose[3] = (float)sin(degrees * M_PI / 180);
    pose[4] = 0;
    pose[5] = (float)cos(degrees * M_PI / 180);
}

int main(void)
{
    char self[4096], path[4200], window[96], line[256] = "\n";
    struct stat info;
    double a, b, c;
    ssize_t length = readlink("/proc/self/exe", self, sizeof self - 1);
    int file;
    char *module;
    if (length <= 0) return 1;
    self[length] = 0;
    snprintf(path, sizeof path, "%s/GameAssembly.dll", dirname(self));
    file = open(path, O_RDONLY);
    if (file < 0 || fstat(file, &info) || info.st_size < 0x1000 + 28 ||
        (module = mmap(NULL, info.st_size, PROT_READ | PROT_WRITE, MAP_PRIVATE, file, 0)) == MAP_FAILED) {
        fprintf(stderr, "%s: missing, or under 4124 bytes\n", path);
        return 1;
    }
    pose = (float *)(module + 0x1000);
    pose[0] = 80.894f; pose[1] = 1.109f; pose[2] = 72.146f;
    face(0);
    ((int32_t *)pose)[6] = 1;
    /* Any process of the user may read the game's memory, as on Windows. */
    prctl(PR_SET_PTRACER, PR_SET_PTRACER_ANY, 0, 0, 0);
    mkdir(STANDIN_STATE, 0777);
    snprintf(window, sizeof window, STANDIN_STATE "/window-%d", (int)getpid());
    put(window, "100 100 1280 720 96\n");
    front(1);
    setvbuf(stdout, NULL, _IOLBF, 0);
    do {
        if (sscanf(line, "at %lf %lf %lf", &a, &b, &c) == 3) { pose[0] = (float)a; pose[1] = (float)b; pose[2] = (float)c; }
        else if (sscanf(line, "move %lf %lf", &a, &b) == 2) { pose[0] += (float)a; pose[2] += (float)b; }
        else if (sscanf(line, "face %lf", &a) == 1) face(a);
        else if (!strncmp(line, "up", 2)) pose[1] += 4;
        else if (!strncmp(line, "down", 4)) pose[1] -= 4;
        else if (!strncmp(line, "front", 5)) front(1);
        else if (!strncmp(line, "back", 4)) front(0);
        else if (!strncmp(line, "quit", 4)) break;
        else if (line[0] != '\n') puts("? at X Y Z | move DX DZ | face DEGREES | up | down | front | back | quit");
        printf("at %.3f %.3f %.3f facing %.3f %.3f, %s\n", pose[0], pose[1], pose[2], pose[3], pose[5], in_front ? "in front" : "behind");
    } while (fgets(line, sizeof line, stdin));
    unlink(window);
    return 0;
}
