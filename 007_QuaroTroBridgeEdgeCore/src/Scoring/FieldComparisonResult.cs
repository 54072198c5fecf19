namespace QuaroTro.Bridge.Edge.Core.Scoring;

/// <summary>
/// Result of comparing all printed fields vs the barcode-decoded payload.
/// </summary>
public sealed record FieldComparisonResult(
    IReadOnlyList<FieldMatch> Fields,
    int MatchCount,
    int MismatchCount,
    int FormatDiffCount,
    int UnavailableCount,
    bool HasHardFail,
    IReadOnlyList<string> HardFailReasons)
{
    /// <summary>
    /// Shared zero-result instance with empty lists and no hard fail, for use when no fields were
    /// compared.
    /// </summary>
    public static readonly FieldComparisonResult Empty = new(
        Fields: Array.Empty<FieldMatch>(),
        MatchCount: 0, MismatchCount: 0, FormatDiffCount: 0, UnavailableCount: 0,
        HasHardFail: false, HardFailReasons: Array.Empty<string>());
}
