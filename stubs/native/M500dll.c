/*
 * Stand-in for M500dll.dll, the driver library of the M500 card scanner (called by 006's CM500api
 * and 007's M500Scanner). There is no scanner here: the card is a folder of image files under the
 * folder named by M500_INPUT_DIR (layout in common.h, plus an optional mag.txt holding the
 * magnetic stripe's tracks 1-3, one a line). M500_GuiScan arms the scanner; the next card found
 * is fed through: its images are scaled into the device buffers, its barcodes are read from the
 * images, its stripe from mag.txt, and the scan stages are reported through the registered
 * callback (20 begin, 4 barcode, 5 visible, 6 infrared, 7 ultraviolet, 21 end). The device is
 * online while the input folder exists. Parameters, user/factory data and flash are kept in
 * m500-nvram.bin in that folder.
 *
 * Buffers (rows top-down, no padding): visible 1880x1180 BGR 24-bit; infrared and its threshold
 * (Irb), slice (Sli, the visible grey levels), stripe (MsIr, MsBl) and edge images 2048x1286
 * 8-bit; ultraviolet 1024x643 8-bit; CCD responses 7 rows of 2700 bytes. M500_MergeImg writes a
 * 2048x1286 BGR 24-bit image; M500_RdCcUv 2700 bytes, M500_RdFlashData a 256-byte sector,
 * M500_GetFocImgAry a 200-byte focus line. Structures follow the packed layouts below.
 */
#define _GNU_SOURCE
#include "common.h"
#include <math.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ENV_DIR "M500_INPUT_DIR"
#define VIS_W 1880
#define VIS_H 1180
#define IR_W 2048
#define IR_H 1286
#define UV_W 1024
#define UV_H 643
#define CCD_PIXELS 2700
#define CCD_ROWS 7
#define FT_SAMPLES 1000
#define NV_BLOCK 4096
#define NV_IMAGE 65536
#define FLASH_SECTOR 256
#define FOCUS_ROWS 200
#define FOCUS_STRIPS 10

enum { EV_BC_RDY = 4, EV_RGB_RDY = 5, EV_IR_RDY = 6, EV_UV_RDY = 7, EV_SCAN_BEGIN = 20, EV_SCAN_END = 21 };
enum { SYM_UPC = 0x02, SYM_C128 = 0x04, SYM_C39 = 0x05, SYM_PDF = 0x0c };

#pragma pack(push, 1)
typedef struct { int16_t nLen, nSymbol, nQuality, nProgCB, nDecMS; uint8_t cResv[6]; uint8_t BcAry[96]; } BC_1D;
typedef struct {
    int16_t nLen, nSymbol, nQuality, nProgCB, nDecMS;
    uint8_t Rows, Cols, EccLev, WrongCW, MisedCW, Reserved;
    uint8_t BcAry[3032];
} BC_2D;
typedef struct { BC_1D d1; BC_2D d2; int32_t iMajor, iMinor, iOrient, iTry; char cModel[8]; } M500_BC;
typedef struct { uint8_t byAscLen, byErr; int16_t nRawLen; uint8_t dat[100]; } MAG_TRACK;
typedef struct { uint64_t EsSerNum; uint8_t ApiMajor, ApiMinor, ApiBuild; } M500_VER;
typedef struct { MAG_TRACK T1, T2, T3; } M500_MAG;
#pragma pack(pop)

typedef struct {
    uint16_t wRunState, wScnSte, wResetEn, wSensors, wScnTmo;
    int16_t n1stSensor;
    uint16_t wBegMagScn, wEndMagScn, wBegRgbScn, wEndRgbScn, wBegIrScan, wEndIrScan, wBegUvScan, wEndUvScan;
    uint16_t wRgbWd, wRgbHtFr, wRgbHtBk;
    float fScanWdRgb, fScanWdIr, fScanWdUv;
    uint32_t wMsrLine, wRgbLine, wIrLine, wUvLine, dwUpCount, dwUndefDH, dwScanCount;
    uint16_t wRgbBeg, wRgbEnd;
} M500_STATUS;
typedef struct { uint32_t EsSerNum; int32_t Factory, User; } M500_PARAMS;
typedef struct { uint8_t b[256]; } M500_INFO;
typedef struct { uint8_t reg[64]; } M500_AFE;

typedef void (*scan_cb)(int stage);

/* What the device keeps across power cycles. */
static struct {
    char magic[8];
    M500_PARAMS params;
    M500_AFE afe;
    uint8_t user[NV_BLOCK], fact[NV_BLOCK], flash[NV_IMAGE], fpga[NV_IMAGE];
    int32_t fpga_len;
} nv;

static uint8_t nat[2][VIS_W * VIS_H * 3], sli[2][IR_W * IR_H], ir[2][IR_W * IR_H], irb[2][IR_W * IR_H];
static uint8_t uv[2][UV_W * UV_H], msir[IR_W * IR_H], msbl[IR_W * IR_H], edge[IR_W * IR_H];
static uint8_t luma[2][VIS_W * VIS_H];
static uint8_t ccd_raw[CCD_ROWS][CCD_PIXELS], ccd_cor[CCD_ROWS][CCD_PIXELS], ccd_wcc[CCD_ROWS][CCD_PIXELS];
static uint8_t focus_line[FOCUS_ROWS];
static M500_BC bc;
static M500_MAG mag;
static M500_STATUS status;
static int last_scan, has_bc, verbose, logged_in, xfer_errs, bc_mode, dec1, dec2, deck;
static int ir_enhance, uv_enhance, illum_opt, uv_opt, ms_opt, scan_mode, assure_id, adj_blu_red, jitter_check;
static char log_dir[PATH_CAP];
static scan_cb callback;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER, arm_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_t worker;
static volatile int armed, closing, worker_running;

