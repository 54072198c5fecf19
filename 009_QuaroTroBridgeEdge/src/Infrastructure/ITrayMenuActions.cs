using QuaroTro.Bridge.Edge.Controls;
using QuaroTro.Bridge.Edge.Views;
using QuaroTro.Bridge.Edge.Views.Settings;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>What the tray menu, the dock and the background services ask of the kiosk shell.</summary>
public interface ITrayMenuActions
{
    void BringKioskToForeground();

    void ShowShellAt(NavigationTarget target);

    void ShowAdminTab(AdminTab tab);

    void ShowSettingsAt(SettingsCategory category);

    void ShowManualCheckIn();

    void OpenUrl(string url);

    void OpenTenantPortal();

    void OpenLocalFile(string path);

    void ShowAlert(string title, string body);

    void RestartApplication();

    void ShutdownApplication();

    /// <summary>Restart chosen from the tray: asks the operator to confirm first.</summary>
    void RequestRestartFromTray();

    /// <summary>Exit chosen from the tray: asks the operator to confirm first.</summary>
    void RequestShutdownFromTray();

    Task StartManualSyncAsync(CancellationToken ct = default);

    Task CheckForUpdatesAsync(CancellationToken ct = default);

    void ShowChargebackCapture();

    void ShowPhoneLoginQr();

    void ShowRemoteScannerQr();

    void ShowWebcamPreview();

    void ShowEndUserAgreement();

    bool IsDockOperatorHidden();

    void ToggleDockVisibility();

    void ToggleDockPinned();

    void ShowDock();

    void HideDock();

    Task EnableHandheldScannerAsync(CancellationToken ct = default);

    Task DisableHandheldScannerAsync(CancellationToken ct = default);

    void ToggleWebcamCapture();

    void ToggleHandheldAutoStart();

    void ToggleNorvevoEnabled();

    void ToggleM500Enabled();

    void ToggleBelmezaEnabled();

    void ToggleOcrVisual();

    void ToggleFraudFeedback();

    void ToggleProfileImage();
}
