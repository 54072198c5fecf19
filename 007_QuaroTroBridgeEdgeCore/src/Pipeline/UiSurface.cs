namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Identifies a UI surface: the scan result view or the tray menu.
/// </summary>
public enum UiSurface
{
    ScanResultView,
    TrayMenu,
}
