using QuaroTro.Bridge.Edge.Controls;
using QuaroTro.Bridge.Edge.Views;

using Microsoft.Extensions.DependencyInjection;

using System.Windows.Forms;

namespace QuaroTro.Bridge.Edge.Navigation;

/// <summary>
/// Production <see cref="IViewFactory"/> that resolves the per-target view instance
/// from the host's <see cref="IServiceProvider"/>. Every view (Home, RecentScans, Gallery, WatchBan,
/// Stats, Admin, ScanResult overlay) extends UserControl directly.
/// </summary>
internal sealed class ViewFactory : IViewFactory
{
    /// <summary>
    /// Each call resolves from this provider, so whether a view is new or shared follows its DI
    /// lifetime; an unregistered type makes GetRequiredService throw InvalidOperationException.
    /// </summary>
    private readonly IServiceProvider _services;

    public ViewFactory(IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>
    /// Dispatches each <see cref="NavigationTarget"/> to its dedicated DI-registered view. All six
    /// targets route to distinct view types. Adding a new target requires a new enum value, a new
    /// view class, and a new arm.
    /// </summary>
    public UserControl Create(NavigationTarget target)
        => target switch
        {
            NavigationTarget.Home => _services.GetRequiredService<IdleView>(),
            NavigationTarget.RecentScans => _services.GetRequiredService<RecentScansView>(),
            NavigationTarget.Gallery => _services.GetRequiredService<GalleryView>(),
            NavigationTarget.WatchBan => _services.GetRequiredService<WatchBanView>(),
            NavigationTarget.Stats => _services.GetRequiredService<StatsView>(),
            NavigationTarget.Admin => _services.GetRequiredService<AdminView>(),
            _ => throw new ArgumentOutOfRangeException(nameof(target), target, "Unknown navigation target"),
        };

    /// <summary>
    /// The scan-result overlay has no NavigationTarget value, so it is resolved through its own
    /// method.
    /// </summary>
    public UserControl CreateScanResultView()
        => _services.GetRequiredService<Views.ScanResultView>();
}
