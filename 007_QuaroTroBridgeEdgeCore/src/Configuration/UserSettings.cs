using System.Text.Json;

namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
/// Immutable settings record; defaults apply to any property absent from the loaded data, so
/// true-by-default flags stay on unless explicitly turned off.
/// </summary>
public sealed record UserSettings
{
    public bool HandheldAutoStartOnBoot { get; init; }

    public bool HandheldEnabled { get; init; }

    public bool WebcamCaptureEnabled { get; init; } = true;

    public bool DockPinned { get; init; } = true;

    public string? DockMonitorDeviceName { get; init; }

    public bool DockHidden { get; init; }

    public bool TouchMode { get; init; }

    public bool PinGateSensitiveSettings { get; init; }

    public bool SupervisorApprovalEnabled { get; init; }

    /// <summary>
    /// Plain hour value with no range check here; zero unless configured.
    /// </summary>
    public int BusinessDayStartHour { get; init; }

    public bool CustomerDisplayEnabled { get; init; }

    public string? CustomerDisplayMonitorDeviceName { get; init; }

    /// <summary>
    /// Shell theme. <c>true</c> (default) selects the dark theme; <c>false</c> selects the light theme.
    /// </summary>
    public bool DarkTheme { get; init; } = true;

    /// <summary>
    /// Local time of the daily scheduled restart. Defaults to <see cref="DefaultScheduledRestartTime"/>.
    /// </summary>
    public TimeOnly? ScheduledRestartTime { get; init; } = DefaultScheduledRestartTime;

    /// <summary>
    /// Default scheduled restart time (06:30 local).
    /// </summary>
    public static readonly TimeOnly DefaultScheduledRestartTime = new(6, 30);

    /// <summary>
    /// Nullable so an unset value can be told apart from an explicit false.
    /// </summary>
    public bool? EnableNorvevo { get; init; }

    public bool? EnableM500 { get; init; }

    public bool? EnableBelmeza { get; init; }

    public bool? M500FaceUpPlacement { get; init; }

    public string? SessionStoragePath { get; init; }

    public bool TelemetryEnabled { get; init; } = true;

    public bool ProfileImageEnabled { get; init; } = true;

    public bool OcrVisualEnabled { get; init; }

    public bool FraudFeedbackEnabled { get; init; }

    /// <summary>
    /// Empty by default; a blank or whitespace name makes the station name provider fall back to
    /// the machine name.
    /// </summary>
    public string StationName { get; init; } = string.Empty;
}
