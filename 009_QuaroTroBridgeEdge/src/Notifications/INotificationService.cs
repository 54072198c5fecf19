namespace QuaroTro.Bridge.Edge.Notifications;

/// <summary>Severity of an operator notification; picks the icon and accent colour.</summary>
public enum NotificationSeverity
{
    Info,
    Success,
    Warning,
    Error,
}

/// <summary>Operator notifications: system toast or tray balloon, and the in-app toast.</summary>
public interface INotificationService
{
    void ShowTray(string title, string message, NotificationSeverity severity, int timeoutMs = 5000);

    void ShowInApp(string title, string message, NotificationSeverity severity, int autoCloseMs = 3000);
}

/// <summary>A system toast; false when it could not be shown and the caller should fall back.</summary>
public interface IToastNotifier
{
    bool TryShow(string title, string message, NotificationSeverity severity);
}
