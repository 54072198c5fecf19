using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

internal interface IBelmezaCaptureEngine
{
    bool IsReady { get; }
    string? RuntimeDirectory { get; }
    bool Initialize();
    void Shutdown();
    /// <summary>
    /// mode defaults to NewDocument when not given, and the onArmed callback is optional.
    /// </summary>
    BelmezaCaptureResult CaptureVisIr(TimeSpan timeout, CancellationToken ct, BelmezaCaptureMode mode = BelmezaCaptureMode.NewDocument, Action? onArmed = null);
    void Dispose();
}
