/*
 * Stand-in for AviScanProcess.dll, the scan-and-process SDK that 002's DeviceWrapper loads with
 * LoadLibrary. There is no scanner here: the feeder is the folder named by WEBFX_INPUT_DIR (layout
 * in common.h; front.* and back.* are the sides, taken as 300 dpi). One device is discovered while
 * that folder exists. AviSP_SetScanProperty scans while it runs: every waiting sheet is fed (a
 * flatbed source reads the first one and leaves it), cut to the scan area, converted to the scan
 * mode and resolution, written as JPEG (its resolution in the JFIF header) into WEBFX_SAVE_DIR (else
 * <tmp>/AviScanProcess) and reported through the notify callback (image path, and the page's
 * barcodes as recognised text). A file processed again is taken at the resolution its JFIF header
 * gives (300 dpi when it gives none).
 *
 * Layouts follow 002's structures: ST_DEVICE_INFO is 1828 bytes (fActive, VID/PID at 4 and 6,
 * 260-byte ANSI strings from 8: model, path, ICM profile, friendly name, calibration tool, serial,
 * solution); ST_SCAN_PROPERTY starts with source, mode, duplex (32-bit each), the scan area in
 * inches (four doubles at 16) and the resolution at 52. Status 0 is success, 1 failure.
 */
#include "common.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define ENV_DIR "WEBFX_INPUT_DIR"
#define INFO_SIZE 1828
#define STR_SIZE 260

enum { ST_SUCCESS = 0, ST_FAIL = 1 };
enum { NOTIFY_IMAGE_DONE = 0, NOTIFY_EXCEPTION = 1, NOTIFY_END = 2 };
enum { EVENT_PAPER_DETECTED = 0, EVENT_SCAN_PROGRESS = 2 };
enum { EVENTRET_STOP = 1 };

typedef int (*event_cb)(int event, int param, void *user);
typedef void (*notify_cb)(void *dev, int code, int exc, int *exc_opt, const uint16_t *p1, const uint16_t *p2,
                          void *user, void *attr1, void *attr2, int preview, void *result);

typedef struct {
    int source, mode, duplex;
    double left, top, right, bottom;
    unsigned dpi;
} scan_settings_t;

typedef struct {
    event_cb on_event;
    void *event_user;
    notify_cb on_notify;
    void *notify_user;
    scan_settings_t settings;
    int pages;
} device_t;

static int initialised, recognize;
static device_t *open_device;

static int online(void)
{
    struct stat st;
    const char *dir = input_dir(ENV_DIR);
    return dir && stat(dir, &st) == 0 && S_ISDIR(st.st_mode);
}

static void save_dir(char *out)
{
    const char *save = getenv("WEBFX_SAVE_DIR"), *tmp = getenv("TMPDIR");
    if (save && *save) {
        snprintf(out, PATH_CAP, "%s", save);
    } else {
        snprintf(out, PATH_CAP, "%s/AviScanProcess", tmp && *tmp ? tmp : "/tmp");
    }
    mkdir(out, 0777);
}

/* The login only matters to a remote scanner; a local one needs none. */
int AviSP_InitEX(int mode, const void *login, const uint16_t *app_name)
{
    (void)login;
    (void)app_name;
    if (mode != 0) {
        return ST_FAIL;
    }
    initialised = 1;
    return ST_SUCCESS;
}

int AviSP_DeInit(void)
{
    initialised = 0;
    return ST_SUCCESS;
}

/* Tool 0 reads nothing; any other reads the barcodes of each page. */
int AviSP_SetRecognizeTool(int tool, const uint16_t *path)
{
    (void)path;
    recognize = tool != 0;
    return initialised ? ST_SUCCESS : ST_FAIL;
}

int AviSP_DiscoverDevices(unsigned char *infos, int *count)
{
    int capacity = *count;
    *count = 0;
    if (!initialised) {
        return ST_FAIL;
    }
    if (online() && capacity >= 1 && infos) {
        memset(infos, 0, INFO_SIZE);
        infos[0] = 1;                         /* fActive */
        infos[4] = 0xB3, infos[5] = 0x07;     /* VID 07B3 */
        infos[6] = 0x00, infos[7] = 0x1A;     /* PID 1A00 */
        snprintf((char *)infos + 8, STR_SIZE, "%s", "AviScan Stand-in");
        snprintf((char *)infos + 8 + STR_SIZE, STR_SIZE, "%s", input_dir(ENV_DIR));
        snprintf((char *)infos + 8 + 3 * STR_SIZE, STR_SIZE, "%s", "AviScan Stand-in Scanner");
        snprintf((char *)infos + 8 + 5 * STR_SIZE, STR_SIZE, "%s", "AVS-0001");
        *count = 1;
    }
    return ST_SUCCESS;
}

