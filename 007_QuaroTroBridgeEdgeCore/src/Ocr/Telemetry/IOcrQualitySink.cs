using System.Globalization;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Cloud.ML;
using QuaroTro.Bridge.Edge.Core.Storage;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Ocr.Telemetry;

/// <summary>
/// Receives OCR quality samples one at a time.
/// </summary>
public interface IOcrQualitySink
{
    void Add(OcrQualitySample sample);
}
