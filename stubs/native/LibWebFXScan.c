/*
 * Stand-in for LibWebFXScan.dll, the document scanner SDK (called by 007's DefaultBelmezaNative,
 * 002's DeviceWrapper and 008's web scan server). There is no scanner here: the feeder is the
 * folder named by WEBFX_INPUT_DIR, one subfolder per sheet (layout in common.h; front.* and
 * back.* are the sides, taken as 300 dpi). One device is listed while that folder exists. A scan
 * feeds every waiting sheet (a "Camera" or "Flatbed" source reads the first one and leaves it),
 * applies the settings (resolution, mode, image format) and writes the pages into the save folder
 * (setting "savepath", else WEBFX_SAVE_DIR, else <tmp>/LibWebFXScan). "recognize-type" reads the
 * barcodes of each page as its recognition result. Certificate permissions are always refused.
 *
 * Strings are UTF-16. Lists are joined by "|&|" with one after the last item. Returned strings
 * stay valid until the next call of the same function. Error codes (ENUM_LIBWFX_ERRCODE): see
 * ERR_* below; event codes EV_*, notify codes NOTIFY_*. LibWFX_SynchronizeScan has four outputs
 * (list, recognition, exception, event), as the core library declares it; built with WEBSCAN2 (for
 * 008), six, as 008 passes them: list, recognition, device list, exception, event, user-defined JSON.
 */
#define _GNU_SOURCE
#include "common.h"
#include <ctype.h>
#include <dirent.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define ENV_DIR "WEBFX_INPUT_DIR"
#define DEVICE_NAME "WebFX Stand-in Scanner"
#define DEVICE_SERIAL "WFX-0001"

enum {
    ERR_SUCCESS = 0, ERR_FAIL = 1, ERR_NO_INIT = 2, ERR_INVALID_SOURCE = 5, ERR_PAPER_NOT_READY = 16,
    ERR_INVALID_CERTIFICATE = 23, ERR_ALREADY_INIT = 29, ERR_NO_DEVICES = 1004,
    ERR_NO_DEVICE_NAME = 1005, ERR_NO_SOURCE = 1006, ERR_COMMAND_KEY_MISMATCH = 1009, ERR_PARM_VALUE_MISMATCH = 1015,
    ERR_INVALID_FILE_FORMAT = 1016, ERR_FORMAT_NOT_SUPPORT = 1016, ERR_FILE_NOT_EXIST = 1017,
};
enum { EV_PAPER_DETECTED = 1, EV_NO_PAPER = 2, EV_SCAN_PROGRESS = 3 };
enum { NOTIFY_IMAGE_DONE = 0, NOTIFY_END = 1, NOTIFY_EXCEPTION = 2 };
enum { SRC_FLATBED = 0, SRC_FRONT = 1, SRC_BACK = 2, SRC_DUPLEX = 3, SRC_CAMERA = 4 };

typedef void (*event_cb)(int code, int param, void *user);
typedef void (*notify_cb)(int code, void *user, const void *p1, const void *p2);

typedef struct {
    char device[128], savepath[PATH_CAP], fmt[8], mode[16];
    int source, dpi, recognize, autoscan;
} settings_t;

static settings_t cfg;
static int initialised, stop_req, paused, eco_minutes = 15;
static char last_error[512], server_ips[256];
static event_cb on_event;
static void *event_user;
static pthread_t worker;
static volatile int worker_running;

/* One returned string per function, kept until that function is called again. */
enum { S_LIST, S_OCR, S_EXC, S_EVT, S_DEV, S_SERIAL, S_PATH, S_FILES, S_IPS, S_CERT, S_SYNC_DEV, S_USER, S_COUNT };
static uint16_t *out_str[S_COUNT];

static uint16_t *ret(int slot, const char *utf8)
{
    free(out_str[slot]);
    out_str[slot] = utf8_to_utf16(utf8);
    return out_str[slot];
}

static void defaults(settings_t *s)
{
    memset(s, 0, sizeof *s);
    const char *save = getenv("WEBFX_SAVE_DIR"), *tmp = getenv("TMPDIR");
    if (save && *save) {
        snprintf(s->savepath, sizeof s->savepath, "%s", save);
    } else {
        snprintf(s->savepath, sizeof s->savepath, "%s/LibWebFXScan", tmp && *tmp ? tmp : "/tmp");
    }
    strcpy(s->fmt, "jpg");
    strcpy(s->mode, "color");
    s->source = SRC_DUPLEX;
    s->dpi = 300;
}