int AviSP_OpenDevice(void **handle, const unsigned char *info, event_cb cb, void *user)
{
    if (!initialised || !online() || open_device || info[4] != 0xB3 || info[5] != 0x07) {
        return ST_FAIL;
    }
    open_device = calloc(1, sizeof *open_device);
    open_device->on_event = cb;
    open_device->event_user = user;
    *handle = open_device;
    return ST_SUCCESS;
}

int AviSP_CloseDevice(void **handle)
{
    if (!handle || !*handle || *handle != open_device) {
        return ST_FAIL;
    }
    free(open_device);
    open_device = NULL;
    *handle = NULL;
    return ST_SUCCESS;
}

/* Fills the lamp-off time (after the five source pointers) and the duplex and multi-page bits. */
int AviSP_GetDeviceCapability(void *handle, unsigned char *caps, uint32_t *ext, void *twain, void *buttons)
{
    (void)twain;
    (void)buttons;
    if (!handle || handle != open_device) {
        return ST_FAIL;
    }
    uint32_t lamp_off_minutes = 15;
    memcpy(caps + 5 * sizeof(void *), &lamp_off_minutes, sizeof lamp_off_minutes);
    *ext = 0x1 | 0x10;
    return ST_SUCCESS;
}

/* The resolution a JPEG file's JFIF header gives, else 300 dpi. */
static unsigned file_dpi(const char *path)
{
    unsigned char h[18] = { 0 };
    FILE *f = fopen(path, "rb");
    if (f) {
        fread(h, 1, sizeof h, f);
        fclose(f);
    }
    unsigned d = h[14] << 8 | h[15];
    if (memcmp(h, "\xff\xd8\xff\xe0", 4) || memcmp(h + 6, "JFIF", 5) || !h[13] || !d) {
        return 300;
    }
    return h[13] == 2 ? (unsigned)(d * 2.54 + 0.5) : d;
}

/* Writes the resolution (dots per inch) into the JFIF header of a JPEG written by image_save. */
static void set_file_dpi(const char *path, unsigned dpi)
{
    unsigned char d[5] = { 1, dpi >> 8, dpi & 255, dpi >> 8, dpi & 255 };
    FILE *f = fopen(path, "r+b");
    if (f) {
        fseek(f, 13, SEEK_SET);
        fwrite(d, 1, sizeof d, f);
        fclose(f);
    }
}

/* Cuts, scales and converts one page taken at in_dpi, writes it and reports it. */
static int process(device_t *dev, const char *in, unsigned in_dpi, const char *stem)
{
    const scan_settings_t *s = &dev->settings;
    image_t img;
    if (image_load(in, 3, &img) != 0) {
        return ST_FAIL;
    }
    int x0 = 0, y0 = 0, w = img.w, h = img.h;
    if (s->right > s->left && s->bottom > s->top) {
        x0 = (int)(s->left * in_dpi), y0 = (int)(s->top * in_dpi);
        w = (int)((s->right - s->left) * in_dpi), h = (int)((s->bottom - s->top) * in_dpi);
        x0 = x0 < img.w ? x0 : img.w - 1, y0 = y0 < img.h ? y0 : img.h - 1;
        w = x0 + w <= img.w ? w : img.w - x0, h = y0 + h <= img.h ? h : img.h - y0;
    }
    image_t area = { w, h, 3, malloc((size_t)w * h * 3) };
    for (int y = 0; y < h; y++) {
        memcpy(area.px + (size_t)y * w * 3, img.px + ((size_t)(y0 + y) * img.w + x0) * 3, (size_t)w * 3);
    }
    image_free(&img);
    unsigned dpi = s->dpi >= 50 && s->dpi <= 1200 ? s->dpi : 300;
    int ow = w * (int)dpi / (int)in_dpi, oh = h * (int)dpi / (int)in_dpi, ch = s->mode == 0 ? 3 : 1;
    unsigned char *px = malloc((size_t)ow * oh * 3);
    image_fit(&area, ow, oh, ch, 0, px);
    free(area.px);
    if (s->mode == 2) {
        for (size_t i = 0; i < (size_t)ow * oh; i++) {
            px[i] = px[i] > 127 ? 255 : 0;
        }
    }
    char text[4096] = "", dir[PATH_CAP], out[PATH_CAP * 2];
    if (recognize) {
        barcode_t codes[4];
        unsigned char *grey = ch == 1 ? px : malloc((size_t)ow * oh);
        if (ch == 3) {
            image_t rgb = { ow, oh, 3, px };
            image_fit(&rgb, ow, oh, 1, 0, grey);
        }
        int n = barcode_read(grey, ow, oh, ow, codes, 4);
        for (int i = 0; i < n; i++) {
            size_t used = strlen(text);
            snprintf(text + used, sizeof text - used, "%s%.*s", used ? "\n" : "", codes[i].len, codes[i].data);
        }
        if (grey != px) {
            free(grey);
        }
    }
    save_dir(dir);
    snprintf(out, sizeof out, "%s/%s.jpg", dir, stem);
    int rc = image_save(out, ow, oh, ch, px) == 0 ? ST_SUCCESS : ST_FAIL;
    free(px);
    if (rc == ST_SUCCESS) {
        set_file_dpi(out, dpi);
    }
    if (rc == ST_SUCCESS && dev->on_notify) {
        uint16_t *p1 = utf8_to_utf16(out), *p2 = utf8_to_utf16(text);
        int opt = 0;
        dev->on_notify(dev, NOTIFY_IMAGE_DONE, 0, &opt, p1, p2, dev->notify_user, NULL, NULL, 0, NULL);
        free(p1);
        free(p2);
    }
    return rc;
}

