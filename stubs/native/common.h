/*
 * Shared helpers of the scanner stand-ins (M500dll, LibWebFXScan, AviScanApi, CameraApi,
 * AviScanProcess): image files in and out (Debian's stb), the input folder that plays the part of
 * the document or card in the device, and UTF-16 strings as the Windows DLLs take them.
 */
#ifndef STANDIN_COMMON_H
#define STANDIN_COMMON_H
#include <stddef.h>
#include <stdint.h>

#define PATH_CAP 4096

typedef struct {
    int w, h, ch;       /* ch: 1 grey, 3 RGB */
    unsigned char *px;  /* rows top-down, w * ch bytes each */
} image_t;

/* Loads any format stb reads (JPEG, PNG, BMP, GIF, TGA, PNM) as ch channels. 0 on success. */
int image_load(const char *path, int ch, image_t *img);
void image_free(image_t *img);
/* Scales src to w x h (bilinear) into dst with ch channels; bgr swaps red and blue. */
void image_fit(const image_t *src, int w, int h, int ch, int bgr, unsigned char *dst);
/* Writes PNG, JPEG (quality 90) or BMP by the path's extension. 0 on success. */
int image_save(const char *path, int w, int h, int ch, const unsigned char *px);
/* Encodes JPEG into a malloc'd buffer; returns it and its size. */
unsigned char *jpeg_encode(int w, int h, int ch, const unsigned char *px, int quality, int *size);

/*
 * The input folder named by an environment variable holds one subfolder per document (or card);
 * they are fed in name order. A document that has been fed through gets ".scanned" appended to
 * its folder name. Each image in a document folder is named by side and channel: front.*,
 * back.*, ir_front.*, ir_back.*, uv_front.*, uv_back.* (any format image_load reads).
 */
const char *input_dir(const char *env);
/* Copies the first document not yet fed into docdir; 0 when there is none. */
int doc_next(const char *env, char *docdir);
/* Marks the document as fed through. */
void doc_take(const char *docdir);
/* Finds <docdir>/<stem>.<any extension>; 0 when absent. */
int doc_file(const char *docdir, const char *stem, char *path);
/* Counts the documents not yet fed. */
int doc_count(const char *env);

/* UTF-16 (as Windows wchar_t) to and from UTF-8. */
void utf16_to_utf8(const uint16_t *src, char *dst, size_t cap);
uint16_t *utf8_to_utf16(const char *src); /* malloc'd */
size_t utf16_len(const uint16_t *s);

/* Appends a time-stamped line to <dir>/<file> (dir NULL or empty: no log). */
void log_line(const char *dir, const char *file, const char *fmt, ...);

/* Barcodes found in a grey image (barcode.cpp, zxing-cpp). kind: 1 linear, 2 two-dimensional;
 * symbol: the format name; x: centre column; angle: orientation in degrees. Returns the count. */
typedef struct {
    int kind, len, x, angle;
    char symbol[24];
    unsigned char data[3100];
} barcode_t;
int barcode_read(const unsigned char *grey, int w, int h, int stride, barcode_t *out, int max);
#endif
