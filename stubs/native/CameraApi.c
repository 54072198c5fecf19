/*
 * Stand-in for CameraApi.dll, the picture-taking half of the document camera's SDK (called by 007's
 * DefaultAviScanCaptureEngine). There is no camera here: a capture takes the document lying on the
 * platen, the first subfolder of WEBFX_INPUT_DIR (layout in common.h): front.* is the visible
 * picture and ir_front.* the infrared one (the visible picture's grey levels when absent), each
 * encoded as JPEG (quality from CameraApi.ini "Quality=", default 90).
 *
 * The capture engine reads the camera object through the pointer at offset 0x52698 of this
 * module (linked there, see Makefile): visible and infrared JPEG pointers at 0x36B8 and 0x36C0,
 * their sizes at 0xEE8 and 0xEEC, the stream flag at 0x2B28 and the channel mask at 0x3682.
 */
#include "common.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ENV_DIR "WEBFX_INPUT_DIR"
#define OFF_BUF0 0x36B8
#define OFF_BUF1 0x36C0
#define OFF_SIZE0 0xEE8
#define OFF_SIZE1 0xEEC
#define OFF_STREAM 0x2B28
#define OFF_MASK 0x3682

static unsigned char camera_object[0x4000] __attribute__((aligned(16)));
__attribute__((section(".camera_singleton"), used)) void *camera_singleton = camera_object;
static unsigned char *jpeg[2];
static int quality = 90;
static void *registered_window;

#define FIELD(type, off) (*(type *)(camera_object + (off)))

int CameraApi_GetInfoFromIni(void)
{
    char line[256];
    FILE *f = fopen("CameraApi.ini", "r");
    if (!f) {
        return 0;
    }
    while (fgets(line, sizeof line, f)) {
        if (!strncmp(line, "Quality=", 8) && atoi(line + 8) > 0 && atoi(line + 8) <= 100) {
            quality = atoi(line + 8);
        }
    }
    fclose(f);
    return 1;
}

/* Mode 1 selects the visible and infrared channels. */
int CameraApi_SetParam(unsigned short mode)
{
    FIELD(uint16_t, OFF_MASK) = mode == 1 ? 0x03 : 0x01;
    return 1;
}

static void publish(int channel, const image_t *img)
{
    int size = 0;
    unsigned char *data = jpeg_encode(img->w, img->h, img->ch, img->px, quality, &size);
    free(jpeg[channel]);
    jpeg[channel] = data;
    FIELD(unsigned char *, channel ? OFF_BUF1 : OFF_BUF0) = data;
    FIELD(int32_t, channel ? OFF_SIZE1 : OFF_SIZE0) = data ? size : 0;
}

int CameraApi_StartCapture(void)
{
    char doc[PATH_CAP], path[PATH_CAP];
    image_t vis, ir;
    if (!doc_next(ENV_DIR, doc) || !doc_file(doc, "front", path) || image_load(path, 3, &vis) != 0) {
        return -1;
    }
    publish(0, &vis);
    if ((FIELD(uint16_t, OFF_MASK) & 0x02) != 0) {
        if (doc_file(doc, "ir_front", path) && image_load(path, 1, &ir) == 0) {
            publish(1, &ir);
            image_free(&ir);
        } else {
            image_t grey = { vis.w, vis.h, 1, malloc((size_t)vis.w * vis.h) };
            image_fit(&vis, vis.w, vis.h, 1, 0, grey.px);
            publish(1, &grey);
            free(grey.px);
        }
    }
    image_free(&vis);
    return 0;
}

int CameraApi_Start_Stream(void)
{
    FIELD(int32_t, OFF_STREAM) = 1;
    return CameraApi_StartCapture();
}

int CameraApi_StopCapture(void)
{
    FIELD(int32_t, OFF_STREAM) = 0;
    return 0;
}

int CameraApi_Register(void *hwnd)
{
    registered_window = hwnd;
    return 0;
}

int CameraApi_Unregister(void *hwnd)
{
    if (hwnd != registered_window) {
        return -1;
    }
    registered_window = NULL;
    return 0;
}
