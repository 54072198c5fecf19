using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
/// Controls how the M500 OCR fallback allocates its wall-clock budget between the two
/// illumination channels.
/// </summary>
public sealed class OcrCandidateOptions
{
    public const string SectionName = "OcrCandidates";

    /// <summary>
    /// Public constant so other code can refer to the IR default without binding options.
    /// </summary>
    public const int DefaultIrCandidateBudgetMs = 1100;

    /// <summary>
    /// Wall-clock budget for the IR candidate chain, in milliseconds.
    /// </summary>
    public int IrCandidateBudgetMs { get; set; } = DefaultIrCandidateBudgetMs;

    /// <summary>
    /// Wall-clock budget for the UV candidate chain, in milliseconds. Budget checks run between
    /// candidates and never interrupt one already in flight.
    /// </summary>
    public int UvCandidateBudgetMs { get; set; } = 500;

    /// <summary>
    /// Reader families for which the UV channel does not exist, so the chain is clamped to
    /// IR-only. Defaults to empty: nothing is clamped.
    /// </summary>
    public ScannerFamily[] UvDisabledFamilies { get; set; } = [];

    /// <summary>
    /// Linear scan over a small array; an empty array means UV is allowed for every family.
    /// </summary>
    public bool AllowsUvFor(ScannerFamily family) => Array.IndexOf(UvDisabledFamilies, family) < 0;
}