static void notify_end(device_t *dev, int failed)
{
    int opt = 0;
    if (dev->on_notify) {
        if (failed) {
            uint16_t *msg = utf8_to_utf16("no paper in the feeder");
            dev->on_notify(dev, NOTIFY_EXCEPTION, 1, &opt, msg, NULL, dev->notify_user, NULL, NULL, 0, NULL);
            free(msg);
        }
        dev->on_notify(dev, NOTIFY_END, 0, &opt, NULL, NULL, dev->notify_user, NULL, NULL, 0, NULL);
    }
}

int AviSP_SetScanProperty(void *handle, const unsigned char *prop, notify_cb cb, void *user)
{
    static const char *sides[2] = { "front", "back" };
    device_t *dev = handle;
    if (!dev || dev != open_device || !prop) {
        return ST_FAIL;
    }
    memcpy(&dev->settings.source, prop, 3 * sizeof(int));
    memcpy(&dev->settings.left, prop + 16, 4 * sizeof(double));
    memcpy(&dev->settings.dpi, prop + 52, sizeof(unsigned));
    dev->on_notify = cb;
    dev->notify_user = user;
    char doc[PATH_CAP], in[PATH_CAP], stem[64];
    if (!doc_next(ENV_DIR, doc)) {
        notify_end(dev, 1);
        return ST_FAIL;
    }
    time_t now = time(NULL);
    int sheet = 0, stop = 0;
    do {
        if (dev->on_event && dev->on_event(EVENT_PAPER_DETECTED, ++sheet, dev->event_user) == EVENTRET_STOP) {
            break;
        }
        for (int side = 0; side <= (dev->settings.duplex ? 1 : 0); side++) {
            if (doc_file(doc, sides[side], in)) {
                size_t n = strftime(stem, sizeof stem, "%Y%m%d_%H%M%S", localtime(&now));
                snprintf(stem + n, sizeof stem - n, "_%03d", ++dev->pages);
                process(dev, in, 300, stem);
                if (dev->on_event && dev->on_event(EVENT_SCAN_PROGRESS, dev->pages, dev->event_user) == EVENTRET_STOP) {
                    stop = 1;
                }
            }
        }
        if (dev->settings.source == 0) {
            break;
        }
        doc_take(doc);
    } while (!stop && doc_next(ENV_DIR, doc));
    notify_end(dev, 0);
    return ST_SUCCESS;
}

/* Processes a file with the last scan settings and reports it like a scanned page. */
int AviSP_ReadImageAndIPProcess(void *handle, const uint16_t *path)
{
    device_t *dev = handle;
    char in[PATH_CAP], stem[PATH_CAP];
    if (!dev || dev != open_device) {
        return ST_FAIL;
    }
    utf16_to_utf8(path, in, sizeof in);
    const char *base = strrchr(in, '/') ? strrchr(in, '/') + 1 : in;
    snprintf(stem, sizeof stem, "%.*s_ip", (int)strcspn(base, "."), base);
    int rc = process(dev, in, file_dpi(in), stem);
    notify_end(dev, rc != ST_SUCCESS);
    return rc;
}
