namespace QuaroTro.Bridge.Edge.Core.Scoring;

/// <summary>
/// Completed is the zero value; the other members record how a check stopped.
/// </summary>
public enum FraudCheckStatus
{
    Completed,
    TimedOut,
    Cancelled,
    Faulted,
}
