using Microsoft.Extensions.Logging;

using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace QuaroTro.Bridge.Edge.Notifications;

/// <summary>
/// Action Center-routed toast notification via the WinRT <c>ToastNotificationManager</c> API.
/// Severity is only recorded in the log. Failures are swallowed and reported to the
/// caller as a <c>false</c> return — the caller is responsible for choosing a fallback (typically
/// a NotifyIcon balloon, which is what <see cref="TrayAndToastNotificationService"/> does).
/// </summary>
public sealed class WinRtToastNotifier : IToastNotifier
{
    private readonly ILogger<WinRtToastNotifier> _logger;
    private readonly string _appId;
    private ToastNotifier? _notifier;
    /// <summary>
    /// Once set, every later call returns false without touching WinRT for the lifetime of this
    /// instance.
    /// </summary>
    private bool _initialisationFailed;

    public WinRtToastNotifier(ILogger<WinRtToastNotifier> logger, string appUserModelId = "QuaroTro.Bridge.Edge")
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _appId = string.IsNullOrWhiteSpace(appUserModelId) ? "QuaroTro.Bridge.Edge" : appUserModelId;
    }

    public bool TryShow(string title, string message, NotificationSeverity severity)
    {
        if (_initialisationFailed)
        {
            return false;
        }

        try
        {
            // The notifier is created on first use and reused; a failed creation leaves it null so
            // the next call retries.
            var notifier = _notifier ?? (_notifier = ToastNotificationManager.CreateToastNotifier(_appId));

            // Title and message are escaped because they are spliced into raw XML; unescaped angle
            // brackets or ampersands would make LoadXml throw.
            var toastXml = $@"<toast><visual><binding template=""ToastGeneric""><text>{Escape(title)}</text><text>{Escape(message)}</text></binding></visual></toast>";

            var document = new XmlDocument();
            document.LoadXml(toastXml);

            var toast = new ToastNotification(document);
            notifier.Show(toast);

            _logger.LogDebug("WinRT toast shown ({Severity}): {Title}", severity, title);
            return true;
        }
        catch (System.Security.SecurityException ex)
        {
            _initialisationFailed = true;
            _logger.LogWarning(ex, "WinRT toast rejected (SecurityException); falling back to balloon");
            return false;
        }
        catch (UnauthorizedAccessException ex)
        {
            _initialisationFailed = true;
            _logger.LogWarning(ex, "WinRT toast unauthorised; falling back to balloon");
            return false;
        }
        catch (Exception ex)
        {
            // Per-call failures (e.g. shell paused) do not poison the notifier; try again next call.
            _logger.LogWarning(ex, "WinRT toast failed; falling back to balloon for: {Title}", title);
            return false;
        }
    }

    private static string Escape(string? value)
    {
        // Null or empty input yields an empty text element.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Ampersands are replaced first so the entities added by later replacements are not
        // escaped twice.
        return value
            .Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);
    }
}
