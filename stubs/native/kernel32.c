/*
 * Stand-in for the few kernel32.dll entry points the programs use to load device libraries at run
 * time (LoadLibrary, GetProcAddress, FreeLibrary, SetDllDirectory), written over dlopen/dlsym so
 * that their own loading code runs unchanged under Mono. Mono maps DllImport("kernel32") to this
 * library through the dllmap in the assembly's .config file (see native.targets).
 *
 * As on Windows, a module handle is the address the library is mapped at, so an address inside
 * the module is its handle plus the offset. Paths may use '\' and differ in letter case from the
 * file name, as Windows allows. Mono resolves a CharSet.Unicode import to the ...W entry and an
 * Ansi one to the ...A entry; an Ansi string from Mono is UTF-8.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <dirent.h>
#include <errno.h>
#include <link.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>
#include "common.h"

#define MAX_MODULES 64

static struct { uintptr_t base; void *handle; } modules[MAX_MODULES];
static char dll_directory[PATH_CAP];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* Finds dir/name, ignoring letter case in the file name as Windows does. */
static int find_in_dir(const char *dir, const char *name, char *out)
{
    struct stat st;
    snprintf(out, PATH_CAP, "%s/%s", dir, name);
    if (stat(out, &st) == 0) {
        return 1;
    }
    DIR *d = opendir(dir);
    if (!d) {
        return 0;
    }
    int found = 0;
    struct dirent *e;
    while (!found && (e = readdir(d)) != NULL) {
        if (strcasecmp(e->d_name, name) == 0) {
            snprintf(out, PATH_CAP, "%s/%s", dir, e->d_name);
            found = 1;
        }
    }
    closedir(d);
    return found;
}

/* A name with a folder is looked for there only; a bare name in the DLL directory, then the
 * current directory. */
static int resolve(const char *file, char *out)
{
    char path[PATH_CAP];
    snprintf(path, sizeof path, "%s", file);
    for (char *p = path; *p; p++) {
        if (*p == '\\') {
            *p = '/';
        }
    }
    char *slash = strrchr(path, '/');
    if (slash) {
        *slash = 0;
        return find_in_dir(path[0] ? path : "/", slash + 1, out);
    }
    return (dll_directory[0] && find_in_dir(dll_directory, path, out)) || find_in_dir(".", path, out);
}

void *LoadLibraryA(const char *file)
{
    char path[PATH_CAP];
    if (!file || !resolve(file, path)) {
        errno = ENOENT;
        return NULL;
    }
    void *handle = dlopen(path, RTLD_NOW);
    struct link_map *map = NULL;
    if (!handle || dlinfo(handle, RTLD_DI_LINKMAP, &map) != 0) {
        errno = ENOEXEC;
        return NULL;
    }
    pthread_mutex_lock(&lock);
    int free_slot = -1;
    for (int i = 0; i < MAX_MODULES; i++) {
        if (modules[i].handle == handle) {
            /* dlopen counted this load; keep one table entry and let FreeLibrary balance it. */
            free_slot = -2;
            break;
        }
        if (!modules[i].handle && free_slot == -1) {
            free_slot = i;
        }
    }
    if (free_slot >= 0) {
        modules[free_slot].base = (uintptr_t)map->l_addr;
        modules[free_slot].handle = handle;
    }
    pthread_mutex_unlock(&lock);
    return (void *)map->l_addr;
}

void *LoadLibraryW(const uint16_t *file)
{
    char path[PATH_CAP];
    utf16_to_utf8(file, path, sizeof path);
    return file ? LoadLibraryA(path) : NULL;
}

static void *handle_of(void *module)
{
    void *handle = NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_MODULES && !handle; i++) {
        if (modules[i].handle && modules[i].base == (uintptr_t)module) {
            handle = modules[i].handle;
        }
    }
    pthread_mutex_unlock(&lock);
    return handle;
}

void *GetProcAddress(void *module, const char *name)
{
    void *handle = handle_of(module);
    void *address = handle && name ? dlsym(handle, name) : NULL;
    if (!address) {
        errno = ENOENT;
    }
    return address;
}

int FreeLibrary(void *module)
{
    void *handle = handle_of(module);
    if (!handle) {
        errno = EINVAL;
        return 0;
    }
    dlclose(handle);
    /* The table entry goes once the last reference is released and the module is unmapped. */
    Dl_info info;
    if (!dladdr(module, &info) || (uintptr_t)info.dli_fbase != (uintptr_t)module) {
        pthread_mutex_lock(&lock);
        for (int i = 0; i < MAX_MODULES; i++) {
            if (modules[i].handle == handle) {
                modules[i].handle = NULL;
            }
        }
        pthread_mutex_unlock(&lock);
    }
    return 1;
}

int SetDllDirectoryA(const char *path)
{
    pthread_mutex_lock(&lock);
    snprintf(dll_directory, sizeof dll_directory, "%s", path ? path : "");
    for (char *p = dll_directory; *p; p++) {
        if (*p == '\\') {
            *p = '/';
        }
    }
    pthread_mutex_unlock(&lock);
    return 1;
}

int SetDllDirectoryW(const uint16_t *path)
{
    char utf8[PATH_CAP];
    utf16_to_utf8(path, utf8, sizeof utf8);
    return SetDllDirectoryA(utf8);
}
