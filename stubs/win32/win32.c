/* Stand-in for the Windows DLLs that src/Native.cs calls (kernel32, psapi, shell32), so the
 * project's code runs under Mono on Linux. Not Windows: each function answers from Linux
 * (/proc, /sys, the environment). Built as libkernel32.so, libpsapi.so and libshell32.so by the
 * Makefile beside it. Errors reach Marshal.GetLastWin32Error through errno. */
#define _GNU_SOURCE
#include <errno.h>
#include <dirent.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <uchar.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;

enum { ERROR_FILE_NOT_FOUND = 2, ERROR_ACCESS_DENIED = 5, ERROR_INVALID_HANDLE = 6, ERROR_INSUFFICIENT_BUFFER = 122,
       ERROR_JOURNAL_NOT_ACTIVE = 1179, MAX_MODULES = 4096 };
#define E_FAIL ((int32_t)0x80004005)
#define FSCTL_QUERY_USN_JOURNAL 0x000900F4

/* A handle: the process it opens, or -1 for the volume \\.\C:. */
struct handle { int pid; };

static BOOL fail(int error) { errno = error; return 0; }

static HANDLE new_handle(int pid)
{
    struct handle *h = malloc(sizeof *h);
    h->pid = pid;
    return h;
}

/* UTF-8 to UTF-16 into out (max units with the terminator); returns units written, or -1 when it does not fit. */
static int to_utf16(const char *s, char16_t *out, size_t max)
{
    size_t n = 0;
    for (const unsigned char *p = (const unsigned char *)s; *p; ) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*p & 0xC0) == 0x80; more--) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 >= max) return -1;
            c -= 0x10000; out[n++] = 0xD800 | c >> 10; c = 0xDC00 | (c & 0x3FF);
        }
        if (n + 1 >= max) return -1;
        out[n++] = c;
    }
    if (!max) return -1;
    out[n] = 0;
    return n;
}

/* Copies a UTF-8 string to a caller's buffer as Win32 does: the length without terminator, or 0 when it does not fit. */
static DWORD copy_out(const char *s, char16_t *out, DWORD size)
{
    int n = to_utf16(s, out, size);
    return n < 0 ? fail(ERROR_INSUFFICIENT_BUFFER) : (DWORD)n;
}

static int same16(const char16_t *a, const char16_t *b)
{
    while (*a && *a == *b) a++, b++;
    return *a == *b;
}

/* ---------- kernel32 ---------- */

uint64_t GetTickCount64(void)
{
    struct timespec t;
    clock_gettime(CLOCK_BOOTTIME, &t);
    return (uint64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

static int exe_path(int pid, char *buf)
{
    char link[64];
    snprintf(link, sizeof link, "/proc/%d/exe", pid);
    ssize_t n = readlink(link, buf, PATH_MAX - 1);
    if (n < 0) return 0;
    buf[n] = 0;
    return 1;
}

HANDLE OpenProcess(DWORD access, BOOL inherit, DWORD pid)
{
    char path[PATH_MAX];
    (void)access; (void)inherit;
    if (!exe_path(pid, path)) { errno = ERROR_ACCESS_DENIED; return NULL; }
    return new_handle(pid);
}

BOOL CloseHandle(HANDLE h)
{
    if (!h) return fail(ERROR_INVALID_HANDLE);
    free(h);
    return 1;
}

BOOL QueryFullProcessImageNameW(HANDLE h, DWORD flags, char16_t *name, DWORD *size)
{
    char path[PATH_MAX];
    (void)flags;
    if (!exe_path(((struct handle *)h)->pid, path)) return fail(ERROR_ACCESS_DENIED);
    DWORD n = copy_out(path, name, *size);
    if (n) *size = n;
    return n != 0;
}

/* C: is the device of the file system mounted at /; other letters have none. */
DWORD QueryDosDeviceW(const char16_t *device, char16_t *target, DWORD max)
{
    char line[1024], dev[512] = "", mnt[512], out[600];
    if (!device || !same16(device, u"C:")) return fail(ERROR_FILE_NOT_FOUND);
    FILE *f = fopen("/proc/self/mounts", "r");
    if (!f) return fail(ERROR_FILE_NOT_FOUND);
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "%511s %511s", out, mnt) == 2 && !strcmp(mnt, "/")) strcpy(dev, out);
    fclose(f);
    if (!*dev) return fail(ERROR_FILE_NOT_FOUND);
    snprintf(out, sizeof out, "\\Device\\%s", strrchr(dev, '/') ? strrchr(dev, '/') + 1 : dev);
    DWORD n = copy_out(out, target, max ? max - 1 : 0);
    if (!n) return 0;
    target[n + 1] = 0; /* a multi-string ends with two terminators */
    return n + 2;
}

HANDLE CreateFileW(const char16_t *name, DWORD access, DWORD share, void *security, DWORD disposition, DWORD flags, HANDLE template)
{
    (void)access; (void)share; (void)security; (void)disposition; (void)flags; (void)template;
    if (!same16(name, u"\\\\.\\C:")) { errno = ERROR_FILE_NOT_FOUND; return (HANDLE)(intptr_t)-1; }
    return new_handle(-1);
}

/* This volume keeps no change journal, as a Windows volume whose journal is off. */
BOOL DeviceIoControl(HANDLE h, DWORD code, void *in, DWORD in_size, void *out, DWORD out_size, DWORD *returned, void *overlapped)
{
    (void)in; (void)in_size; (void)out; (void)out_size; (void)overlapped;
    if (returned) *returned = 0;
    if (!h || ((struct handle *)h)->pid != -1) return fail(ERROR_INVALID_HANDLE);
    return fail(code == FSCTL_QUERY_USN_JOURNAL ? ERROR_JOURNAL_NOT_ACTIVE : 1 /* ERROR_INVALID_FUNCTION */);
}

