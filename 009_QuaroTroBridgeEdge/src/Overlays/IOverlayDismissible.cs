namespace QuaroTro.Bridge.Edge.Overlays;

/// <summary>An overlay the shell may close from a click on its backdrop.</summary>
public interface IOverlayDismissible
{
    /// <summary>True when a backdrop click may close the overlay.</summary>
    bool AllowBackdropDismiss { get; }

    /// <summary>Completes a pending result as cancelled, before the shell removes the overlay.</summary>
    void CancelPendingResult();
}