static void mlog(const char *fmt, const char *arg, int val)
{
    char line[PATH_CAP];
    snprintf(line, sizeof line, fmt, arg ? arg : "", val);
    log_line(log_dir, "M500dll.log", "%s", line);
}

static void nv_path(char *path)
{
    const char *dir = input_dir(ENV_DIR);
    snprintf(path, PATH_CAP, "%s/m500-nvram.bin", dir ? dir : ".");
}

static void nv_load(void)
{
    char path[PATH_CAP];
    nv_path(path);
    FILE *f = fopen(path, "rb");
    if (!f || fread(&nv, sizeof nv, 1, f) != 1 || memcmp(nv.magic, "M500NV1", 8) != 0) {
        memset(&nv, 0, sizeof nv);
        memcpy(nv.magic, "M500NV1", 8);
        nv.params.EsSerNum = 1000001;
        for (int i = 0; i < 64; i++) {
            nv.afe.reg[i] = (uint8_t)(0x80 + i);
        }
    }
    if (f) {
        fclose(f);
    }
}

static int nv_save(void)
{
    char path[PATH_CAP];
    nv_path(path);
    if (!input_dir(ENV_DIR)) {
        return 0;
    }
    FILE *f = fopen(path, "wb");
    int ok = f && fwrite(&nv, sizeof nv, 1, f) == 1;
    if (f) {
        fclose(f);
    }
    return ok ? 0 : -1;
}

static int online(void)
{
    struct stat st;
    const char *dir = input_dir(ENV_DIR);
    return dir && stat(dir, &st) == 0 && S_ISDIR(st.st_mode);
}

/* Stretches the buffer's grey levels to the full 0-255 range. */
static void stretch(uint8_t *p, size_t n)
{
    int lo = 255, hi = 0;
    for (size_t i = 0; i < n; i++) {
        lo = p[i] < lo ? p[i] : lo;
        hi = p[i] > hi ? p[i] : hi;
    }
    for (size_t i = 0; hi > lo && i < n; i++) {
        p[i] = (uint8_t)((p[i] - lo) * 255 / (hi - lo));
    }
}

static void grey_of(const uint8_t *bgr, uint8_t *grey, int n)
{
    for (int i = 0; i < n; i++) {
        grey[i] = (uint8_t)((bgr[i * 3] * 29 + bgr[i * 3 + 1] * 150 + bgr[i * 3 + 2] * 77) >> 8);
    }
}

/* Loads one channel of one side; absent infrared is taken from the visible image. */
static int load_side(const char *doc, int side)
{
    static const char *vis_name[2] = { "front", "back" }, *ir_name[2] = { "ir_front", "ir_back" };
    static const char *uv_name[2] = { "uv_front", "uv_back" };
    char path[PATH_CAP];
    image_t img;
    memset(nat[side], 0, sizeof nat[side]);
    memset(ir[side], 0, sizeof ir[side]);
    memset(uv[side], 0, sizeof uv[side]);
    int have_vis = doc_file(doc, vis_name[side], path) && image_load(path, 3, &img) == 0;
    if (have_vis) {
        image_fit(&img, VIS_W, VIS_H, 3, 1, nat[side]);
        image_fit(&img, IR_W, IR_H, 1, 0, ir[side]);
        image_free(&img);
    } else if (side == 0) {
        xfer_errs++;
        return -1;
    }
    if (doc_file(doc, ir_name[side], path)) {
        if (image_load(path, 1, &img) == 0) {
            image_fit(&img, IR_W, IR_H, 1, 0, ir[side]);
            image_free(&img);
        } else {
            xfer_errs++;
        }
    }
    if (doc_file(doc, uv_name[side], path)) {
        if (image_load(path, 1, &img) == 0) {
            image_fit(&img, UV_W, UV_H, 1, 0, uv[side]);
            image_free(&img);
        } else {
            xfer_errs++;
        }
    }
    if (ir_enhance) {
        stretch(ir[side], sizeof ir[side]);
    }
    if (uv_enhance) {
        stretch(uv[side], sizeof uv[side]);
    }
    grey_of(nat[side], luma[side], VIS_W * VIS_H);
    image_t vis_grey = { VIS_W, VIS_H, 1, luma[side] };
    image_fit(&vis_grey, IR_W, IR_H, 1, 0, sli[side]);
    long sum = 0;
    for (int i = 0; i < IR_W * IR_H; i++) {
        sum += ir[side][i];
    }
    int mean = (int)(sum / (IR_W * IR_H));
    for (int i = 0; i < IR_W * IR_H; i++) {
        irb[side][i] = ir[side][i] > mean ? 255 : 0;
    }
    return 0;
}