/* ---------- psapi: process modules ---------- */

/* The distinct file-backed mappings of a process, the executable first; a module is its first mapping's address. */
static int modules(int pid, uintptr_t *bases, char **paths)
{
    char file[64], line[PATH_MAX + 128], exe[PATH_MAX];
    int n = 0;
    snprintf(file, sizeof file, "/proc/%d/maps", pid);
    FILE *f = fopen(file, "r");
    if (!f) return -1;
    int have_exe = exe_path(pid, exe);
    while (fgets(line, sizeof line, f) && n < MAX_MODULES) {
        unsigned long start;
        char *path = strchr(line, '/');
        if (!path || sscanf(line, "%lx-", &start) != 1) continue;
        path[strcspn(path, "\n")] = 0;
        int i = 0;
        while (i < n && strcmp(paths[i], path)) i++;
        if (i < n) continue;
        int first = have_exe && !strcmp(path, exe);
        if (first) { memmove(bases + 1, bases, n * sizeof *bases); memmove(paths + 1, paths, n * sizeof *paths); }
        bases[first ? 0 : n] = start;
        paths[first ? 0 : n] = strdup(path);
        n++;
    }
    fclose(f);
    return n;
}

static void free_paths(char **paths, int n) { while (n > 0) free(paths[--n]); }

BOOL EnumProcessModulesEx(HANDLE h, HANDLE *mods, DWORD size, DWORD *needed, DWORD filter)
{
    uintptr_t bases[MAX_MODULES];
    char *paths[MAX_MODULES];
    (void)filter;
    int n = modules(((struct handle *)h)->pid, bases, paths);
    if (n < 0) return fail(ERROR_ACCESS_DENIED);
    free_paths(paths, n);
    *needed = n * sizeof(HANDLE);
    for (int i = 0; i < n && (i + 1) * sizeof(HANDLE) <= size; i++) mods[i] = (HANDLE)bases[i];
    return 1;
}

DWORD GetModuleFileNameExW(HANDLE h, HANDLE mod, char16_t *name, DWORD size)
{
    uintptr_t bases[MAX_MODULES];
    char *paths[MAX_MODULES];
    int n = modules(((struct handle *)h)->pid, bases, paths), i = 0;
    if (n < 0) return fail(ERROR_ACCESS_DENIED);
    while (i < n && bases[i] != (uintptr_t)mod) i++;
    DWORD r = i < n ? copy_out(paths[i], name, size) : fail(ERROR_INVALID_HANDLE);
    int error = errno;
    free_paths(paths, n);
    errno = error;
    return r;
}

/* ---------- psapi: drivers, here the kernel's modules; the image base of module i is i + 1 ---------- */

/* Fills name with the i-th module's name (counted from 0); returns the number of modules. */
static int kernel_module(int want, char *name)
{
    char line[512], first[256];
    int n = 0;
    FILE *f = fopen("/proc/modules", "r");
    if (f) {
        while (fgets(line, sizeof line, f))
            if (sscanf(line, "%255s", first) == 1) { if (n == want) strcpy(name, first); n++; }
        fclose(f);
        return n;
    }
    DIR *d = opendir("/sys/module");
    if (!d) return 0;
    for (struct dirent *e; (e = readdir(d)); )
        if (e->d_name[0] != '.') { if (n == want) strcpy(name, e->d_name); n++; }
    closedir(d);
    return n;
}

BOOL EnumDeviceDrivers(HANDLE *bases, DWORD size, DWORD *needed)
{
    char name[256];
    int n = kernel_module(-1, name);
    *needed = n * sizeof(HANDLE);
    for (int i = 0; i < n && (i + 1) * sizeof(HANDLE) <= size; i++) bases[i] = (HANDLE)(intptr_t)(i + 1);
    return 1;
}

static DWORD driver_name(HANDLE base, char16_t *out, DWORD size, const char *format)
{
    char name[256] = "", path[300];
    intptr_t i = (intptr_t)base - 1;
    if (i < 0 || i >= kernel_module(i, name)) return fail(ERROR_INVALID_HANDLE);
    snprintf(path, sizeof path, format, name);
    return copy_out(path, out, size);
}

DWORD GetDeviceDriverBaseNameW(HANDLE base, char16_t *name, DWORD size) { return driver_name(base, name, size, "%s"); }
DWORD GetDeviceDriverFileNameW(HANDLE base, char16_t *name, DWORD size) { return driver_name(base, name, size, "/sys/module/%s"); }

/* ---------- shell32 ---------- */

/* Only FOLDERID_Downloads {374DE290-123F-4565-9164-39C4925E467B}; the string is freed with free(), as Mono's FreeCoTaskMem does. */
int32_t SHGetKnownFolderPath(const unsigned char *id, DWORD flags, HANDLE token, char16_t **path)
{
    static const unsigned char downloads[16] = { 0x90, 0xE2, 0x4D, 0x37, 0x3F, 0x12, 0x65, 0x45, 0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B };
    char dir[PATH_MAX];
    (void)flags; (void)token;
    *path = NULL;
    if (memcmp(id, downloads, 16)) return E_FAIL;
    if (getenv("XDG_DOWNLOAD_DIR")) snprintf(dir, sizeof dir, "%s", getenv("XDG_DOWNLOAD_DIR"));
    else snprintf(dir, sizeof dir, "%s/Downloads", getenv("HOME") ? getenv("HOME") : "");
    *path = malloc(sizeof dir * sizeof(char16_t));
    to_utf16(dir, *path, sizeof dir);
    return 0;
}
