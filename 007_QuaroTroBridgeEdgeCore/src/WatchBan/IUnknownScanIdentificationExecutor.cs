using System.Threading;
using System.Threading.Tasks;
using QuaroTro.Bridge.Edge.Core.Pipeline;

namespace QuaroTro.Bridge.Edge.Core.WatchBan;

/// <summary>
/// Drives a scan initiated from an Unknown
/// Scan Lookup [Search] tile through the standard online scan pipeline with
/// <see cref="ScanSession.UnknownScanIdentification"/> = true.
///
/// <para>
/// Reuses the <c>VerifyAsync</c> path with metadata-only override:
/// <list type="bullet">
///   <item><description>Spoof-gate, decode, ban/watch check, and upload all run unchanged.</description></item>
///   <item><description>PreLoad opens against the typed identity (full name + DOB + ID) so picture-only customers vanish from Unknown lists.</description></item>
///   <item><description>Step 2 captures full OCR metadata (no early-break) so the cloud's PreLoad upgrade fires.</description></item>
/// </list>
/// </para>
///
/// <para>
/// This service is intentionally separate from
/// <see cref="IPrAlertScanExecutor"/> — Unknown Scan Lookup needs the full OCR
/// extraction while PR Alert deliberately skips it.
/// </para>
/// </summary>
public interface IUnknownScanIdentificationExecutor
{
    /// <summary>
    /// webcamJpeg is nullable, so a lookup can run with no webcam capture.
    /// </summary>
    Task<ScanSession> ExecuteAsync(
        WatchBanEntry entry,
        byte[]? webcamJpeg,
        CancellationToken ct);
}
