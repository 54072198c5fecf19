using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Ocr;

namespace QuaroTro.Bridge.Edge.Core.Health;

/// <summary>
/// Reports whether the RapidOCR PP-OCRv5 engine came up. RapidOCR is the
/// primary OCR stage of the Windows pipeline, so a dead engine silently
/// collapses the corroborated rate toward the Tesseract floor and is a field
/// condition, not a log line. The check therefore lets <c>GET /state</c> and
/// the native shell's connection panel say so.
/// </summary>
public sealed class RapidOcrHealthCheck : IHealthCheck
{
    private readonly RapidOcrService _engine;
    private readonly RapidOcrOptions _options;

    /// <summary>Initializes the check.</summary>
    public RapidOcrHealthCheck(RapidOcrService engine, RapidOcrOptions options)
    {
        _engine = engine;
        _options = options;
    }

    /// <inheritdoc />
    public string Name => "OCR Engine";

    /// <inheritdoc />
    public HealthCheckResult Check() => Map(
        _options.Enabled,
        _engine.InitializationAttempted,
        _engine.InitializationFailed);

    /// <summary>
    /// Pure state mapping, exposed for testing. Split from <see cref="Check"/>
    /// so the states are decidable without constructing native inference
    /// machinery.
    /// </summary>
    internal static HealthCheckResult Map(bool enabled, bool attempted, bool failed)
    {
        // Order matters: disabled is reported before failure, since a disabled engine never
        // initialises.
        if (!enabled)
        {
            return HealthCheckResult.Degraded(
                "RapidOCR is disabled by configuration, so OCR runs on "
                + "Tesseract alone. That configuration recovers measurably "
                + "fewer barcode-corroborated fields (see "
                + "docs/OcrWindowsRetirementGate.md). Set RapidOcr:Enabled to "
                + "true to restore it.");
        }

        // Failure outranks the pending state, so a failed engine reports Unhealthy whatever the
        // attempted flag says.
        if (failed)
        {
            return HealthCheckResult.Unhealthy(
                "RapidOCR failed to initialise and is contributing nothing to "
                + "any scan. OCR is running on Tesseract alone, which recovers "
                + "measurably fewer barcode-corroborated fields, so printed-"
                + "text corroboration of the barcode is degraded on every scan "
                + "until this is fixed. Check that models/v5 is present beside "
                + "the executable and reinstall the bridge to restore it.");
        }

        // Enabled and not yet attempted is Healthy, because warm-up has simply not run.
        if (!attempted)
        {
            return HealthCheckResult.Healthy("RapidOCR enabled; warm-up pending");
        }

        return HealthCheckResult.Healthy("RapidOCR loaded and serving scans");
    }
}
