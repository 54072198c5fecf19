// Barcode reading for the scanner stand-ins, handed to Debian's zxing-cpp; see common.h.
#define ZX_USE_UTF8
#include <ZXing/ReadBarcode.h>
#include <cstring>
extern "C" {
#include "common.h"
}

extern "C" int barcode_read(const unsigned char *grey, int w, int h, int stride, barcode_t *out, int max)
{
    /* Debian's zxing-cpp 1.4 aborts when it may return more than one linear result, so the 2D
     * symbols are read in one pass and the linear ones in a second, limited to one symbol. */
    ZXing::ImageView view(grey, w, h, ZXing::ImageFormat::Lum, stride);
    ZXing::DecodeHints hints;
    hints.setTryHarder(true);
    hints.setTryRotate(true);
    hints.setFormats(ZXing::BarcodeFormat::MatrixCodes);
    auto results = ZXing::ReadBarcodes(view, hints);
    hints.setFormats(ZXing::BarcodeFormat::LinearCodes);
    hints.setMaxNumberOfSymbols(1);
    auto linear = ZXing::ReadBarcodes(view, hints);
    results.insert(results.end(), linear.begin(), linear.end());
    int n = 0;
    for (const auto &r : results) {
        if (n >= max || !r.isValid()) {
            continue;
        }
        barcode_t &b = out[n++];
        const auto &bytes = r.bytes();
        b.kind = ZXing::BarcodeFormats(ZXing::BarcodeFormat::LinearCodes).testFlag(r.format()) ? 1 : 2;
        b.len = (int)std::min(bytes.size(), sizeof b.data);
        std::memcpy(b.data, bytes.data(), b.len);
        std::snprintf(b.symbol, sizeof b.symbol, "%s", ZXing::ToString(r.format()));
        b.x = ZXing::Center(r.position()).x;
        b.angle = r.orientation();
    }
    return n;
}
