using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Core.Scoring;

/// <summary>
/// Fires when a scanner family that produces dual VIS+IR imaging (M500,
/// Norvevo) provided no usable IR image.
///
/// Graceful degradation: NotApplicable when VIS data wasn't delivered either
/// (nothing to corroborate against) or when the scanner
/// isn't one of the dual-channel families.
/// </summary>
public sealed class IrChannelPresenceCheck : IFraudCheck
{
    private readonly IOptions<ScannerOptions> _scannerOptions;

    public IrChannelPresenceCheck(IOptions<ScannerOptions> scannerOptions)
    {
        _scannerOptions = scannerOptions;
    }

    public string Name => "IrChannelPresence";

    public Task<FraudCheckResult> EvaluateAsync(FraudCheckContext context, CancellationToken ct)
    {
        var family = context.Captured.ScannerFamily;
        if (family != ScannerFamily.M500 && family != ScannerFamily.Norvevo)
            return Task.FromResult(FraudCheckResult.NotApplicable);

        // Takes the larger of front and back, so one side alone is enough; a null image counts as
        // zero bytes.
        var visSize = Math.Max(context.Captured.VisFrontImage?.Length ?? 0, context.Captured.VisBackImage?.Length ?? 0);
        // Under 1024 bytes of visible imaging means nothing to corroborate, so the check stays out
        // of scoring.
        if (visSize < 1024)
            return Task.FromResult(FraudCheckResult.NotApplicable);

        var irSize = Math.Max(context.Captured.IrFrontImage?.Length ?? 0, context.Captured.IrBackImage?.Length ?? 0);
        // For example, a 900-byte infrared image on both sides scores 70; any side of 1024 bytes
        // or more scores 0.
        var score = irSize < 1024
            ? 70f
            : 0f;

        // Negative configured weights are clamped to zero.
        var weight = MathF.Max(0f, _scannerOptions.Value.FlatbedChannelPresenceWeight);
        return Task.FromResult(new FraudCheckResult(score, weight, true));
    }
}
