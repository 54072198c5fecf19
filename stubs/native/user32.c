/*
 * Stand-in for the user32.dll entry points the kiosk (009) and its core (007) call, for a host
 * with no Windows desktop: window messages are registered by name, windows made with
 * CreateWindowEx exist only as entries of this library (no message is ever posted to them, so the
 * message queue is always empty), hot keys are held but never pressed, no key is down, and the
 * calls on the toolkit's own windows (position, foreground, redraw) succeed without effect. Mono
 * maps DllImport("user32") to this library through the dllmap in the assembly's .config file (see
 * native.targets). An entry without strings has the name its callers import; of one with strings,
 * Mono resolves a CharSet.Unicode import to the ...W entry and an Ansi or Auto one to the ...A
 * entry, whose strings are UTF-8.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include "common.h"

#define MAX_ENTRIES 256
#define NAME_CAP 256

typedef struct {
    uintptr_t hwnd;
    char cls[NAME_CAP], title[NAME_CAP];
    int visible, width, height;
} window_t;

typedef struct {
    void *hwnd;
    uint32_t message;
    uintptr_t wparam;
    intptr_t lparam;
    uint32_t time;
    int32_t x, y;
} msg_t;

typedef struct {
    int32_t left, top, right, bottom;
} rect_t;

static char messages[MAX_ENTRIES][NAME_CAP];
static int message_count;
static window_t windows[MAX_ENTRIES];
static uintptr_t last_hwnd = 0x10000;
static struct { void *hwnd; int id; uint32_t modifiers, vk; int used; } hotkeys[MAX_ENTRIES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* Message ids 0xC000-0xFFFF, one per name (letter case ignored), the same for every call. */
uint32_t RegisterWindowMessageA(const char *name)
{
    uint32_t id = 0;
    if (!name || !*name) {
        return 0;
    }
    pthread_mutex_lock(&lock);
    for (int i = 0; i < message_count && !id; i++) {
        if (strcasecmp(messages[i], name) == 0) {
            id = 0xC000 + i;
        }
    }
    if (!id && message_count < MAX_ENTRIES) {
        snprintf(messages[message_count], NAME_CAP, "%s", name);
        id = 0xC000 + message_count++;
    }
    pthread_mutex_unlock(&lock);
    return id;
}

uint32_t RegisterWindowMessageW(const uint16_t *name)
{
    char utf8[NAME_CAP];
    utf16_to_utf8(name, utf8, sizeof utf8);
    return RegisterWindowMessageA(utf8);
}

static window_t *window_of(const void *hwnd)
{
    for (int i = 0; i < MAX_ENTRIES; i++) {
        if (hwnd && windows[i].hwnd == (uintptr_t)hwnd) {
            return &windows[i];
        }
    }
    return NULL;
}

void *CreateWindowExW(int32_t ex_style, const uint16_t *cls, const uint16_t *title, int32_t style,
                      int32_t x, int32_t y, int32_t width, int32_t height,
                      void *parent, void *menu, void *instance, void *param)
{
    (void)ex_style, (void)x, (void)y, (void)parent, (void)menu, (void)instance, (void)param;
    pthread_mutex_lock(&lock);
    window_t *w = NULL;
    for (int i = 0; i < MAX_ENTRIES && !w; i++) {
        if (!windows[i].hwnd) {
            w = &windows[i];
        }
    }
    void *hwnd = NULL;
    if (w) {
        utf16_to_utf8(cls, w->cls, NAME_CAP);
        utf16_to_utf8(title, w->title, NAME_CAP);
        w->visible = (style & 0x10000000) != 0; /* WS_VISIBLE */
        w->width = width;
        w->height = height;
        last_hwnd += 4;
        w->hwnd = last_hwnd;
        hwnd = (void *)w->hwnd;
    }
    pthread_mutex_unlock(&lock);
    return hwnd;
}

/* Answers whether the window was visible before; SW_HIDE (0) hides it, any other command shows it. */
int32_t ShowWindow(void *hwnd, int32_t command)
{
    pthread_mutex_lock(&lock);
    window_t *w = window_of(hwnd);
    int was = w && w->visible;
    if (w) {
        w->visible = command != 0;
    }
    pthread_mutex_unlock(&lock);
    return was;
}

int32_t DestroyWindow(void *hwnd)
{
    pthread_mutex_lock(&lock);
    window_t *w = window_of(hwnd);
    if (w) {
        memset(w, 0, sizeof *w);
    }
    pthread_mutex_unlock(&lock);
    return w != NULL;
}

/* A top-level window of this library (parent NULL) by class (letter case ignored) and title. */
void *FindWindowExW(void *parent, void *after, const uint16_t *cls, const uint16_t *title)
{
    char c[NAME_CAP], t[NAME_CAP];
    utf16_to_utf8(cls, c, sizeof c);
    utf16_to_utf8(title, t, sizeof t);
    void *found = NULL;
    pthread_mutex_lock(&lock);
    int start = 0;
    for (int i = 0; after && i < MAX_ENTRIES; i++) {
        if (windows[i].hwnd == (uintptr_t)after) {
            start = i + 1;
        }
    }
    for (int i = start; !parent && i < MAX_ENTRIES && !found; i++) {
        if (windows[i].hwnd && (!cls || strcasecmp(windows[i].cls, c) == 0)
            && (!title || strcmp(windows[i].title, t) == 0)) {
            found = (void *)windows[i].hwnd;
        }
    }
    pthread_mutex_unlock(&lock);
    return found;
}