static int online(void)
{
    struct stat st;
    const char *dir = input_dir(ENV_DIR);
    return dir && stat(dir, &st) == 0 && S_ISDIR(st.st_mode);
}

static int fail(int code, const char *fmt, const char *arg)
{
    snprintf(last_error, sizeof last_error, fmt, arg ? arg : "");
    return code;
}

/* ---- a flat JSON object: string, number and true/false values; nested values are skipped ---- */
static const char *json_string(const char *p, char *out, size_t cap)
{
    size_t n = 0;
    for (p++; *p && *p != '"'; p++) {
        char c = *p;
        if (c == '\\' && p[1]) {
            c = *++p;
            c = c == 'n' ? '\n' : c == 't' ? '\t' : c == '/' ? '/' : c;
        }
        if (n + 1 < cap) {
            out[n++] = c;
        }
    }
    out[n] = 0;
    return *p ? p + 1 : p;
}

static const char *json_skip(const char *p)
{
    int depth = 0;
    do {
        if (*p == '"') {
            char tmp[2];
            p = json_string(p, tmp, 1) - 1;
        } else if (*p == '{' || *p == '[') {
            depth++;
        } else if (*p == '}' || *p == ']') {
            depth--;
        }
        p++;
    } while (*p && depth > 0);
    return p;
}

static int is_true(const char *v) { return !strcasecmp(v, "true") || !strcmp(v, "1"); }

/* Applies one setting; returns an error code for an unknown key or a value out of range. */
static int apply(settings_t *s, const char *key, const char *val)
{
    if (!strcmp(key, "device-name")) {
        if (strcmp(val, DEVICE_NAME) != 0) {
            return fail(ERR_PARM_VALUE_MISMATCH, "device-name: no device named \"%s\"", val);
        }
        snprintf(s->device, sizeof s->device, "%s", val);
    } else if (!strcmp(key, "source")) {
        s->source = strcasestr(val, "Duplex") ? SRC_DUPLEX : strcasestr(val, "Front") ? SRC_FRONT
                  : strcasestr(val, "Back") ? SRC_BACK : strcasestr(val, "Camera") ? SRC_CAMERA
                  : strcasestr(val, "Flatbed") ? SRC_FLATBED : -1;
        if (s->source < 0) {
            return fail(ERR_PARM_VALUE_MISMATCH, "source: \"%s\" is not Flatbed, Camera, Sheetfed-Front, Sheetfed-Back or Sheetfed-Duplex", val);
        }
    } else if (!strcmp(key, "resolution")) {
        s->dpi = atoi(val);
        if (s->dpi < 50 || s->dpi > 1200) {
            return fail(ERR_PARM_VALUE_MISMATCH, "resolution: %s is outside 50-1200", val);
        }
    } else if (!strcmp(key, "mode")) {
        if (strcasecmp(val, "color") && strcasecmp(val, "gray") && strcasecmp(val, "lineart")) {
            return fail(ERR_PARM_VALUE_MISMATCH, "mode: \"%s\" is not color, gray or lineart", val);
        }
        snprintf(s->mode, sizeof s->mode, "%s", val);
    } else if (!strcmp(key, "imagefmt")) {
        if (strcasecmp(val, "jpg") && strcasecmp(val, "png") && strcasecmp(val, "bmp")) {
            return fail(ERR_PARM_VALUE_MISMATCH, "imagefmt: \"%s\" is not jpg, png or bmp", val);
        }
        snprintf(s->fmt, sizeof s->fmt, "%s", val);
    } else if (!strcmp(key, "savepath")) {
        snprintf(s->savepath, sizeof s->savepath, "%s", val);
    } else if (!strcmp(key, "recognize-type")) {
        s->recognize = *val && strcasecmp(val, "none") != 0;
    } else if (!strcmp(key, "autoscan")) {
        s->autoscan = is_true(val);
    } else if (strcmp(key, "base64enc") != 0) {
        return fail(ERR_COMMAND_KEY_MISMATCH, "unknown key \"%s\"", key);
    }
    return ERR_SUCCESS;
}