static int16_t symbol_code(const char *name)
{
    if (!strcmp(name, "PDF417")) return SYM_PDF;
    if (!strcmp(name, "Code128")) return SYM_C128;
    if (!strcmp(name, "Code39")) return SYM_C39;
    if (!strncmp(name, "UPC", 3) || !strncmp(name, "EAN", 3)) return SYM_UPC;
    return 0x7f;
}

/* Reads the barcodes of a grey image into bc; returns how many were kept. */
static int read_barcodes(const uint8_t *grey, int w, int h, int stride)
{
    static barcode_t found[4];
    int n = barcode_read(grey, w, h, stride, found, 4), kept = 0;
    bc.iTry++;
    for (int i = 0; i < n; i++) {
        barcode_t *b = &found[i];
        if (b->kind == 1 && bc.d1.nLen == 0) {
            bc.d1.nLen = (int16_t)(b->len < 96 ? b->len : 96);
            bc.d1.nSymbol = symbol_code(b->symbol);
            bc.d1.nQuality = 100;
            memcpy(bc.d1.BcAry, b->data, bc.d1.nLen);
            dec1++;
            kept++;
        } else if (b->kind == 2 && bc.d2.nLen == 0) {
            bc.d2.nLen = (int16_t)(b->len < 3032 ? b->len : 3032);
            bc.d2.nSymbol = symbol_code(b->symbol);
            bc.d2.nQuality = 100;
            memcpy(bc.d2.BcAry, b->data, bc.d2.nLen);
            /* Orientation: bit 0 top is up, bit 1 barcode on the left half. */
            bc.iOrient = (abs(b->angle) < 90 ? 1 : 0) | (b->x < w / 2 ? 2 : 0);
            dec2++;
            kept++;
        }
    }
    deck++;
    return kept;
}

static void clear_bc(void)
{
    memset(&bc, 0, sizeof bc);
    bc.iMajor = 3;
    bc.iMinor = 0;
    memcpy(bc.cModel, "M500", 4);
}

/* The barcode is read from the original back image, then the front, at their own resolution. */
static void decode_card(const char *doc)
{
    static const char *names[2] = { "back", "front" };
    char path[PATH_CAP];
    clear_bc();
    for (int i = 0; i < 2 && bc.d2.nLen == 0; i++) {
        image_t img;
        if (doc_file(doc, names[i], path) && image_load(path, 1, &img) == 0) {
            read_barcodes(img.px, img.w, img.h, img.w);
            image_free(&img);
        }
    }
    has_bc = bc.d1.nLen > 0 || bc.d2.nLen > 0;
}

/* Track 1 reads "%...?", tracks 2 and 3 ";...?"; anything else is a read error. */
static void read_mag(const char *doc)
{
    char path[PATH_CAP], line[256];
    memset(&mag, 0, sizeof mag);
    FILE *f = doc_file(doc, "mag", path) ? fopen(path, "r") : NULL;
    MAG_TRACK *tracks[3] = { &mag.T1, &mag.T2, &mag.T3 };
    for (int t = 0; f && t < 3 && fgets(line, sizeof line, f); t++) {
        line[strcspn(line, "\r\n")] = 0;
        size_t n = strlen(line) < 99 ? strlen(line) : 99;
        tracks[t]->byAscLen = (uint8_t)n;
        memcpy(tracks[t]->dat, line, n);
        tracks[t]->nRawLen = (int16_t)(n * (t == 0 ? 7 : 5));
        tracks[t]->byErr = n > 0 && (line[0] != (t == 0 ? '%' : ';') || line[n - 1] != '?');
    }
    if (f) {
        fclose(f);
    }
}

/* Column means of a buffer resampled to the CCD width. */
static void column_profile(const uint8_t *p, int w, int h, int ch, int c, uint8_t *out)
{
    for (int x = 0; x < CCD_PIXELS; x++) {
        int sx = x * w / CCD_PIXELS;
        long sum = 0;
        for (int y = 0; y < h; y += 4) {
            sum += p[((size_t)y * w + sx) * ch + c];
        }
        out[x] = (uint8_t)(sum / ((h + 3) / 4));
    }
}

static int max_of(const uint8_t *p, int from, int to)
{
    int m = 0;
    for (int i = from; i < to; i++) {
        m = p[i] > m ? p[i] : m;
    }
    return m;
}

static int min_of(const uint8_t *p, int from, int to)
{
    int m = 255;
    for (int i = from; i < to; i++) {
        m = p[i] < m ? p[i] : m;
    }
    return m;
}

/*
 * The CCD responses are the column profiles of the card: rows 0-2 blue, green, red; 3 infrared;
 * 4 ultraviolet; 5 the back's grey. Row 6 holds grey levels, then from column 2670 the summary
 * the calibration checks read (peaks per front/back half, lows, dust, averages and deviations).
 */
