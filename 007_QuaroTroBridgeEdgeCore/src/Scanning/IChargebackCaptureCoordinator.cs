using QuaroTro.Bridge.Edge.Core.Webcam;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

public interface IChargebackCaptureCoordinator
{
    bool IsArmed { get; }
    Task<bool> HandleCaptureAsync(CapturedSession captured, CancellationToken ct);
    /// <summary>
    /// The reason defaults to "cancelled" when the caller does not supply one.
    /// </summary>
    void Cancel(string reason = "cancelled");
}
