namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// The operator's call on a scan, recorded for ML feedback.
/// </summary>
public enum OperatorVerdict
{
    Accept,
    Reject,
    Fraud,
    RealNotFraud,
}