static void update_ccd(void)
{
    for (int c = 0; c < 3; c++) {
        column_profile(nat[0], VIS_W, VIS_H, 3, c, ccd_raw[c]);
    }
    column_profile(ir[0], IR_W, IR_H, 1, 0, ccd_raw[3]);
    column_profile(uv[0], UV_W, UV_H, 1, 0, ccd_raw[4]);
    column_profile(luma[1], VIS_W, VIS_H, 1, 0, ccd_raw[5]);
    column_profile(luma[0], VIS_W, VIS_H, 1, 0, ccd_raw[6]);
    const int half = 2670 / 2;
    uint8_t *s = &ccd_raw[6][2670];
    for (int r = 0; r < 5; r++) {
        s[r * 2] = (uint8_t)max_of(ccd_raw[r], 0, half);
        s[r * 2 + 1] = (uint8_t)max_of(ccd_raw[r], half, 2670);
    }
    s[20] = (uint8_t)min_of(ccd_raw[1], 0, 2670);
    s[21] = (uint8_t)min_of(ccd_raw[3], 0, 2670);
    s[22] = (uint8_t)min_of(ccd_raw[4], 0, 2670);
    for (int d = 0; d < 2; d++) {
        const uint8_t *row = ccd_raw[d == 0 ? 0 : 2];
        int dust = 0;
        for (int x = 1; x + 1 < 2670; x++) {
            dust += abs(2 * row[x] - row[x - 1] - row[x + 1]) > 40;
        }
        s[23 + d] = (uint8_t)(dust > 255 ? 255 : dust);
    }
    s[25] = s[26] = s[27] = 0;
    s[28] = (uint8_t)(has_bc ? (bc.iOrient & 2 ? 1 : 2) : 0);
    for (int r = 0; r < CCD_ROWS; r++) {
        for (int x = 0; x < 2670; x++) {
            int peak = max_of(ccd_raw[r], 0, 2670);
            ccd_cor[r][x] = (uint8_t)(peak ? ccd_raw[r][x] * 255 / peak : 0);
            int wcc = ccd_raw[r][x] ? 255 * 128 / ccd_raw[r][x] : 255;
            ccd_wcc[r][x] = (uint8_t)(wcc > 255 ? 255 : wcc);
        }
    }
    uint8_t *cs = &ccd_cor[6][2670];
    memset(cs, 0, CCD_PIXELS - 2670);
    for (int r = 0; r < 5; r++) {
        double sum = 0, sq = 0;
        for (int x = 0; x < 2670; x++) {
            sum += ccd_cor[r][x];
            sq += (double)ccd_cor[r][x] * ccd_cor[r][x];
        }
        double mean = sum / 2670;
        cs[r] = (uint8_t)mean;
        cs[10 + r] = (uint8_t)fmin(255, sqrt(fmax(0, sq / 2670 - mean * mean)));
    }
    cs[23] = (uint8_t)min_of(ccd_cor[0], 0, 2670);
    cs[24] = (uint8_t)min_of(ccd_cor[2], 0, 2670);
    if (adj_blu_red) {
        memcpy(ccd_wcc[0], ccd_wcc[2], CCD_PIXELS);
    }
}

/* Stripe images: blue of the visible front and the infrared front; edges of the slice image. */
static void update_derived(void)
{
    image_t vis = { VIS_W, VIS_H, 3, nat[0] };
    uint8_t *rgb = malloc(sizeof msbl * 3);
    image_fit(&vis, IR_W, IR_H, 3, 0, rgb);
    for (size_t i = 0; i < sizeof msbl; i++) {
        msbl[i] = rgb[i * 3 + 2];
    }
    free(rgb);
    memcpy(msir, ir[0], sizeof msir);
    for (int y = 0; y < IR_H; y++) {
        for (int x = 0; x < IR_W; x++) {
            size_t i = (size_t)y * IR_W + x;
            int gx = x + 1 < IR_W ? sli[0][i + 1] - sli[0][i] : 0;
            int gy = y + 1 < IR_H ? sli[0][i + IR_W] - sli[0][i] : 0;
            int g = abs(gx) + abs(gy);
            edge[i] = (uint8_t)(g > 255 ? 255 : g);
        }
    }
}

/* Left and right margins of the card on the middle row of the front. */
static void update_status_margins(void)
{
    const uint8_t *row = luma[0] + (VIS_H / 2) * VIS_W;
    int beg = 0, end = 0;
    while (beg < VIS_W && row[beg] < 32) beg++;
    while (end < VIS_W && row[VIS_W - 1 - end] < 32) end++;
    status.wRgbBeg = (uint16_t)beg;
    status.wRgbEnd = (uint16_t)end;
    status.wRgbWd = VIS_W;
    status.wRgbHtFr = status.wRgbHtBk = VIS_H;
    status.fScanWdRgb = status.fScanWdIr = status.fScanWdUv = 85.6f;
    status.wRgbLine = VIS_H;
    status.wIrLine = IR_H;
    status.wUvLine = UV_H;
}

static void fire(int stage)
{
    scan_cb cb = callback;
    if (cb) {
        cb(stage);
    }
}

