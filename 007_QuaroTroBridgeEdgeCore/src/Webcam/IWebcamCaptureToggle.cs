using System;

namespace QuaroTro.Bridge.Edge.Core.Webcam;

/// <summary>
/// Manual override that decouples the in-memory camera service from the persisted
/// <c>DeviceSettings.WebcamEnabled</c> flag. When enabled, the kiosk's CameraFeed
/// can open the device on demand even though the persisted flag still says off.
/// On app exit / restart this is always cleared (must be flipped on each session).
///
/// <para>
/// Pattern: <c>CameraSettingsViewModel.ToggleWebcamCommand</c> (and the "Test and Save"
/// commit path) call <see cref="SetEnabled"/>; UI-thread subscribers (the WPF
/// CameraFeed control) listen on <see cref="EnabledChanged"/> to open / close the
/// preview. The toggle is intentionally in-memory only — there is no persistence
/// implementation, satisfying the "always defaults to off on next run" requirement
/// without needing to disable persistent storage wholesale.
/// </para>
/// </summary>
public interface IWebcamCaptureToggle
{
    /// <summary>Current state. Defaults to <c>false</c> on app construction.</summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Fires synchronously inside <see cref="SetEnabled"/> only when the value
    /// actually changes (idempotent calls are no-ops). Subscribers should marshal
    /// to the UI thread themselves if they touch dependency properties.
    /// </summary>
    event EventHandler<bool>? EnabledChanged;

    /// <summary>
    /// Sets the manual override. No-op when the new value matches the current state
    /// (so subscribers doing expensive reopen work don't get spurious notifications).
    /// </summary>
    void SetEnabled(bool enabled);
}
