/*
 * Scores M500 and Norvevo flatbed captures that have a visible image of at least 1024 bytes on
 * either side: 60 risk points when exactly one of the IR and UV channels is present, otherwise 0,
 * weighted by the configured channel-presence weight.
 */
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Scanning;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Scoring;

/// <summary>
/// Flatbed same-geometry IR/UV inference.
/// </summary>
public sealed class IrUvCrossCheck : IFraudCheck
{
    private readonly IOptions<ScannerOptions> _scannerOptions;

    public IrUvCrossCheck(IOptions<ScannerOptions> scannerOptions)
    {
        _scannerOptions = scannerOptions;
    }

    public string Name => "IrUvCrossCheck";

    public Task<FraudCheckResult> EvaluateAsync(FraudCheckContext context, CancellationToken ct)
    {
        var family = context.Captured.ScannerFamily;
        if (family is not (ScannerFamily.M500 or ScannerFamily.Norvevo))
        {
            return Task.FromResult(FraudCheckResult.NotApplicable);
        }

        // Taking the larger side means one usable face is enough, and a null image counts as 0
        // bytes.
        var visBytes = Math.Max(context.Captured.VisFrontImage?.Length ?? 0, context.Captured.VisBackImage?.Length ?? 0);
        if (visBytes < 1024)
        {
            return Task.FromResult(FraudCheckResult.NotApplicable);
        }

        var hasIr = Math.Max(context.Captured.IrFrontImage?.Length ?? 0, context.Captured.IrBackImage?.Length ?? 0) >= 1024;
        var hasUv = Math.Max(context.Captured.UvFrontImage?.Length ?? 0, context.Captured.UvBackImage?.Length ?? 0) >= 1024;
        // A negative configured weight is clamped to 0.
        var weight = MathF.Max(0, _scannerOptions.Value.FlatbedChannelPresenceWeight);
        // Both channels present or both absent score 0; for example, an IR front of 2048 bytes
        // with no UV images gives true and 60 points.
        var suspicious = hasIr ^ hasUv;
        var suspicion = suspicious ? 60f : 0f;

        return Task.FromResult(new FraudCheckResult(suspicion, weight, IsApplicable: true));
    }
}
