using System;
using System.Threading;
using System.Threading.Tasks;
using QuaroTro.Bridge.Edge.Core.Identity;

namespace QuaroTro.Bridge.Edge.Core.Scoring;

/// <summary>
/// Demo-card fraud-check bypass implementation.
/// Recognises the canonical demo licence (license normalized to <c>QUAROTRO</c>) and
/// returns a single <see cref="FraudCheckResult.IsDemoCardSentinel"/> result with
/// score 100 / weight 1.
/// </summary>
/// <remarks>
/// Detection predicates (either one is sufficient): the barcode IdNumber normalizes to
/// <see cref="DemoLicenseNumberNormalized"/>, or the raw barcode data contains
/// <see cref="DemoRawAamvaToken"/>.
/// </remarks>
public sealed partial class DemoCardFraudCheck : IFraudCheck
{
    /// <summary>
    /// Score emitted by the sentinel result - 100 = maximum trust.
    /// </summary>
    internal const float SentinelScore = 100f;

    /// <summary>
    /// Weight emitted by the sentinel result.
    /// </summary>
    internal const float SentinelWeight = 1f;

    /// <summary>
    /// Canonical demo IdNumber (normalized). Matched against
    /// <see cref="ExtractedBarcodeData.IdNumber"/> after normalization.
    /// </summary>
    internal const string DemoLicenseNumberNormalized = "QUAROTRO";

    /// <summary>
    /// Structural-marker token that only the demo AAMVA PDF417 body carries.
    /// </summary>
    internal const string DemoRawAamvaToken = "DAQID" + "-ENFORCER";

    /// <summary>
    /// Returns the stable display name for this fraud check implementation.
    /// </summary>
    public string Name => "DemoCard";

    /// <summary>
    /// Evaluates whether the current capture is the recognised demo card.
    /// </summary>
    /// <param name="context">The captured session, barcode payload, OCR output, and jurisdiction context.</param>
    /// <param name="ct">Cancellation token for the asynchronous operation.</param>
    /// <returns>
    /// Sentinel result (100 / 1) when the capture is recognised as the demo card.
    /// All other candidates return <see cref="FraudCheckResult.NotApplicable"/>.
    /// </returns>
    public Task<FraudCheckResult> EvaluateAsync(FraudCheckContext context, CancellationToken ct)
    {
        if (IsDemoCard(context.BarcodeData, context.Captured.RawBarcodeData))
        {
            return Task.FromResult(new FraudCheckResult(SentinelScore, SentinelWeight, IsApplicable: true, IsDemoCardSentinel: true));
        }

        // This is one shared instance with weight 0 and the sentinel flag unset.
        return Task.FromResult(FraudCheckResult.NotApplicable);
    }

    /// <summary>
    /// Any single predicate is enough, so their order changes nothing about the result.
    /// </summary>
    internal static bool IsDemoCard(ExtractedBarcodeData? barcode, string? rawBarcodeData)
    {
        if (barcode is not null)
        {
            // The comparison is ordinal and case-sensitive, so any case folding has to come from
            // NormalizeLicenseNumber.
            if (string.Equals(NormalizeLicenseNumber(barcode.IdNumber), DemoLicenseNumberNormalized, StringComparison.Ordinal))
            {
                return true;
            }

            if (ContainsDemoToken(barcode.RawData))
            {
                return true;
            }
        }

        // The session's own raw data is checked even when the barcode did not parse or its
        // IdNumber did not match, so an unparsed capture can still be recognised.
        if (ContainsDemoToken(rawBarcodeData))
        {
            return true;
        }

        return false;
    }

    private static bool ContainsDemoToken(string? raw)
    {
        // Null or empty raw data never counts as the demo card.
        if (string.IsNullOrEmpty(raw))
        {
            return false;
        }

        // Unlike the IdNumber test, the token match ignores case and may sit anywhere in the
        // payload.
        return raw.Contains(DemoRawAamvaToken, StringComparison.OrdinalIgnoreCase);
    }
}