/* Feeds one card through: loads everything under the lock, then reports the stages. */
static int feed_card(const char *doc)
{
    pthread_mutex_lock(&lock);
    status.wSensors = 0x01 | 0x02;
    status.wScnSte = 0x0001;
    int rc = load_side(doc, 0);
    if (rc == 0) {
        load_side(doc, 1);
        decode_card(doc);
        read_mag(doc);
        update_derived();
        update_status_margins();
        update_ccd();
        status.dwScanCount++;
        last_scan = (int)status.dwScanCount;
    }
    status.wSensors = 0;
    status.wScnSte = 0;
    pthread_mutex_unlock(&lock);
    doc_take(doc);
    mlog("card %s fed (rc %d)", doc, rc);
    fire(EV_SCAN_BEGIN);
    if (rc == 0) {
        if (has_bc) {
            fire(EV_BC_RDY);
        }
        fire(EV_RGB_RDY);
        fire(EV_IR_RDY);
        fire(EV_UV_RDY);
    }
    fire(EV_SCAN_END);
    return rc;
}

/* The feeder thread serves cards while armed; a callback may arm it again for the next card. */
static void *scan_worker(void *arg)
{
    (void)arg;
    char doc[PATH_CAP];
    for (;;) {
        pthread_mutex_lock(&arm_lock);
        if (!armed || closing) {
            worker_running = 0;
            pthread_mutex_unlock(&arm_lock);
            return NULL;
        }
        int found = doc_next(ENV_DIR, doc);
        if (found) {
            armed = 0;
        }
        pthread_mutex_unlock(&arm_lock);
        if (found) {
            feed_card(doc);
        } else {
            usleep(100 * 1000);
        }
    }
}

static int on_worker(void) { return worker_running && pthread_equal(pthread_self(), worker); }

/* Disarms the feeder and, unless called from its own callback, waits for it to stop. */
static void stop_worker(void)
{
    pthread_mutex_lock(&arm_lock);
    armed = 0;
    closing = 1;
    pthread_mutex_unlock(&arm_lock);
    while (worker_running && !on_worker()) {
        usleep(10 * 1000);
    }
    closing = 0;
}

/* ---- lifecycle ---- */
int M500_Init(int i)
{
    (void)i;
    nv_load();
    clear_bc();
    status.wRunState = online() ? 1 : 0;
    return online() ? 0 : -1;
}

int M500_RegNewScanCB(scan_cb cb) { callback = cb; return 0; }
int M500_Close(void) { stop_worker(); logged_in = 0; status.wRunState = 0; return 0; }
void M500_Reset(void)
{
    stop_worker();
    pthread_mutex_lock(&lock);
    memset(&status, 0, sizeof status);
    status.wRunState = online() ? 1 : 0;
    pthread_mutex_unlock(&lock);
}
int M500_LogIn(int login) { logged_in = login && online(); return logged_in; }
int M500_UsbIsOnline(void) { return online(); }
void M500_AutoFwUpgrade(int bAuto) { mlog("%sauto firmware upgrade %d", "", bAuto); }
void M500_SetLogPath(const char *path) { snprintf(log_dir, sizeof log_dir, "%s", path ? path : ""); }
void M500_Log(const char *text) { log_line(log_dir, "M500dll.log", "%s", text ? text : ""); }
void M500_Test1(void) { mlog("%stest %d", "", (int)status.dwScanCount); }
int M500_Verbose(int level) { int old = verbose; verbose = level; return old; }

/* ---- options ---- */
int M500_UseAssureID(int options) { assure_id = options; return 0; }
int M500_IrEnhance(int enable) { ir_enhance = enable & 0xff; return 0; }
int M500_UvEnhance(int enable) { uv_enhance = enable & 0xff; return 0; }
void M500_SetIllumOpt(int options) { illum_opt = options; }
void M500_SetUvOpt(int options) { uv_opt = options; }
void M500_SetMsImgOpt(int options) { ms_opt = options; }
void M500_ScanMode(int mode) { scan_mode = mode; }
void M500_AdjWccBluRed(int adjust) { adj_blu_red = adjust & 0xff; }
int M500_JitterCheck(int check) { jitter_check = check & 0xff; return 0; }
int M500_GetBcDecMode(void) { return bc_mode ? bc_mode : scan_mode; }
int M500_GetBcDec1Cnt(void) { return dec1; }
int M500_GetBcDec2Cnt(void) { return dec2; }
int M500_GetBcDecKCnt(void) { return deck; }
int M500_GefXfrErrs(void) { return xfer_errs; }
void M500_ClrXfrErrs(void) { xfer_errs = 0; }
int M500_ScanState(void) { return status.wScnSte | (armed ? 0x0100 : 0); }
int M500_1200F(void) { return (int)status.dwScanCount; }

/* ---- scanning ---- */
void M500_GuiScan(void)
{
    if (!online()) {
        return;
    }
    pthread_mutex_lock(&arm_lock);
    armed = 1;
    if (!worker_running) {
        pthread_attr_t attr;
        pthread_attr_init(&attr);
        pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
        worker_running = pthread_create(&worker, &attr, scan_worker, NULL) == 0;
        pthread_attr_destroy(&attr);
    }
    pthread_mutex_unlock(&arm_lock);
}

/* The first and last scan settings only matter to the feed timing of a real device. */
void M500_2ndScan(int scan) { mlog("%ssecond scan %d", "", scan); }
void M500_LstScan(int scan, int start) { mlog("%slast scan %d", "", scan * 1000 + start); }

