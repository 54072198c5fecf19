using System.Text.Json;
using System.Threading.Channels;
using RapidOcrNet;
using SkiaSharp;
using Tesseract;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace QuaroTro.Bridge.Edge.Core.Scanning
{
    /// <summary>
    /// Carries the result of a single Belmeza scanner capture cycle.
    /// </summary>
    /// <param name="Status">Classification of the capture outcome.</param>
    /// <param name="VisJpeg">Encoded JPEG bytes of the visible-light side, or <c>null</c>.</param>
    /// <param name="IrJpeg">Encoded JPEG bytes of the IR side, or <c>null</c>.</param>
    internal readonly record struct BelmezaCaptureResult(
        BelmezaCaptureStatus Status,
        byte[]? VisJpeg,
        byte[]? IrJpeg);
}
