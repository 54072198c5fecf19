using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Core.Scoring;

public sealed class TemplateFraudCheck : IFraudCheck
{
    private readonly TemplateSyncService _templateSync;

    public string Name => "TemplateFraudCheck";

    public TemplateFraudCheck(TemplateSyncService templateSync)
    {
        _templateSync = templateSync;
    }

    public Task<FraudCheckResult> EvaluateAsync(FraudCheckContext context, CancellationToken ct)
    {
        if (context.Captured.IsHandheldOnly)
        {
            return Task.FromResult(FraudCheckResult.NotApplicable);
        }

        // With no synced templates the check is not applicable, so it does not report a score of
        // 0.
        var templates = _templateSync.Templates;
        if (templates.Count == 0)
        {
            return Task.FromResult(FraudCheckResult.NotApplicable);
        }

        float bestScore = 0f;
        foreach (var template in templates)
        {
            ct.ThrowIfCancellationRequested();
            var score = MatchTemplate(context, template);
            if (score > bestScore)
            {
                bestScore = score;
            }
        }

        // The fraud score is the best match percentage over all templates. The weight is fixed and
        // does not come from options.
        return Task.FromResult(new FraudCheckResult(bestScore, 0.25f, IsApplicable: true, IsDemoCardSentinel: false));
    }

    /// <summary>
    /// Template Data is a pipe-delimited list of "TYPE:VALUE" signals. The score is the
    /// percentage of supplied signals that match. Supported types:
    ///   BARCODE_PREFIX — captured raw barcode data starts with VALUE (case-insensitive)
    ///   JURISDICTION   — resolved jurisdiction code equals VALUE (case-insensitive)
    ///   OCR_CONTAINS   — best OCR text contains VALUE (case-insensitive)
    ///   ID_PREFIX      — parsed barcode IdNumber starts with VALUE (case-insensitive)
    /// Unknown types are treated as no-match. Templates with empty/null Data return 0.
    /// </summary>
    internal static float MatchTemplate(FraudCheckContext context, FraudTemplate template)
    {
        if (string.IsNullOrEmpty(template.Data))
        {
            return 0f;
        }

        // Empty and whitespace-only segments are dropped, so "A:1||" counts as one signal. A Data
        // string made only of pipes returns 0 below.
        var signals = template.Data.SplitTrimmed('|');
        var matchCount = 0f;
        var totalSignals = 0f;

        foreach (var signal in signals)
        {
            totalSignals++;
            if (IsSignalMatch(context, signal))
            {
                matchCount++;
            }
        }

        if (totalSignals == 0)
        {
            return 0f;
        }

        return (matchCount / totalSignals) * 100f;
    }

    private static bool IsSignalMatch(FraudCheckContext context, string signal)
    {
        // Only the first ':' splits type from value, so a value may itself contain colons. Types
        // are case-insensitive, and the value is used exactly as written.
        var separatorIndex = signal.IndexOf(':');
        if (separatorIndex < 0)
        {
            return false;
        }

        var type = signal[..separatorIndex].ToUpperInvariant();
        var value = signal[(separatorIndex + 1)..];

        return type switch
        {
            "BARCODE_PREFIX" => context.Captured.RawBarcodeData?.StartsWith(value, StringComparison.OrdinalIgnoreCase) == true,
            "JURISDICTION" => string.Equals(context.Jurisdiction?.Code, value, StringComparison.OrdinalIgnoreCase),
            "OCR_CONTAINS" => context.BestOcr is not null
                && context.BestOcr.HasText
                && context.BestOcr.Text.Contains(value, StringComparison.OrdinalIgnoreCase),
            "ID_PREFIX" => context.BarcodeData?.IdNumber?.StartsWith(value, StringComparison.OrdinalIgnoreCase) == true,
            _ => false,
        };
    }
}
