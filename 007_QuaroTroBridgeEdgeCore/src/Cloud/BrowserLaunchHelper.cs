using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Opens cloud portal pages in the default browser: the tenant dashboard and the activation QR
/// page a serial that needs QR activation is paired through. URLs are built from
/// <see cref="CloudClientOptions.ApiBase"/> (the portal lives beside the API, under /cloudSystem).
/// </summary>
public sealed class BrowserLaunchHelper
{
    private readonly IOptions<CloudClientOptions> _options;
    private readonly IUrlLauncher _launcher;
    private readonly ILogger<BrowserLaunchHelper> _logger;

    public BrowserLaunchHelper(IOptions<CloudClientOptions> options, IUrlLauncher launcher, ILogger<BrowserLaunchHelper> logger)
    {
        _options = options;
        _launcher = launcher;
        _logger = logger;
    }

    /// <summary>The tenant dashboard for this bridge. Throws when ApiBase is not an absolute URL.</summary>
    public static string BuildDashboardUrl(CloudClientOptions options)
        => CloudSystemBase(options.ApiBase) + "/dashboard.php?key=" + Uri.EscapeDataString(options.BridgeKey ?? string.Empty);

    /// <summary>Opens the activation QR page for <paramref name="serial"/>; false when it could not be opened.</summary>
    public bool OpenQrPage(string serial)
    {
        try
        {
            var url = CloudSystemBase(_options.Value.ApiBase) + "/activation_qr.php?serial=" + Uri.EscapeDataString(serial);
            return _launcher.Launch(url);
        }
        catch (UriFormatException ex)
        {
            _logger.LogWarning(ex, "Activation QR page not opened: Cloud:ApiBase is not a usable URL");
            return false;
        }
    }

    private static string CloudSystemBase(string? apiBase)
    {
        var trimmed = (apiBase ?? string.Empty).Trim().TrimEnd('/');
        if (trimmed.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed.Substring(0, trimmed.Length - "/api".Length);
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new UriFormatException($"Not an absolute http(s) API base: '{apiBase}'");
        return trimmed + "/cloudSystem";
    }
}
