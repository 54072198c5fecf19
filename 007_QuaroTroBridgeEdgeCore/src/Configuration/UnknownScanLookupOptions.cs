namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
///     Settings for the unknown-card server lookup.
/// </summary>
public sealed class UnknownScanLookupOptions
{
    /// <summary>
    /// Binding section for the unknown-card lookup.
    /// </summary>
    public const string SectionName = "UnknownScanLookup";

    /// <summary>
    /// Master switch for the unknown-card server lookup. When <c>false</c> the lookup is skipped
    /// and no request is sent. Independent of <see cref="OnlyWhenListHasEntries" />.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// When <c>true</c> and the unknown-scan set has no entries, the lookup is skipped, since an
    /// empty set cannot produce a hit.
    /// </summary>
    public bool OnlyWhenListHasEntries { get; set; } = true;

}
