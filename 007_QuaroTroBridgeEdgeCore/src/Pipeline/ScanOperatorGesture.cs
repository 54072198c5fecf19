namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Operator actions during a scan: cancel, or accept a one-sided capture.
/// </summary>
public enum ScanOperatorGesture
{
    Cancel,
    ConfirmSingleSided,
}
