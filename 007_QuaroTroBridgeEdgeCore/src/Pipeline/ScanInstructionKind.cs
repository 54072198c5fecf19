namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Prompts for the scanning operator; None means nothing to show.
/// </summary>
public enum ScanInstructionKind
{
    None,
    FlipDocument,
    Wait,
    PlaceDocument,
    TurnOver,
    Align,
    Clear,
}
