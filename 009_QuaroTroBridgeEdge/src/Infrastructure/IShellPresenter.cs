namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>Show/hide surface of the main window, for services that react to scans and view changes.</summary>
public interface IShellPresenter
{
    event EventHandler<UserControl>? ViewChanged;

    bool IsDisposed { get; }

    bool IsVisible { get; }

    bool IsOverlayVisible { get; }

    void ShowMaximized();

    void HideToTray();
}
