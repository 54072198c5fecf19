/*
 * Adds a channel-presence fraud signal for M500 and Norvevo flatbed captures. When either visible
 * side has an image of at least 1024 bytes, the score is 85 if neither UV side reaches 1024 bytes
 * and 0 otherwise, weighted by FlatbedChannelPresenceWeight clamped at zero. Each applicable
 * outcome is also passed to an optional recorder.
 */
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Scoring.Uv;

namespace QuaroTro.Bridge.Edge.Core.Scoring;

/// <summary>
/// Optional UV channel-presence sub-signal for flatbed scanners.
/// </summary>
/// <remarks>
/// Emits a high fraud score when visible frames are present but no UV image is available.
/// </remarks>
public sealed class UvChannelPresenceCheck : IFraudCheck
{
    private readonly IOptions<ScannerOptions> _scannerOptions;
    /// <summary>
    /// Null when the one-argument constructor is used, in which case recording is skipped.
    /// </summary>
    private readonly IUvSampleRecorder? _uvRecorder;

    public UvChannelPresenceCheck(IOptions<ScannerOptions> scannerOptions)
        : this(scannerOptions, uvRecorder: null)
    {
    }

    public UvChannelPresenceCheck(IOptions<ScannerOptions> scannerOptions, IUvSampleRecorder? uvRecorder)
    {
        _scannerOptions = scannerOptions;
        _uvRecorder = uvRecorder;
    }

    public string Name => "UvChannelPresence";

    public Task<FraudCheckResult> EvaluateAsync(FraudCheckContext context, CancellationToken ct)
    {
        var family = context.Captured.ScannerFamily;
        // Only M500 and Norvevo flatbeds are checked. Every other family is not applicable.
        if (family is not ScannerFamily.M500 and not ScannerFamily.Norvevo)
        {
            return Task.FromResult(FraudCheckResult.NotApplicable);
        }

        // Taking the larger of front and back means either visible side alone is enough to make
        // the check applicable.
        var visLength = Math.Max(
            context.Captured.VisFrontImage?.Length ?? 0,
            context.Captured.VisBackImage?.Length ?? 0);
        if (visLength < 1024)
        {
            return Task.FromResult(FraudCheckResult.NotApplicable);
        }

        var uvLength = Math.Max(
            context.Captured.UvFrontImage?.Length ?? 0,
            context.Captured.UvBackImage?.Length ?? 0);
        var weight = MathF.Max(0f, _scannerOptions.Value.FlatbedChannelPresenceWeight);
        var uvAvailable = uvLength >= 1024;
        // A UV image below 1024 bytes counts as absent: a 500-byte UV frame next to a 200 KB
        // visible frame still scores 85.
        var score = uvAvailable ? 0f : 85f;
        var outcome = uvAvailable ? "Present" : "Absent";
        _uvRecorder?.Record(family, context.Jurisdiction?.Code, visLength, uvLength, uvAvailable, outcome);
        return Task.FromResult(new FraudCheckResult(score, weight, IsApplicable: true, IsDemoCardSentinel: false));
    }
}