/* Sends the last card's stages again. */
int M500_ReSend(void)
{
    if (!last_scan) {
        return -1;
    }
    fire(EV_SCAN_BEGIN);
    if (has_bc) {
        fire(EV_BC_RDY);
    }
    fire(EV_RGB_RDY);
    fire(EV_IR_RDY);
    fire(EV_UV_RDY);
    fire(EV_SCAN_END);
    return 0;
}

/* Takes any waiting card out of the feeder without scanning it. */
void M500_Eject(void)
{
    char doc[PATH_CAP];
    if (!armed && doc_next(ENV_DIR, doc)) {
        doc_take(doc);
    }
    status.wSensors = 0;
}

int M500_Clear(uint8_t grey)
{
    pthread_mutex_lock(&lock);
    memset(nat, grey, sizeof nat);
    memset(sli, grey, sizeof sli);
    memset(luma, grey, sizeof luma);
    memset(ir, grey, sizeof ir);
    memset(irb, grey, sizeof irb);
    memset(uv, grey, sizeof uv);
    memset(msir, grey, sizeof msir);
    memset(msbl, grey, sizeof msbl);
    memset(edge, 0, sizeof edge);
    memset(&mag, 0, sizeof mag);
    clear_bc();
    has_bc = 0;
    pthread_mutex_unlock(&lock);
    return 0;
}

/* ---- buffers ---- */
void *M500_GetImgNatFr(void) { return nat[0]; }
void *M500_GetImgNatBk(void) { return nat[1]; }
void *M500_GetImgIrFr(void) { return ir[0]; }
void *M500_GetImgIrBk(void) { return ir[1]; }
void *M500_GetImgIrbFr(void) { return irb[0]; }
void *M500_GetImgIrbBk(void) { return irb[1]; }
void *M500_GetImgUvFr(void) { return uv[0]; }
void *M500_GetImgUvBk(void) { return uv[1]; }
void *M500_GetImgSliFr(void) { return sli[0]; }
void *M500_GetImgSliBk(void) { return sli[1]; }
void *M500_GetImgMsIr(void) { return msir; }
void *M500_GetImgMsBl(void) { return msbl; }
void *M500_GetImgEdge(void) { return edge; }
void *M500_GetCcdRawResp(void) { return ccd_raw; }
void *M500_GetCcdCorResp(void) { return ccd_cor; }
void *M500_GetCcdWccResp(void) { return ccd_wcc; }
void M500_RdCcUv(uint8_t *ary) { memcpy(ary, ccd_raw[4], CCD_PIXELS); }

/* The front scaled to the infrared geometry, half visible and half infrared. */
void M500_MergeImg(uint8_t *dst)
{
    image_t vis = { VIS_W, VIS_H, 3, nat[0] };
    image_fit(&vis, IR_W, IR_H, 3, 0, dst);
    for (size_t i = 0; i < (size_t)IR_W * IR_H; i++) {
        for (int c = 0; c < 3; c++) {
            dst[i * 3 + c] = (uint8_t)((dst[i * 3 + c] + ir[0][i]) / 2);
        }
    }
}

void M500_GetBC(M500_BC *out) { pthread_mutex_lock(&lock); memcpy(out, &bc, sizeof bc); pthread_mutex_unlock(&lock); }
void M500_GetMag(M500_MAG *out) { pthread_mutex_lock(&lock); memcpy(out, &mag, sizeof mag); pthread_mutex_unlock(&lock); }
int M500_UpdateStatus(M500_STATUS *out)
{
    pthread_mutex_lock(&lock);
    status.dwUpCount++;
    memcpy(out, &status, sizeof status);
    pthread_mutex_unlock(&lock);
    return 0;
}

void M500_GetVersion(M500_VER *ver)
{
    ver->EsSerNum = nv.params.EsSerNum;
    ver->ApiMajor = 3;
    ver->ApiMinor = 0;
    ver->ApiBuild = 2;
}

void M500_GetParams(M500_PARAMS *par) { *par = nv.params; }

/* Model, serial, scan count and the buffer geometry, as text lines. */
void M500_GetInfo(M500_INFO *info)
{
    memset(info, 0, sizeof *info);
    snprintf((char *)info->b, sizeof info->b, "M500\nserial=%u\nscans=%u\nvis=%dx%d\nir=%dx%d\nuv=%dx%d\n",
             nv.params.EsSerNum, status.dwScanCount, VIS_W, VIS_H, IR_W, IR_H, UV_W, UV_H);
}

/* Sub-command 0 reads; 1 writes the factory part, 2 the user part (and the registers). */
int M500_Params(M500_PARAMS *par, uint8_t sub)
{
    if (sub == 0) {
        *par = nv.params;
        return 0;
    }
    if (sub == 1) {
        nv.params.Factory = par->Factory;
        nv.params.EsSerNum = par->EsSerNum;
    } else if (sub == 2) {
        nv.params.User = par->User;
    } else {
        return -1;
    }
    return nv_save();
}

int M500_AfeRegs(M500_AFE *afe, uint8_t sub)
{
    if (sub == 0) {
        *afe = nv.afe;
        return 0;
    }
    if (sub != 1 && sub != 2) {
        return -1;
    }
    nv.afe = *afe;
    return nv_save();
}

static int nv_copy(uint8_t *store, uint8_t *ary, int len, int write)
{
    if (!ary || len < 0 || len > NV_BLOCK) {
        return 0;
    }
    if (write) {
        memcpy(store, ary, len);
        return nv_save() == 0;
    }
    memcpy(ary, store, len);
    return 1;
}

