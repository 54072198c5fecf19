namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Arguments for an <see cref="ICardScanService.InstructionIssued"/> event: a
/// single operator instruction ready to display on the overlay.
/// </summary>
public sealed class ScanInstructionEventArgs : EventArgs
{
    /// <summary>How urgently the operator must act.</summary>
    public required ScanInstructionKind Kind { get; init; }

    /// <summary>The display text.</summary>
    public required string DisplayText { get; init; }

    /// <summary>True when the event carries advisory (non-actionable) text.</summary>
    public bool IsAdvisory { get; init; }
}
