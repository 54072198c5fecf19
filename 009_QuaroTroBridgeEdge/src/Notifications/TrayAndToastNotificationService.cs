using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Theme;

using Microsoft.Extensions.Logging;

using System.Windows.Forms;

namespace QuaroTro.Bridge.Edge.Notifications;

/// <summary>
/// Production notification service: WinRT Action Center toast for tray notifications, with a
/// borderless topmost auto-closing form for in-app notifications. Dispatches form creation through
/// the captured WinForms UI synchronization context so the service can be invoked from any thread.
/// </summary>
public sealed class TrayAndToastNotificationService : INotificationService
{
    private readonly ILogger<TrayAndToastNotificationService> _logger;
    private readonly IToastNotifier _toastNotifier;
    private readonly TrayPresence _trayPresence;
    private readonly IThemeProvider _themeProvider;
    private readonly ILoggerFactory _loggerFactory;
    private readonly SynchronizationContext? _uiContext;

    public TrayAndToastNotificationService(
        ILogger<TrayAndToastNotificationService> logger,
        IToastNotifier toastNotifier,
        TrayPresence trayPresence,
        IThemeProvider themeProvider,
        ILoggerFactory loggerFactory)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _toastNotifier = toastNotifier ?? throw new ArgumentNullException(nameof(toastNotifier));
        _trayPresence = trayPresence ?? throw new ArgumentNullException(nameof(trayPresence));
        _themeProvider = themeProvider ?? throw new ArgumentNullException(nameof(themeProvider));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

        // Captured at construction; must be invoked on a thread with an active WindowsFormsSynchronizationContext
        // (i.e. the UI thread that called Application.Run / Host startup).
        _uiContext = SynchronizationContext.Current;
    }

    public void ShowTray(string title, string message, NotificationSeverity severity, int timeoutMs = 5000)
    {
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(message);

        // The balloon is used only when the WinRT toast reports failure; a successful toast never
        // also shows a balloon.
        if (_toastNotifier.TryShow(title, message, severity))
        {
            return;
        }

        // WinRT path failed (no AUMID resolution / shell rejection). Degrade to the balloon.
        try
        {
            // Any exception from the balloon is logged and swallowed so a notification failure
            // never reaches the caller.
            _trayPresence.ShowBalloon(title, message, MapSeverity(severity));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Balloon fallback failed for {Title}", title);
        }
    }

    public void ShowInApp(string title, string message, NotificationSeverity severity, int autoCloseMs = 3000)
    {
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(message);

        // A null context means construction happened on a thread without one; the notice still
        // appears, as a tray notification.
        if (_uiContext is null)
        {
            _logger.LogDebug("No UI context captured; degrading in-app toast to tray for {Title}", title);
            ShowTray(title, message, severity, autoCloseMs);
            return;
        }

        // Post queues the form creation onto the captured context and returns at once, so display
        // failures are only logged, never thrown to the caller.
        _uiContext.Post(_ =>
        {
            try
            {
                var form = new InAppToastForm(
                    _loggerFactory.CreateLogger<InAppToastForm>(),
                    _themeProvider,
                    title,
                    message,
                    severity,
                    autoCloseMs);

                // The service keeps no reference to the form; it disposes itself once closed,
                // including by its own timer.
                form.FormClosed += (_, _) => form.Dispose();
                form.Show();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "In-app toast display failed for {Title}", title);
            }
        }, null);
    }

    /// <summary>
    /// Balloons have no success icon, so Success shares Info with unknown severities.
    /// </summary>
    internal static ToolTipIcon MapSeverity(NotificationSeverity severity)
    {
        return severity switch
        {
            NotificationSeverity.Success => ToolTipIcon.Info,
            NotificationSeverity.Warning => ToolTipIcon.Warning,
            NotificationSeverity.Error => ToolTipIcon.Error,
            _ => ToolTipIcon.Info,
        };
    }
}