int M500_WrUserData(uint8_t *ary, int len) { return nv_copy(nv.user, ary, len, 1); }
int M500_RdUserData(uint8_t *ary, int len) { return nv_copy(nv.user, ary, len, 0); }
int M500_WrFactData(uint8_t *ary, int len) { return nv_copy(nv.fact, ary, len, 1); }
int M500_RdFactData(uint8_t *ary, int len) { return nv_copy(nv.fact, ary, len, 0); }

/* Reads one 256-byte flash sector. */
int M500_RdFlashData(uint8_t *ary, int sector)
{
    if (sector < 0 || (sector + 1) * FLASH_SECTOR > NV_IMAGE) {
        return 0;
    }
    memcpy(ary, nv.flash + sector * FLASH_SECTOR, FLASH_SECTOR);
    return 1;
}

static int read_file(const char *path, uint8_t *dst, int cap)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) {
        return -1;
    }
    int n = (int)fread(dst, 1, cap, f);
    int more = fgetc(f) != EOF;
    fclose(f);
    return more ? -2 : n;
}

void M500_FormatFlash(void) { memset(nv.flash, 0xff, NV_IMAGE); nv_save(); }
void M500_EraseFPGA(void) { memset(nv.fpga, 0xff, NV_IMAGE); nv.fpga_len = 0; nv_save(); }
int M500_ProgFlash(const char *path)
{
    int n = read_file(path, nv.flash, NV_IMAGE);
    return n < 0 ? n : nv_save();
}

int M500_ProgFpga(const char *path)
{
    int n = read_file(path, nv.fpga, NV_IMAGE);
    if (n < 0) {
        return n;
    }
    nv.fpga_len = n;
    return nv_save();
}

int M500_ProgFpgaEx(const char *path) { return M500_ProgFpga(path); }

int M500_VerifyFpga(const char *path)
{
    static uint8_t file[NV_IMAGE];
    int n = read_file(path, file, NV_IMAGE);
    if (n < 0) {
        return n;
    }
    return n == nv.fpga_len && memcmp(file, nv.fpga, n) == 0 ? 0 : -3;
}

/* ---- scan files ---- */
#define SCAN_MAGIC "M500SCN1"

static int dump(FILE *f, int write)
{
    struct { void *p; size_t n; } parts[] = {
        { nat, sizeof nat }, { sli, sizeof sli }, { ir, sizeof ir }, { irb, sizeof irb }, { uv, sizeof uv },
        { luma, sizeof luma }, { msir, sizeof msir }, { msbl, sizeof msbl }, { edge, sizeof edge }, { ccd_raw, sizeof ccd_raw },
        { ccd_cor, sizeof ccd_cor }, { ccd_wcc, sizeof ccd_wcc }, { &bc, sizeof bc }, { &mag, sizeof mag },
        { &status, sizeof status }, { &last_scan, sizeof last_scan }, { &has_bc, sizeof has_bc },
    };
    for (size_t i = 0; i < sizeof parts / sizeof parts[0]; i++) {
        size_t done = write ? fwrite(parts[i].p, parts[i].n, 1, f) : fread(parts[i].p, parts[i].n, 1, f);
        if (done != 1) {
            return -1;
        }
    }
    return 0;
}

int M500_Save(const char *path)
{
    FILE *f = path ? fopen(path, "wb") : NULL;
    if (!f) {
        return -1;
    }
    pthread_mutex_lock(&lock);
    int rc = fwrite(SCAN_MAGIC, 8, 1, f) == 1 ? dump(f, 1) : -1;
    pthread_mutex_unlock(&lock);
    fclose(f);
    return rc;
}

int M500_Open(const char *path, int *last)
{
    char magic[8];
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) {
        return -1;
    }
    pthread_mutex_lock(&lock);
    int rc = fread(magic, 8, 1, f) == 1 && memcmp(magic, SCAN_MAGIC, 8) == 0 ? dump(f, 0) : -2;
    pthread_mutex_unlock(&lock);
    fclose(f);
    if (last) {
        *last = last_scan;
    }
    return rc;
}

/* Bits 0-5: visible, infrared, ultraviolet, each front then back; written as PNG files to the
 * log folder (or the current folder). Returns how many were written. */
int M500_SaveImages(uint16_t which)
{
    static const char *names[6] = { "NatFr", "NatBk", "IrFr", "IrBk", "UvFr", "UvBk" };
    int written = 0;
    for (int i = 0; i < 6; i++) {
        if (!(which & (1 << i))) {
            continue;
        }
        char path[PATH_CAP];
        snprintf(path, sizeof path, "%.4000s/M500_%d_%s.png", log_dir[0] ? log_dir : ".", last_scan, names[i]);
        int side = i & 1, rc;
        if (i < 2) {
            uint8_t *rgb = malloc(sizeof nat[0]);
            for (size_t p = 0; p < (size_t)VIS_W * VIS_H; p++) {
                rgb[p * 3] = nat[side][p * 3 + 2];
                rgb[p * 3 + 1] = nat[side][p * 3 + 1];
                rgb[p * 3 + 2] = nat[side][p * 3];
            }
            rc = image_save(path, VIS_W, VIS_H, 3, rgb);
            free(rgb);
        } else if (i < 4) {
            rc = image_save(path, IR_W, IR_H, 1, ir[side]);
        } else {
            rc = image_save(path, UV_W, UV_H, 1, uv[side]);
        }
        written += rc == 0;
    }
    return written;
}

