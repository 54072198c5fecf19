namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
/// Stacked is the zero value and so the default when unset.
/// </summary>
public enum ScanResultPresentationMode
{
    Stacked,
    SingleScreenCompact,
}
