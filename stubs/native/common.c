/* Shared helpers of the scanner stand-ins; see common.h. */
#define _GNU_SOURCE
#include "common.h"
#include <dirent.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <stb/stb_image.h>
#include <stb/stb_image_write.h>

int image_load(const char *path, int ch, image_t *img)
{
    int n;
    img->px = stbi_load(path, &img->w, &img->h, &n, ch);
    img->ch = ch;
    return img->px ? 0 : -1;
}

void image_free(image_t *img)
{
    stbi_image_free(img->px);
    img->px = NULL;
}

void image_fit(const image_t *src, int w, int h, int ch, int bgr, unsigned char *dst)
{
    for (int y = 0; y < h; y++) {
        float fy = (y + 0.5f) * src->h / h - 0.5f;
        int y0 = fy < 0 ? 0 : (int)fy, y1 = y0 + 1 < src->h ? y0 + 1 : y0;
        float ay = fy - y0 < 0 ? 0 : fy - y0;
        for (int x = 0; x < w; x++) {
            float fx = (x + 0.5f) * src->w / w - 0.5f;
            int x0 = fx < 0 ? 0 : (int)fx, x1 = x0 + 1 < src->w ? x0 + 1 : x0;
            float ax = fx - x0 < 0 ? 0 : fx - x0;
            float v[3];
            for (int c = 0; c < src->ch; c++) {
                const unsigned char *p = src->px;
                float top = p[(y0 * src->w + x0) * src->ch + c] * (1 - ax) + p[(y0 * src->w + x1) * src->ch + c] * ax;
                float bot = p[(y1 * src->w + x0) * src->ch + c] * (1 - ax) + p[(y1 * src->w + x1) * src->ch + c] * ax;
                v[c] = top * (1 - ay) + bot * ay;
            }
            if (src->ch == 1) {
                v[1] = v[2] = v[0];
            }
            unsigned char *d = dst + ((size_t)y * w + x) * ch;
            if (ch == 1) {
                d[0] = (unsigned char)(src->ch == 1 ? v[0] : 0.299f * v[0] + 0.587f * v[1] + 0.114f * v[2]);
            } else {
                d[0] = (unsigned char)v[bgr ? 2 : 0];
                d[1] = (unsigned char)v[1];
                d[2] = (unsigned char)v[bgr ? 0 : 2];
            }
        }
    }
}

int image_save(const char *path, int w, int h, int ch, const unsigned char *px)
{
    const char *ext = strrchr(path, '.');
    if (ext && (!strcasecmp(ext, ".jpg") || !strcasecmp(ext, ".jpeg"))) {
        return stbi_write_jpg(path, w, h, ch, px, 90) ? 0 : -1;
    }
    if (ext && !strcasecmp(ext, ".bmp")) {
        return stbi_write_bmp(path, w, h, ch, px) ? 0 : -1;
    }
    return stbi_write_png(path, w, h, ch, px, w * ch) ? 0 : -1;
}

typedef struct { unsigned char *buf; int size, cap; } membuf_t;

static void mem_write(void *ctx, void *data, int size)
{
    membuf_t *m = ctx;
    if (m->size + size > m->cap) {
        m->cap = (m->size + size) * 2;
        m->buf = realloc(m->buf, m->cap);
    }
    memcpy(m->buf + m->size, data, size);
    m->size += size;
}

unsigned char *jpeg_encode(int w, int h, int ch, const unsigned char *px, int quality, int *size)
{
    membuf_t m = { NULL, 0, 0 };
    if (!stbi_write_jpg_to_func(mem_write, &m, w, h, ch, px, quality)) {
        free(m.buf);
        return NULL;
    }
    *size = m.size;
    return m.buf;
}

const char *input_dir(const char *env)
{
    const char *dir = getenv(env);
    return dir && *dir ? dir : NULL;
}

static int is_scanned(const char *name)
{
    size_t n = strlen(name);
    return n >= 8 && strcmp(name + n - 8, ".scanned") == 0;
}

static int doc_scan(const char *env, char *first)
{
    const char *dir = input_dir(env);
    struct dirent **list;
    int n = dir ? scandir(dir, &list, NULL, alphasort) : -1, count = 0;
    for (int i = 0; i < n; i++) {
        if (list[i]->d_type == DT_DIR && list[i]->d_name[0] != '.' && !is_scanned(list[i]->d_name)) {
            if (count++ == 0 && first) {
                snprintf(first, PATH_CAP, "%s/%s", dir, list[i]->d_name);
            }
        }
        free(list[i]);
    }
    if (n >= 0) {
        free(list);
    }
    return count;
}

int doc_next(const char *env, char *docdir) { return doc_scan(env, docdir) > 0; }

int doc_count(const char *env) { return doc_scan(env, NULL); }

void doc_take(const char *docdir)
{
    char done[PATH_CAP + 16];
    snprintf(done, sizeof done, "%s.scanned", docdir);
    rename(docdir, done);
}

int doc_file(const char *docdir, const char *stem, char *path)
{
    DIR *d = opendir(docdir);
    if (!d) {
        return 0;
    }
    size_t n = strlen(stem);
    int found = 0;
    struct dirent *e;
    while (!found && (e = readdir(d)) != NULL) {
        if (strncasecmp(e->d_name, stem, n) == 0 && e->d_name[n] == '.' && e->d_name[n + 1]) {
            snprintf(path, PATH_CAP, "%s/%s", docdir, e->d_name);
            found = 1;
        }
    }
    closedir(d);
    return found;
}

void utf16_to_utf8(const uint16_t *src, char *dst, size_t cap)
{
    size_t n = 0;
    for (; src && *src && n + 4 < cap; src++) {
        uint32_t c = *src;
        if (c >= 0xD800 && c < 0xDC00 && src[1] >= 0xDC00 && src[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++src - 0xDC00);
        }
        if (c < 0x80) {
            dst[n++] = (char)c;
        } else if (c < 0x800) {
            dst[n++] = (char)(0xC0 | c >> 6);
            dst[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            dst[n++] = (char)(0xE0 | c >> 12);
            dst[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            dst[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            dst[n++] = (char)(0xF0 | c >> 18);
            dst[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            dst[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            dst[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    if (cap) {
        dst[n] = 0;
    }
}

uint16_t *utf8_to_utf16(const char *src)
{
    size_t n = strlen(src), k = 0;
    uint16_t *out = malloc((n + 1) * 2 * sizeof *out);
    const unsigned char *s = (const unsigned char *)src;
    while (*s) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        while (more-- && (*s & 0xC0) == 0x80) {
            c = c << 6 | (*s++ & 0x3F);
        }
        if (c >= 0x10000) {
            out[k++] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
            out[k++] = (uint16_t)(0xDC00 + ((c - 0x10000) & 0x3FF));
        } else {
            out[k++] = (uint16_t)c;
        }
    }
    out[k] = 0;
    return out;
}

size_t utf16_len(const uint16_t *s)
{
    size_t n = 0;
    while (s && s[n]) {
        n++;
    }
    return n;
}

void log_line(const char *dir, const char *file, const char *fmt, ...)
{
    if (!dir || !*dir) {
        return;
    }
    char path[PATH_CAP];
    snprintf(path, sizeof path, "%s/%s", dir, file);
    FILE *f = fopen(path, "a");
    if (!f) {
        return;
    }
    time_t now = time(NULL);
    char stamp[32];
    strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
    fprintf(f, "%s ", stamp);
    va_list ap;
    va_start(ap, fmt);
    vfprintf(f, fmt, ap);
    va_end(ap);
    fputc('\n', f);
    fclose(f);
}
