namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Every way opening the cloud portal can end, PIN check outcomes included.
/// </summary>
public enum PortalOpenOutcome
{
    Aborted,
    OpenedAutoLogin,
    OpenedDashboardFallback,
    OpenedTenantRootFallback,
    PinCancelled,
    PinVerificationServiceUnavailable,
    PinRejected,
    Failed,
}