static int apply_json(settings_t *s, const char *json)
{
    const char *p = json ? strchr(json, '{') : NULL;
    if (!p) {
        return json && *json ? fail(ERR_FORMAT_NOT_SUPPORT, "not a JSON object: %s", json) : ERR_SUCCESS;
    }
    p++;
    char key[128], val[PATH_CAP];
    while (*p) {
        while (*p && *p != '"' && *p != '}') p++;
        if (*p != '"') {
            break;
        }
        p = json_string(p, key, sizeof key);
        while (*p && (*p == ':' || isspace((unsigned char)*p))) p++;
        if (*p == '"') {
            p = json_string(p, val, sizeof val);
        } else if (*p == '{' || *p == '[') {
            const char *end = json_skip(p);
            snprintf(val, sizeof val, "%.*s", (int)(end - p), p);
            p = end;
        } else {
            size_t n = strcspn(p, ",}");
            snprintf(val, sizeof val, "%.*s", (int)n, p);
            while (n && isspace((unsigned char)val[n - 1])) val[--n] = 0;
            p += strcspn(p, ",}");
        }
        int rc = apply(s, key, val);
        if (rc != ERR_SUCCESS) {
            return rc;
        }
    }
    return ERR_SUCCESS;
}

/* ---- pages ---- */
typedef struct { char *list, *ocr; size_t list_len, ocr_len; int pages; } result_t;

static void append(char **buf, size_t *len, const char *text)
{
    size_t n = strlen(text);
    *buf = realloc(*buf, *len + n + 4);
    memcpy(*buf + *len, text, n);
    memcpy(*buf + *len + n, "|&|", 4);
    *len += n + 3;
}

/* Writes one page with the settings; returns 0 and the output path and recognised text. */
static int process_page(const settings_t *s, const char *in, const char *stem, char *out, char *text, size_t text_cap)
{
    image_t img;
    text[0] = 0;
    if (image_load(in, 3, &img) != 0) {
        return ERR_INVALID_FILE_FORMAT;
    }
    int w = img.w * s->dpi / 300, h = img.h * s->dpi / 300;
    int ch = strcasecmp(s->mode, "color") ? 1 : 3;
    unsigned char *px = malloc((size_t)(w > 0 ? w : 1) * (h > 0 ? h : 1) * 3);
    image_fit(&img, w, h, ch, 0, px);
    image_free(&img);
    if (!strcasecmp(s->mode, "lineart")) {
        for (size_t i = 0; i < (size_t)w * h; i++) {
            px[i] = px[i] > 127 ? 255 : 0;
        }
    }
    if (s->recognize) {
        unsigned char *grey = ch == 1 ? px : malloc((size_t)w * h);
        if (ch == 3) {
            image_t rgb = { w, h, 3, px };
            image_fit(&rgb, w, h, 1, 0, grey);
        }
        barcode_t codes[4];
        int n = barcode_read(grey, w, h, w, codes, 4);
        for (int i = 0; i < n; i++) {
            size_t used = strlen(text);
            snprintf(text + used, text_cap - used, "%s%.*s", used ? "\n" : "", codes[i].len, codes[i].data);
        }
        if (grey != px) {
            free(grey);
        }
    }
    mkdir(s->savepath, 0777);
    snprintf(out, PATH_CAP, "%.3000s/%.500s.%s", s->savepath, stem, s->fmt);
    int rc = image_save(out, w, h, ch, px) == 0 ? ERR_SUCCESS : ERR_FAIL;
    free(px);
    return rc;
}

static void fire_event(int code, int param)
{
    if (on_event) {
        on_event(code, param, event_user);
    }
}

