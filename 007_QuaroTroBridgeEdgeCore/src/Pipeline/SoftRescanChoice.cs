namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// A choice with a single member, Rescan.
/// </summary>
public enum SoftRescanChoice
{
    Rescan,
}
