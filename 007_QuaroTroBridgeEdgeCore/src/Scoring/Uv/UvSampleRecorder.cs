using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Core.Scoring.Uv;

/// <summary>
/// Bridges an edge host's UV scanner outcome into the telemetry buffer and the
/// baseline tracker. Call once per scan after the scanner has decided whether a
/// UV sample was present.
/// </summary>
public sealed class UvSampleRecorder : IUvSampleRecorder
{
    private readonly IUvTelemetrySink _buffer;
    private readonly UvBaselineTracker _tracker;
    private readonly TimeProvider _clock;
    private readonly ILogger<UvSampleRecorder> _logger;

    public UvSampleRecorder(
        IUvTelemetrySink buffer,
        UvBaselineTracker tracker,
        ILogger<UvSampleRecorder> logger,
        TimeProvider? clock = null)
    {
        _buffer = buffer;
        _tracker = tracker;
        _logger = logger;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Record a single scan outcome. <paramref name="uvPresent"/> must reflect
    /// the scanner's own availability + verdict decision; passing
    /// <c>measurement == null</c> with <paramref name="uvPresent"/>
    /// <c>true</c> is allowed and produces a zero-analysis sample.
    /// <paramref name="jurisdictionCode"/> may be empty.
    /// </summary>
    public void Record(
        ScannerFamily family,
        string jurisdictionCode,
        int visBytes,
        int uvBytes,
        bool uvPresent,
        string? liveVerdict = null,
        UvZoneMeasurement? measurement = null)
    {
        // Every scan is buffered for telemetry, including those without UV or analysis. Missing
        // measurement values become 0, and ZoneAnalysisPresent distinguishes a real 0 from an
        // absent analysis.
        var sample = new UvTelemetrySample
        {
            Jurisdiction = jurisdictionCode,
            ScannerFamily = family.ToString(),
            UvPresent = uvPresent,
            UvBytes = uvBytes,
            VisBytes = visBytes,
            PeakZone = measurement?.PeakZoneMean ?? 0d,
            NoiseFloor = measurement?.NoiseFloorZoneMean ?? 0d,
            UvMean = measurement?.Mean ?? 0d,
            StdDev = measurement?.StdDev ?? 0d,
            BrightPixelPct = measurement?.BrightPixelPercent ?? 0d,
            ZonesWithContent = measurement?.ZonesWithContent ?? 0,
            ZoneMeans = measurement?.ZoneMeans,
            ZoneAnalysisPresent = measurement is not null,
            BaselineDowngrade = measurement?.BaselineDowngrade ?? false,
            LiveVerdict = liveVerdict,
            RecordedAtUtc = UvTelemetryBuffer.FormatTimestamp(_clock.GetUtcNow().UtcDateTime)
        };

        try
        {
            // A failure to buffer is only logged. The baseline step below still runs, and the scan
            // itself never fails because of telemetry.
            _buffer.Add(sample);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to buffer UV telemetry sample");
        }

        // Only scans with UV present, an actual measurement and a jurisdiction feed the baseline.
        // The telemetry-only cases above stay out of the medians.
        if (uvPresent && measurement is not null && !string.IsNullOrWhiteSpace(jurisdictionCode))
        {
            try
            {
                // The peak and noise floor are passed in the tracker's order: noise floor first,
                // then peak.
                _tracker.AccumulateSample(jurisdictionCode, measurement.NoiseFloorZoneMean, measurement.PeakZoneMean);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to accumulate UV baseline sample for {Jurisdiction}", jurisdictionCode);
            }
        }
    }
}