/* Feeds the waiting sheets; each written page goes to the result and, when given, the callback. */
static int scan(const settings_t *s, result_t *r, notify_cb cb, void *user)
{
    static const char *sides[2] = { "front", "back" };
    char doc[PATH_CAP], in[PATH_CAP], out[PATH_CAP], text[4096], stem[64];
    int first = s->source == SRC_BACK ? 1 : 0, last = s->source == SRC_DUPLEX || s->source == SRC_BACK ? 1 : 0;
    memset(r, 0, sizeof *r);
    if (!doc_next(ENV_DIR, doc)) {
        fire_event(EV_NO_PAPER, 0);
        return fail(ERR_PAPER_NOT_READY, "no paper in the feeder%s", NULL);
    }
    stop_req = 0;
    time_t now = time(NULL);
    int sheet = 0;
    do {
        fire_event(EV_PAPER_DETECTED, ++sheet);
        for (int side = first; side <= last && !stop_req; side++) {
            while (paused && !stop_req) {
                usleep(50 * 1000);
            }
            if (!doc_file(doc, sides[side], in)) {
                continue;
            }
            strftime(stem, sizeof stem, "%Y%m%d_%H%M%S", localtime(&now));
            snprintf(stem + strlen(stem), sizeof stem - strlen(stem), "_%03d", ++r->pages);
            if (process_page(s, in, stem, out, text, sizeof text) != ERR_SUCCESS) {
                r->pages--;
                continue;
            }
            append(&r->list, &r->list_len, out);
            append(&r->ocr, &r->ocr_len, text);
            fire_event(EV_SCAN_PROGRESS, r->pages);
            if (cb) {
                uint16_t *p1 = utf8_to_utf16(out), *p2 = utf8_to_utf16(text);
                cb(NOTIFY_IMAGE_DONE, user, p1, p2);
                free(p1);
                free(p2);
            }
        }
        if (s->source == SRC_CAMERA || s->source == SRC_FLATBED) {
            break;
        }
        doc_take(doc);
    } while (!stop_req && doc_next(ENV_DIR, doc));
    return ERR_SUCCESS;
}

static void free_result(result_t *r)
{
    free(r->list);
    free(r->ocr);
}

/* ---- lifecycle ---- */
static int init(void)
{
    if (initialised) {
        return ERR_ALREADY_INIT;
    }
    defaults(&cfg);
    initialised = 1;
    return online() ? ERR_SUCCESS : ERR_NO_DEVICES;
}

int LibWFX_InitEx(int mode) { (void)mode; return init(); }
int LibWFX_Init2(int mode, int iface) { (void)mode; (void)iface; return init(); }
int LibWFX_Init_NonUI(int mode, int iface) { (void)mode; (void)iface; return init(); }

static int on_worker(void) { return worker_running && pthread_equal(pthread_self(), worker); }

/* Stops a running scan and, unless called from its own callback, waits for it. */
int LibWFX_CloseDevice(void)
{
    stop_req = 1;
    paused = 0;
    while (worker_running && !on_worker()) {
        usleep(10 * 1000);
    }
    cfg.device[0] = 0;
    return ERR_SUCCESS;
}

int LibWFX_DeInit(void)
{
    LibWFX_CloseDevice();
    initialised = 0;
    return ERR_SUCCESS;
}

int LibWFX_GetDeviesListWithSerial(uint16_t **devices, uint16_t **serials)
{
    int on = online();
    *devices = ret(S_DEV, on ? "[\"" DEVICE_NAME "\"]" : "[]");
    *serials = ret(S_SERIAL, on ? "[\"" DEVICE_SERIAL "\"]" : "[]");
    return on ? ERR_SUCCESS : ERR_NO_DEVICES;
}

int LibWFX_SetProperty(const uint16_t *json, event_cb cb, void *user)
{
    if (!initialised) {
        return fail(ERR_NO_INIT, "not initialised%s", NULL);
    }
    char *text = malloc(utf16_len(json) * 3 + 1);
    utf16_to_utf8(json, text, utf16_len(json) * 3 + 1);
    settings_t next = cfg;
    int rc = apply_json(&next, text);
    free(text);
    if (rc == ERR_SUCCESS) {
        if (!next.device[0]) {
            return fail(ERR_NO_DEVICE_NAME, "device-name is required%s", NULL);
        }
        cfg = next;
        on_event = cb;
        event_user = user;
    }
    return rc;
}

int LibWFX_GetLastErrorCode(int code, uint16_t *buf)
{
    char text[600];
    snprintf(text, sizeof text, "%d: %s", code, last_error[0] ? last_error : "no further information");
    uint16_t *wide = utf8_to_utf16(text);
    size_t n = utf16_len(wide) < 129 ? utf16_len(wide) : 129; /* the caller's buffer holds 260 bytes */
    memcpy(buf, wide, n * 2);
    buf[n] = 0;
    free(wide);
    return ERR_SUCCESS;
}

