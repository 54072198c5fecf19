namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>Global developer hotkeys registered by the tray message window.</summary>
public enum TrayDeveloperHotkey
{
    PhotoTest,
    BulkPhotoTest,
    ScanAnalysisConsole,
}
