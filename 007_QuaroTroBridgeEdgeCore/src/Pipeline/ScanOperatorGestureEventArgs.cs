namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Arguments for an <see cref="ICardScanService.OperatorGestureDetected"/>
/// event: one operator gesture.
/// </summary>
public sealed class ScanOperatorGestureEventArgs : EventArgs
{
    /// <summary>The detected gesture.</summary>
    public required ScanOperatorGesture Gesture { get; init; }
}
