/*
 * Stand-in for AviScanApi.dll, the scan-control half of the document camera's SDK (called by 007's
 * DefaultAviScanCaptureEngine through LoadLibrary/GetProcAddress). There is no device here: the
 * platen is the folder named by WEBFX_INPUT_DIR (layout in common.h); a document lies on it while
 * a document subfolder is there, and stays until it is taken away. One device, USB 07B3:1A00, is
 * discovered while the folder exists. Pictures are taken by CameraApi.dll.
 *
 * Device records are 1828 bytes: VID (+4) and PID (+6) little-endian, name (+8) and serial
 * (+1308, and +1568 where the capture engine reads it) as NUL-terminated UTF-8. The paper status word is 0x015 with a document, 0x003 empty.
 */
#include "common.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ENV_DIR "WEBFX_INPUT_DIR"
#define RECORD_SIZE 1828
#define STATUS_EMPTY 0x003
#define STATUS_DOCUMENT 0x015
#define RC_NO_DOCUMENT (-97)

typedef struct {
    char name[64], serial[64];
    unsigned char attribute[0xC0];
    int scanning, paused;
} device_t;

/* Shared with CameraApi.dll: a scan started here is captured by the camera. */
int CameraApi_StartCapture(void);

static int initialised;
static device_t *open_device;

static int online(void)
{
    struct stat st;
    const char *dir = input_dir(ENV_DIR);
    return dir && stat(dir, &st) == 0 && S_ISDIR(st.st_mode);
}

int AviScanApi_Init(int mode, void *hwnd)
{
    (void)mode;
    (void)hwnd;
    initialised = 1;
    return online() ? 0 : -1;
}

int AviScanApi_Deinit(void)
{
    initialised = 0;
    return 0;
}

int AviScanApi_DiscoverDevices(unsigned char *records, int *count)
{
    int capacity = *count;
    *count = 0;
    if (!initialised || !online() || capacity < 1) {
        return initialised ? 0 : -1;
    }
    memset(records, 0, RECORD_SIZE);
    records[4] = 0xB3, records[5] = 0x07; /* VID 07B3 */
    records[6] = 0x00, records[7] = 0x1A; /* PID 1A00 */
    snprintf((char *)records + 8, 64, "%s", "AviScan Stand-in X-Mini");
    snprintf((char *)records + 1308, 64, "%s", "AVS-0001");
    snprintf((char *)records + 1568, 64, "%s", "AVS-0001");
    *count = 1;
    return 0;
}

void *AviScanApi_OpenDevice(const unsigned char *record, const char *name, const char *serial)
{
    if (!initialised || !online() || open_device || record[4] != 0xB3 || record[5] != 0x07) {
        return NULL;
    }
    open_device = calloc(1, sizeof *open_device);
    snprintf(open_device->name, sizeof open_device->name, "%s", name);
    snprintf(open_device->serial, sizeof open_device->serial, "%s", serial);
    return open_device;
}

int AviScanApi_CloseDevice(void *handle)
{
    if (!handle || handle != open_device) {
        return -1;
    }
    free(open_device);
    open_device = NULL;
    return 0;
}

static int valid(void *handle) { return handle && handle == open_device; }

int AviScanApi_PaperReady(void *handle)
{
    if (!valid(handle)) {
        return -1;
    }
    return doc_count(ENV_DIR) > 0 ? 0 : RC_NO_DOCUMENT;
}

int AviScanApi_GetPaperStatus(void *handle, unsigned char *status)
{
    if (!valid(handle)) {
        return -1;
    }
    int word = doc_count(ENV_DIR) > 0 ? STATUS_DOCUMENT : STATUS_EMPTY;
    memset(status, 0, 64);
    memcpy(status, &word, sizeof word);
    return 0;
}

int AviScanApi_SetScanAttribute(void *handle, const unsigned char *attribute, void *extra)
{
    (void)extra;
    if (!valid(handle) || !attribute) {
        return -1;
    }
    memcpy(open_device->attribute, attribute, sizeof open_device->attribute);
    return 0;
}

/* The buzzer has no sound here; the call is logged to stderr. */
int AviScanApi_ControlBuzzer(void *handle, int on, int ms)
{
    if (!valid(handle)) {
        return -1;
    }
    fprintf(stderr, "AviScanApi: buzzer %s for %d ms\n", on ? "on" : "off", ms);
    return 0;
}

int AviScanApi_StartScan(void *handle)
{
    if (!valid(handle)) {
        return -1;
    }
    if (doc_count(ENV_DIR) == 0) {
        return RC_NO_DOCUMENT;
    }
    open_device->scanning = 1;
    open_device->paused = 0;
    return 0;
}

int AviScanApi_StopScan(void *handle) { return valid(handle) ? (open_device->scanning = 0) : -1; }
int AviScanApi_PauseScan(void *handle) { return valid(handle) && open_device->scanning ? (open_device->paused = 1) - 1 : -1; }
int AviScanApi_ResumeScan(void *handle) { return valid(handle) && open_device->paused ? (open_device->paused = 0) : -1; }

/* Reads the picture of a started, running scan into the camera's buffers. */
int AviScanApi_StartWaitRead(void *handle)
{
    if (!valid(handle) || !open_device->scanning || open_device->paused) {
        return -1;
    }
    return CameraApi_StartCapture();
}

int AviScanApi_StartStream(void *handle)
{
    return valid(handle) ? CameraApi_StartCapture() : -1;
}

/* 256 bytes: VID, PID, maximum dpi, colour channels (VIS, IR), platen size in mm, name. */
int AviScanApi_GetDeviceCapability(void *handle, unsigned char *caps)
{
    if (!valid(handle)) {
        return -1;
    }
    int values[6] = { 0x07B3, 0x1A00, 600, 0x03, 125, 88 };
    memset(caps, 0, 256);
    memcpy(caps, values, sizeof values);
    snprintf((char *)caps + 32, 64, "%s", open_device->name);
    return 0;
}
