using QuaroTro.Bridge.Edge.Controls;

namespace QuaroTro.Bridge.Edge.Navigation;

/// <summary>Creates the view the shell mounts for a navigation target.</summary>
public interface IViewFactory
{
    UserControl Create(NavigationTarget target);

    UserControl CreateScanResultView();
}
