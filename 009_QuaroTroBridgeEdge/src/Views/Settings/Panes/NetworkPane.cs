using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Views.Settings.Panes;

/// <summary>
/// Network category. Hosts the venue network identity editor (device name, static or DHCP IP,
/// subnet prefix, default gateway, and wired interface summary) plus the cloud portal
/// credentials editor. The pane is sensitive — editing it affects the venue network and
/// credentials.
/// </summary>
public sealed class NetworkPane : SettingsPane
{
    private readonly IThemeProvider _theme;
    private readonly TenantNetworkSettingsView _networkView;
    private readonly CloudPortalSettingsView _cloudView;
    private readonly ILogger<NetworkPane> _logger;

    /// <summary>Initializes a new instance of the <see cref="NetworkPane"/> class.</summary>
    public NetworkPane(
        IThemeProvider theme,
        TenantNetworkSettingsView networkView,
        CloudPortalSettingsView cloudView,
        ILogger<NetworkPane> logger)
    {
        _theme = theme;
        _networkView = networkView;
        _cloudView = cloudView;
        _logger = logger;

        BackColor = theme.Colors.Background;
        Padding = new Padding(24);

        // AutoScroll is on, like the other panes. The two editors take 2 × (420 + 24) = 888 px
        // plus two headings, and anything past the pane's height is scrolled rather than clipped.
        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = theme.Colors.Background,
        };

        // Section headers sit above each editor. Both editors get a fixed size inside the
        // top-down flow.
        _networkView.Margin = new Padding(0, 0, 0, 24);
        // A top-down flow does not stretch its children, so each editor gets an explicit size.
        _networkView.Width = 720;
        _networkView.Height = 420;

        _cloudView.Margin = new Padding(0, 0, 0, 24);
        _cloudView.Width = 720;
        _cloudView.Height = 420;

        flow.Controls.Add(BuildHeading("Venue Network Identity"));
        flow.Controls.Add(_networkView);
        flow.Controls.Add(BuildHeading("Cloud Portal Credentials"));
        flow.Controls.Add(_cloudView);

        Controls.Add(flow);

        // Forward the cloud-portal view's reveal-password requests up through this pane so
        // upstream subscribers can gate the prompt.
        _cloudView.RevealPasswordRequested += OnRevealForwarded;
    }

    /// <inheritdoc />
    public override SettingsCategory Category => SettingsCategory.Network;

    /// <inheritdoc />
    public override string Title => "Network";

    /// <inheritdoc />
    public override string Icon => "⬤";

    /// <inheritdoc />
    public override bool IsSensitive => true;

    /// <summary>
    /// Outbound relay for the embedded <see cref="CloudPortalSettingsView"/> reveal-password gate.
    /// Host shells subscribe to gate the OS credential prompt; the original
    /// <see cref="RevealPasswordEventArgs"/> is passed through, and it is denied if a handler throws.
    /// </summary>
    public event EventHandler<RevealPasswordEventArgs>? RevealPasswordRequested;

    private Label BuildHeading(string text) => new()
    {
        Text = text,
        Font = new Font(_theme.FontFamily, _theme.FontSizeLarge, FontStyle.Bold),
        ForeColor = _theme.Colors.TextPrimary,
        AutoSize = true,
        Margin = new Padding(0, 0, 0, 8),
    };

    /// <summary>
    /// The view's args instance is passed on as is, so a Deny or approval by a subscriber is what
    /// the cloud view sees. With no subscriber, the args keep whatever state the view gave them.
    /// </summary>
    private void OnRevealForwarded(object? sender, RevealPasswordEventArgs e)
    {
        try
        {
            RevealPasswordRequested?.Invoke(this, e);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cloud-portal password reveal gate handler threw");
            // A throwing handler denies the reveal instead of letting the exception propagate into
            // the cloud view.
            e.Deny();
        }
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The handler is removed so the injected view stops holding a reference to this pane.
            _cloudView.RevealPasswordRequested -= OnRevealForwarded;
        }
        base.Dispose(disposing);
    }
}
