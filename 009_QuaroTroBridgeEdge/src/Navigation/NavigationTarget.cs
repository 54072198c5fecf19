namespace QuaroTro.Bridge.Edge.Controls;

/// <summary>The shell's top-level views, one per dock/tray destination.</summary>
public enum NavigationTarget
{
    Home,
    RecentScans,
    Gallery,
    WatchBan,
    Stats,
    Admin,
}