static int ready(void)
{
    if (!initialised) {
        return fail(ERR_NO_INIT, "not initialised%s", NULL);
    }
    return cfg.device[0] ? ERR_SUCCESS : fail(ERR_NO_DEVICE_NAME, "no device set%s", NULL);
}

#ifdef WEBSCAN2
int LibWFX_SynchronizeScan(const uint16_t *json, uint16_t **list, uint16_t **ocr, uint16_t **devs, uint16_t **exc, uint16_t **evt, uint16_t **user_def)
{
    *devs = ret(S_SYNC_DEV, online() ? "[\"" DEVICE_NAME "\"]" : "[]");
    *user_def = ret(S_USER, "");
#else
int LibWFX_SynchronizeScan(const uint16_t *json, uint16_t **list, uint16_t **ocr, uint16_t **exc, uint16_t **evt)
{
#endif
    *list = ret(S_LIST, "");
    *ocr = ret(S_OCR, "");
    *exc = ret(S_EXC, "");
    *evt = ret(S_EVT, "");
    int rc = ready();
    char *text = malloc(utf16_len(json) * 3 + 1);
    utf16_to_utf8(json, text, utf16_len(json) * 3 + 1);
    settings_t s = cfg;
    if (rc == ERR_SUCCESS) {
        rc = apply_json(&s, text);
    }
    free(text);
    if (rc != ERR_SUCCESS) {
        *exc = ret(S_EXC, last_error);
        return rc;
    }
    result_t r;
    rc = scan(&s, &r, NULL, NULL);
    *list = ret(S_LIST, r.list ? r.list : "");
    *ocr = ret(S_OCR, r.ocr ? r.ocr : "");
    *evt = ret(S_EVT, rc == ERR_PAPER_NOT_READY ? "LIBWFX_EVENT_NO_PAPER" : "");
    free_result(&r);
    return rc;
}

typedef struct { settings_t s; notify_cb cb; void *user; char path[PATH_CAP]; } job_t;

static void *scan_job(void *arg)
{
    job_t *job = arg;
    result_t r;
    int rc = scan(&job->s, &r, job->cb, job->user);
    if (rc != ERR_SUCCESS) {
        uint16_t *msg = utf8_to_utf16(last_error);
        job->cb(NOTIFY_EXCEPTION, job->user, (void *)(intptr_t)rc, msg);
        free(msg);
    }
    job->cb(NOTIFY_END, job->user, NULL, NULL);
    free_result(&r);
    free(job);
    worker_running = 0;
    return NULL;
}

static void *read_job(void *arg)
{
    job_t *job = arg;
    char out[PATH_CAP], text[4096], stem[PATH_CAP];
    const char *base = strrchr(job->path, '/') ? strrchr(job->path, '/') + 1 : job->path;
    snprintf(stem, sizeof stem, "%.*s", (int)strcspn(base, "."), base);
    int rc = process_page(&job->s, job->path, stem, out, text, sizeof text);
    uint16_t *p1 = utf8_to_utf16(rc == ERR_SUCCESS ? out : "cannot read the image"), *p2 = utf8_to_utf16(text);
    if (rc == ERR_SUCCESS) {
        job->cb(NOTIFY_IMAGE_DONE, job->user, p1, p2);
    } else {
        job->cb(NOTIFY_EXCEPTION, job->user, (void *)(intptr_t)rc, p1);
    }
    job->cb(NOTIFY_END, job->user, NULL, NULL);
    free(p1);
    free(p2);
    free(job);
    worker_running = 0;
    return NULL;
}

/* One scan or read runs at a time, on its own thread. */
static int start_job(void *(*fn)(void *), notify_cb cb, void *user, const char *path)
{
    if (worker_running) {
        return fail(ERR_FAIL, "a scan is already running%s", NULL);
    }
    job_t *job = calloc(1, sizeof *job);
    job->s = cfg;
    job->cb = cb;
    job->user = user;
    snprintf(job->path, sizeof job->path, "%s", path ? path : "");
    pthread_attr_t attr;
    pthread_attr_init(&attr);
    pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
    worker_running = 1;
    if (pthread_create(&worker, &attr, fn, job) != 0) {
        worker_running = 0;
        free(job);
    }
    pthread_attr_destroy(&attr);
    return worker_running ? ERR_SUCCESS : ERR_FAIL;
}

int LibWFX_StartScan(notify_cb cb, void *user)
{
    int rc = ready();
    if (rc == ERR_SUCCESS && !doc_count(ENV_DIR)) {
        rc = fail(ERR_PAPER_NOT_READY, "no paper in the feeder%s", NULL);
    }
    return rc == ERR_SUCCESS ? start_job(scan_job, cb, user, NULL) : rc;
}

int LibWFX_StopScan(void) { stop_req = 1; paused = 0; return ERR_SUCCESS; }
int LibWFX_PauseScan(void) { paused = 1; return ERR_SUCCESS; }
int LibWFX_ResumeScan(void) { paused = 0; return ERR_SUCCESS; }

static int file_settings(const uint16_t *cmd, const uint16_t *path, settings_t *s, char *utf8path)
{
    char text[PATH_CAP];
    utf16_to_utf8(path, utf8path, PATH_CAP);
    utf16_to_utf8(cmd, text, sizeof text);
    *s = cfg;
    struct stat st;
    if (stat(utf8path, &st) != 0) {
        return fail(ERR_NO_SOURCE, "no file %s", utf8path);
    }
    return apply_json(s, text);
}

int LibWFX_SynchronizeReadImage(const uint16_t *cmd, const uint16_t *path, uint16_t **list, uint16_t **ocr, uint16_t **exc)
{
    char in[PATH_CAP], out[PATH_CAP], text[4096], stem[PATH_CAP];
    settings_t s;
    *list = ret(S_LIST, "");
    *ocr = ret(S_OCR, "");
    *exc = ret(S_EXC, "");
    int rc = initialised ? file_settings(cmd, path, &s, in) : fail(ERR_NO_INIT, "not initialised%s", NULL);
    if (rc == ERR_SUCCESS) {
        const char *base = strrchr(in, '/') ? strrchr(in, '/') + 1 : in;
        snprintf(stem, sizeof stem, "%.*s", (int)strcspn(base, "."), base);
        rc = process_page(&s, in, stem, out, text, sizeof text);
    }
    if (rc != ERR_SUCCESS) {
        *exc = ret(S_EXC, last_error);
        return rc;
    }
    char *l = NULL, *o = NULL;
    size_t ll = 0, ol = 0;
    append(&l, &ll, out);
    append(&o, &ol, text);
    *list = ret(S_LIST, l);
    *ocr = ret(S_OCR, o);
    free(l);
    free(o);
    return ERR_SUCCESS;
}

int LibWFX_AsynchronizeReadImage(const uint16_t *path, notify_cb cb, void *user)
{
    char in[PATH_CAP];
    utf16_to_utf8(path, in, sizeof in);
    struct stat st;
    if (!initialised) {
        return ERR_NO_INIT;
    }
    if (stat(in, &st) != 0) {
        return fail(ERR_NO_SOURCE, "no file %s", in);
    }
    return start_job(read_job, cb, user, in);
}

/* ---- the save folder ---- */
int LibWFX_GetFilePath(const uint16_t *name, uint16_t **path)
{
    char file[PATH_CAP], full[PATH_CAP * 2];
    struct stat st;
    utf16_to_utf8(name, file, sizeof file);
    snprintf(full, sizeof full, "%s/%s", cfg.savepath, file);
    *path = ret(S_PATH, "");
    if (!file[0] || strchr(file, '/') || stat(full, &st) != 0) {
        return fail(ERR_FILE_NOT_EXIST, "no file %s in the save folder", file);
    }
    *path = ret(S_PATH, full);
    return ERR_SUCCESS;
}

int LibWFX_GetFileList(uint16_t **json)
{
    struct dirent **names;
    int n = scandir(cfg.savepath, &names, NULL, alphasort);
    size_t cap = 3, len = 1;
    char *text = malloc(cap);
    strcpy(text, "[");
    for (int i = 0; i < n; i++) {
        if (names[i]->d_name[0] != '.' && names[i]->d_type == DT_REG) {
            cap += strlen(names[i]->d_name) + 4;
            text = realloc(text, cap);
            len += sprintf(text + len, "%s\"%s\"", len > 1 ? "," : "", names[i]->d_name);
        }
        free(names[i]);
    }
    if (n >= 0) {
        free(names);
    }
    strcpy(text + len, "]");
    *json = ret(S_FILES, text);
    int empty = len == 1;
    free(text);
    return empty ? ERR_FILE_NOT_EXIST : ERR_SUCCESS;
}

int LibWFX_RecycleSaveFolder(void)
{
    DIR *d = opendir(cfg.savepath);
    struct dirent *e;
    char path[PATH_CAP * 2];
    while (d && (e = readdir(d)) != NULL) {
        if (e->d_type == DT_REG) {
            snprintf(path, sizeof path, "%s/%s", cfg.savepath, e->d_name);
            unlink(path);
        }
    }
    if (d) {
        closedir(d);
    }
    return ERR_SUCCESS;
}

/* Writes a PDF with one page per image ('*'-separated paths) beside the first image. */
int LibWFX_MergeToPdf(const uint16_t *files)
{
    char *list = malloc(utf16_len(files) * 3 + 1), pdf[PATH_CAP];
    utf16_to_utf8(files, list, utf16_len(files) * 3 + 1);
    char *paths[256];
    int n = 0;
    for (char *tok = strtok(list, "*"); tok && n < 256; tok = strtok(NULL, "*")) {
        paths[n++] = tok;
    }
    if (n == 0) {
        free(list);
        return fail(ERR_NO_SOURCE, "no files to merge%s", NULL);
    }
    snprintf(pdf, sizeof pdf, "%.*s.pdf", (int)(strrchr(paths[0], '.') ? strrchr(paths[0], '.') - paths[0] : (long)strlen(paths[0])), paths[0]);
    FILE *f = fopen(pdf, "wb");
    long offsets[3 + 256 * 3];
    int obj = 2, rc = f ? ERR_SUCCESS : ERR_FAIL;
    if (f) {
        fprintf(f, "%%PDF-1.4\n");
        offsets[1] = ftell(f);
        fprintf(f, "1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n");
    }
    for (int i = 0; f && i < n && rc == ERR_SUCCESS; i++) {
        image_t img;
        int size;
        unsigned char *jpg = image_load(paths[i], 3, &img) == 0 ? jpeg_encode(img.w, img.h, 3, img.px, 90, &size) : NULL;
        if (!jpg) {
            rc = fail(ERR_INVALID_FILE_FORMAT, "cannot read %s", paths[i]);
            break;
        }
        /* 300 dpi images: points = pixels * 72 / 300. */
        double pw = img.w * 72.0 / 300, ph = img.h * 72.0 / 300;
        char content[128];
        int clen = snprintf(content, sizeof content, "q %.2f 0 0 %.2f 0 0 cm /Im0 Do Q", pw, ph);
        offsets[++obj] = ftell(f);
        fprintf(f, "%d 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 %.2f %.2f] /Resources << /XObject << /Im0 %d 0 R >> >> /Contents %d 0 R >> endobj\n",
                obj, pw, ph, obj + 1, obj + 2);
        offsets[++obj] = ftell(f);
        fprintf(f, "%d 0 obj << /Type /XObject /Subtype /Image /Width %d /Height %d /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length %d >>\nstream\n",
                obj, img.w, img.h, size);
        fwrite(jpg, 1, size, f);
        fprintf(f, "\nendstream endobj\n");
        offsets[++obj] = ftell(f);
        fprintf(f, "%d 0 obj << /Length %d >>\nstream\n%s\nendstream endobj\n", obj, clen, content);
        free(jpg);
        image_free(&img);
    }
    if (f) {
        offsets[2] = ftell(f);
        fprintf(f, "2 0 obj << /Type /Pages /Count %d /Kids [", n);
        for (int i = 0; i < n; i++) {
            fprintf(f, " %d 0 R", 3 + i * 3);
        }
        fprintf(f, " ] >> endobj\n");
        long xref = ftell(f);
        fprintf(f, "xref\n0 %d\n0000000000 65535 f \n", obj + 1);
        for (int i = 1; i <= obj; i++) {
            fprintf(f, "%010ld 00000 n \n", offsets[i]);
        }
        fprintf(f, "trailer << /Size %d /Root 1 0 R >>\nstartxref\n%ld\n%%%%EOF\n", obj + 1, xref);
        fclose(f);
        if (rc != ERR_SUCCESS) {
            unlink(pdf);
        }
    }
    free(list);
    return rc;
}

/* ---- device ---- */
int LibWFX_GetPaperStatus(int *event)
{
    *event = doc_count(ENV_DIR) > 0 ? EV_PAPER_DETECTED : EV_NO_PAPER;
    return initialised ? ERR_SUCCESS : ERR_NO_INIT;
}

/* Forwarding sends the waiting sheet out; backwarding returns it to the feeder. */
int LibWFX_EjectPaperControl(int backward)
{
    char doc[PATH_CAP];
    if (!doc_next(ENV_DIR, doc)) {
        return fail(ERR_PAPER_NOT_READY, "no paper to eject%s", NULL);
    }
    if (!backward) {
        doc_take(doc);
    }
    return ERR_SUCCESS;
}

/* Calibration reads the waiting sheet as the white reference; it must be bright enough. */
int LibWFX_Calibrate(void)
{
    char doc[PATH_CAP], path[PATH_CAP];
    image_t img;
    if (!initialised) {
        return ERR_NO_INIT;
    }
    if (!doc_next(ENV_DIR, doc) || !doc_file(doc, "front", path) || image_load(path, 1, &img) != 0) {
        return fail(ERR_PAPER_NOT_READY, "no calibration sheet in the feeder%s", NULL);
    }
    long sum = 0;
    for (int i = 0; i < img.w * img.h; i++) {
        sum += img.px[i];
    }
    int mean = (int)(sum / ((long)img.w * img.h));
    image_free(&img);
    doc_take(doc);
    return mean >= 200 ? ERR_SUCCESS : fail(ERR_FAIL, "the calibration sheet is not white%s", NULL);
}

int LibWFX_ECOControl(uint32_t *minutes, int set)
{
    if (set) {
        eco_minutes = (int)*minutes;
    } else {
        *minutes = (uint32_t)eco_minutes;
    }
    return ERR_SUCCESS;
}

int LibWFX_GetDeviceCapability(const uint16_t *name, int *source, int *duplex, int *jpeg, int *dpi, int *max_x, int *max_y, int *longpaper)
{
    char device[256];
    utf16_to_utf8(name, device, sizeof device);
    if (strcmp(device, DEVICE_NAME) != 0 || !online()) {
        return fail(ERR_NO_DEVICES, "no device named %s", device);
    }
    *source = SRC_DUPLEX;
    *duplex = 1;
    *jpeg = 1;
    *dpi = 600;
    *max_x = 216; /* millimetres */
    *max_y = 356;
    *longpaper = 0;
    return ERR_SUCCESS;
}

/* The scanner's permission certificate cannot be had here: every permission is refused. */
int LibWFX_GetCertificatePermission(uint16_t **text, int type)
{
    (void)type;
    *text = ret(S_CERT, "");
    return fail(ERR_INVALID_CERTIFICATE, "no valid certificate%s", NULL);
}

int LibWFX_IsWindowExist(const uint16_t *title) { (void)title; return 0; }

int LibWFX_GetServerIPs(uint16_t **ips, int iface)
{
    (void)iface;
    *ips = ret(S_IPS, server_ips);
    return ERR_SUCCESS;
}

int LibWFX_SetServerIPs(const uint16_t *ips)
{
    utf16_to_utf8(ips, server_ips, sizeof server_ips);
    return ERR_SUCCESS;
}

int LibWFX_WriteAPLog(const uint16_t *text)
{
    char line[2048];
    utf16_to_utf8(text, line, sizeof line);
    mkdir(cfg.savepath[0] ? cfg.savepath : "/tmp", 0777);
    log_line(cfg.savepath[0] ? cfg.savepath : "/tmp", "LibWebFXScan.log", "%s", line);
    return ERR_SUCCESS;
}

/* Product name, id and module as NUL-terminated ASCII, at most 32 bytes each. */
int LibWFX_GetProductNameDat(char *name, char *id, char *module)
{
    snprintf(name, 32, "%s", DEVICE_NAME);
    snprintf(id, 32, "%s", DEVICE_SERIAL);
    snprintf(module, 32, "%s", "LibWebFXScan");
    return online() ? ERR_SUCCESS : ERR_NO_DEVICES;
}