void *FindWindowW(const uint16_t *cls, const uint16_t *title)
{
    return FindWindowExW(NULL, NULL, cls, title);
}

int32_t GetClientRect(void *hwnd, rect_t *rect)
{
    pthread_mutex_lock(&lock);
    window_t *w = window_of(hwnd);
    rect->left = rect->top = 0;
    rect->right = w ? w->width : 0;
    rect->bottom = w ? w->height : 0;
    pthread_mutex_unlock(&lock);
    return w != NULL;
}

/* Nothing posts to this host's windows: the queue is always empty. */
int32_t PeekMessage(msg_t *msg, void *hwnd, uint32_t first, uint32_t last, uint32_t remove)
{
    (void)hwnd, (void)first, (void)last, (void)remove;
    memset(msg, 0, sizeof *msg);
    return 0;
}

int32_t TranslateMessage(const msg_t *msg)
{
    (void)msg;
    return 0;
}

intptr_t DispatchMessage(const msg_t *msg)
{
    (void)msg;
    return 0;
}

/* No window procedure of this host handles the message; 0 is its answer. */
intptr_t SendMessage(void *hwnd, int32_t message, uintptr_t wparam, intptr_t lparam)
{
    (void)hwnd, (void)message, (void)wparam, (void)lparam;
    return 0;
}

int32_t SetWindowPos(void *hwnd, void *after, int32_t x, int32_t y, int32_t cx, int32_t cy, uint32_t flags)
{
    (void)hwnd, (void)after, (void)x, (void)y, (void)cx, (void)cy, (void)flags;
    return 1;
}

int32_t SetForegroundWindow(void *hwnd)
{
    (void)hwnd;
    return 1;
}

int32_t DestroyIcon(void *icon)
{
    return icon != NULL;
}

/* A key combination is held by one registration at a time, an id once per window. */
int32_t RegisterHotKey(void *hwnd, int32_t id, uint32_t modifiers, uint32_t vk)
{
    int free_slot = -1, taken = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_ENTRIES; i++) {
        if (!hotkeys[i].used) {
            free_slot = free_slot < 0 ? i : free_slot;
        } else if ((hotkeys[i].modifiers == modifiers && hotkeys[i].vk == vk)
                   || (hotkeys[i].hwnd == hwnd && hotkeys[i].id == id)) {
            taken = 1;
        }
    }
    if (!taken && free_slot >= 0) {
        hotkeys[free_slot].hwnd = hwnd;
        hotkeys[free_slot].id = id;
        hotkeys[free_slot].modifiers = modifiers;
        hotkeys[free_slot].vk = vk;
        hotkeys[free_slot].used = 1;
    }
    pthread_mutex_unlock(&lock);
    return !taken && free_slot >= 0;
}

int32_t UnregisterHotKey(void *hwnd, int32_t id)
{
    int found = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_ENTRIES; i++) {
        if (hotkeys[i].used && hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) {
            hotkeys[i].used = 0;
            found = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return found;
}

typedef struct {
    uint16_t usage_page, usage;
    uint32_t flags;
    void *target;
} raw_input_device_t;

/* Registration succeeds; no raw input ever arrives here. */
int32_t RegisterRawInputDevices(const raw_input_device_t *devices, uint32_t count, uint32_t size)
{
    return devices && count > 0 && size == sizeof *devices;
}

/* No input handle of this host exists, so every one is refused. */
uint32_t GetRawInputData(void *input, uint32_t command, void *data, uint32_t *size, uint32_t header_size)
{
    (void)input, (void)command, (void)data, (void)size, (void)header_size;
    return (uint32_t)-1;
}

/* No key is down. */
int32_t GetKeyboardState(uint8_t *state)
{
    memset(state, 0, 256);
    return 1;
}

/* The US keyboard layout for letters, digits, space, tab and enter, with Shift and Caps Lock. */
int32_t ToUnicode(uint32_t vk, uint32_t scan, const uint8_t *state, uint16_t *buffer, int32_t size, uint32_t flags)
{
    (void)scan, (void)flags;
    int shift = (state[0x10] & 0x80) != 0, caps = (state[0x14] & 1) != 0;
    uint16_t c = 0;
    if (vk >= 'A' && vk <= 'Z') {
        c = (uint16_t)(shift != caps ? vk : vk + 32);
    } else if (vk >= '0' && vk <= '9') {
        c = (uint16_t)(shift ? ")!@#$%^&*("[vk - '0'] : vk);
    } else if (vk == 0x20 || vk == 0x09 || vk == 0x0D) {
        c = (uint16_t)vk;
    }
    if (!c || size < 1) {
        return 0;
    }
    buffer[0] = c;
    if (size > 1) {
        buffer[1] = 0;
    }
    return 1;
}
