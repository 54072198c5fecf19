namespace QuaroTro.Bridge.Edge.Core.Security;

/// <summary>
/// "Remember my PIN" window shared by the PIN-gated screens: after one verified PIN with
/// remember ticked, the gates are skipped until the window ends.
/// </summary>
public interface IAdminPinBypass
{
    bool IsActive();

    /// <summary>Opens (or restarts) the window from now.</summary>
    void Grant();
}
