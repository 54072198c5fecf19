using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

public interface IScannerResetService
{
    void Dispose();
    /// <summary>
    /// Resets every scanner and reports one combined outcome; the reset can be cancelled.
    /// </summary>
    Task<ScannerResetOutcome> ResetAllAsync(CancellationToken ct);
}
