namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
/// Tunes the M500 bottom-strip MRZ recovery candidate chain.
/// </summary>
public sealed class MrzRecoveryOptions
{
    /// <summary>
    /// Binding section for the bottom-strip MRZ recovery tuning.
    /// </summary>
    public const string SectionName = "MrzRecovery";

    /// <summary>
    /// Master switch for the bottom-strip recovery candidates on the M500 decode path.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Enables the early no-barcode stage: when the reader already exposes a bottom-strip MRZ
    /// buffer immediately after a timed-out native dwell, decode it before spending the remainder
    /// of the native OCR budget.
    /// </summary>
    public bool EarlyOverlapEnabled { get; set; } = true;

    /// <summary>
    /// When true and the early overlap stage misses, the later IR request is skipped. Independent of
    /// <see cref="EarlyOverlapEnabled" />.
    /// </summary>
    public bool SkipRedundantIrAfterEarlyMiss { get; set; } = true;

    /// <summary>
    /// Nearest-neighbour resample target width in pixels for the strip buffer.
    /// </summary>
    public int UpscaleWidth { get; set; } = 1000;

    /// <summary>Fraction of the raw frame height below which a detected MRZ is treated as the strip buffer.</summary>
    public float BottomBandFraction { get; set; } = 0.45f;

    /// <summary>
    /// Wall-clock budget for the whole bottom-strip OCR fallback chain, in milliseconds. Checked
    /// between candidates, so the worst case is a bounded overshoot of roughly one candidate's
    /// <see cref="PerCandidateBudgetMs" />.
    /// </summary>
    public int TotalBudgetMs { get; set; } = 8000;

    /// <summary>
    /// Wall-clock threshold above which an individual OCR candidate emits a Warning log.
    /// </summary>
    public int WarnAboveMs { get; set; } = 2500;

    /// <summary>
    /// Budget for each individual OCR candidate, in milliseconds. A candidate that finishes over its
    /// budget has its result discarded and the chain moves on.
    /// </summary>
    public int PerCandidateBudgetMs { get; set; } = 500;
}