/* ---- service and test ---- */
/* Rows 0-2: blue, green, red along the front's middle row; 3-5 the same for the back. */
int M500_UpdateFT(uint8_t *ft)
{
    for (int r = 0; r < 6; r++) {
        const uint8_t *row = nat[r / 3] + (size_t)(VIS_H / 2) * VIS_W * 3;
        for (int i = 0; i < FT_SAMPLES; i++) {
            ft[r * FT_SAMPLES + i] = row[(i * VIS_W / FT_SAMPLES) * 3 + r % 3];
        }
    }
    return 1;
}

/* The focus field is 200 rows across the card in 10 vertical strips; the focus line of strip arg
 * (side sub) holds each row's average over the strip. */
int M500_GetFocusImg(uint8_t sub, uint8_t arg)
{
    const uint8_t *img = luma[sub & 1];
    int strip = arg % FOCUS_STRIPS, x0 = strip * VIS_W / FOCUS_STRIPS, x1 = (strip + 1) * VIS_W / FOCUS_STRIPS;
    for (int r = 0; r < FOCUS_ROWS; r++) {
        const uint8_t *row = img + (size_t)(r * VIS_H / FOCUS_ROWS) * VIS_W;
        long sum = 0;
        for (int x = x0; x < x1; x++) {
            sum += row[x];
        }
        focus_line[r] = (uint8_t)(sum / (x1 - x0));
    }
    return 1;
}

int M500_GetFocImgAry(uint8_t *dst) { memcpy(dst, focus_line, FOCUS_ROWS); return 1; }

/* Jitter of the card's left edge: low 16 bits between neighbouring rows, high 16 bits over five. */
int M500_JitterTest(void)
{
    int edge_at[VIS_H], j1 = 0, j5 = 0;
    for (int y = 0; y < VIS_H; y++) {
        const uint8_t *row = luma[0] + (size_t)y * VIS_W;
        int x = 0;
        while (x < VIS_W && row[x] < 32) x++;
        edge_at[y] = x;
    }
    for (int y = 5; y < VIS_H; y++) {
        j1 = abs(edge_at[y] - edge_at[y - 1]) > j1 ? abs(edge_at[y] - edge_at[y - 1]) : j1;
        j5 = abs(edge_at[y] - edge_at[y - 5]) > j5 ? abs(edge_at[y] - edge_at[y - 5]) : j5;
    }
    return (j5 << 16) | (j1 & 0xffff);
}

/* Moves a test pattern of len bytes through a loop-back buffer and compares it; (0, 0) ends the
 * test. */
int M500_UsbTest(int packet, int len)
{
    if (len <= 0) {
        return 0;
    }
    uint8_t *out = malloc(len), *back = malloc(len);
    for (int i = 0; i < len; i++) {
        out[i] = (uint8_t)(packet + i);
    }
    memcpy(back, out, len);
    int rc = memcmp(out, back, len) == 0 ? 0 : -1;
    free(out);
    free(back);
    return rc;
}

/* Motor and sensor test: reports the sensor word a feed would show now. */
int M500_MechTest(uint8_t sub, int a1, int a2)
{
    mlog("%smech test %d", "", sub * 1000000 + a1 * 1000 + a2);
    return doc_count(ENV_DIR) > 0 ? 0x01 : 0;
}

void M500_SetLEDs(uint8_t first, uint8_t second, uint8_t reverse) { mlog("%sLEDs %d", "", first << 16 | second << 8 | reverse); }
void M500_DebugLEDs(uint8_t led, uint8_t on) { mlog("%sdebug LED %d", "", led << 8 | on); }
void M500_UserLED(int led) { mlog("%suser LED %d", "", led); }
void M500_UserBeep(uint8_t beep) { mlog("%sbeep %d", "", beep); }
void M500_GuiLedAging(int val) { mlog("%sLED aging %d", "", val); }
void M500_LabJack(int ch, int state) { mlog("%sLabJack %d", "", ch << 8 | state); }

/* Reads barcodes from the caller's pixels (bpp 3: BGR, 1: grey); returns how many were found. */
int M500_ReParseBC(const uint8_t *scan0, int h, int w, int bpp)
{
    int stride = (w * bpp + 3) & ~3;
    uint8_t *grey = malloc((size_t)w * h);
    for (int y = 0; y < h; y++) {
        for (int x = 0; x < w; x++) {
            const uint8_t *p = scan0 + (size_t)y * stride + x * bpp;
            grey[(size_t)y * w + x] = bpp == 3 ? (uint8_t)((p[0] * 29 + p[1] * 150 + p[2] * 77) >> 8) : p[0];
        }
    }
    pthread_mutex_lock(&lock);
    clear_bc();
    int n = read_barcodes(grey, w, h, w);
    has_bc = n > 0;
    pthread_mutex_unlock(&lock);
    free(grey);
    return n;
}
