using System.Drawing;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.FaceDetection;
using QuaroTro.Bridge.Edge.Core.Ocr;
using QuaroTro.Bridge.Edge.Core.Orientation;
using QuaroTro.Bridge.Edge.Core.WatchBan;
using QuaroTro.Bridge.Edge.Core.Webcam;
using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

public interface IScanPipeline
{
    /// <summary>
    /// Runs a captured session through the pipeline stages and returns the resulting session.
    /// </summary>
    Task<ScanSession> ProcessAsync(CapturedSession captured, CancellationToken ct);
}
