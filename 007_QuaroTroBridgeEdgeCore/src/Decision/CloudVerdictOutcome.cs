namespace QuaroTro.Bridge.Edge.Core.Decision;

/// <summary>
/// Verified is the zero value, so a default outcome reads as Verified.
/// </summary>
public enum CloudVerdictOutcome
{
    Verified,
    Mismatch,
}
