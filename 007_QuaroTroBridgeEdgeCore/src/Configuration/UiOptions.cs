namespace QuaroTro.Bridge.Edge.Core.Configuration;

public sealed class UiOptions
{
    /// <summary>
    /// Binding section for cashier and customer display settings.
    /// </summary>
    public const string SectionName = "Ui";

    /// <summary>
    /// Seconds after which the scan result panel returns to the idle-ready prompt, once the
    /// <see cref="ScanResultMinDisplaySeconds" /> floor has passed.
    /// </summary>
    public int ScanResultAutoReturnSeconds { get; set; } = 30;

    /// <summary>
    /// Floor before auto-return; with defaults a result stays 10 to 30 seconds.
    /// </summary>
    public int ScanResultMinDisplaySeconds { get; set; } = 10;
    public int ScanResultWatchdogSeconds { get; set; } = 60;
    public bool ScanResultAlertQueueEnabled { get; set; } = true;
    /// <summary>
    /// Enum defaults to its zero member when unconfigured.
    /// </summary>
    public ScanResultPresentationMode ScanResultMode { get; set; }
    public bool BirthdayCelebrationEnabled { get; set; } = true;
    public int BirthdayCelebrationWindowDays { get; set; } = 1;
    public int BirthdayCelebrationAutoCloseMs { get; set; } = 3000;
    /// <summary>
    /// Optional override of the date used for birthday checks; null uses no override.
    /// </summary>
    public string? BirthdayCelebrationDebugAsOf { get; set; }
    /// <summary>
    /// The idle background shown while no scan result is displayed.
    /// </summary>
    public IdlePresentationMode IdleMode { get; set; }
    /// <summary>
    /// How often the idle pulse tick advances.
    /// </summary>
    public int IdlePulseIntervalMs { get; set; } = 1200;

    /// <summary>Maximum number of scan rows retained in the in-memory feed.</summary>
    public int RecentFeedSize { get; set; } = 5;

    /// <summary>Seconds the "Scanning - please wait" pill is shown before auto-hiding.</summary>
    public int ScanningOverlayAutoHideSeconds { get; set; } = 15;
    /// <summary>
    /// Milliseconds between underage banner flash toggles.
    /// </summary>
    public int UnderageFlashIntervalMs { get; set; } = 400;
    /// <summary>
    /// How often the unrecognized-card banner border toggles.
    /// </summary>
    public int UnknownScanBlockedFlashIntervalMs { get; set; } = 500;
    /// <summary>
    /// Border thickness (logical pixels) of the unrecognized-card banner.
    /// </summary>
    public int UnknownScanBlockedBorderThicknessPx { get; set; } = 14;

    /// <summary>
    /// Master UI-sound switch. When false no sound cue plays.
    /// </summary>
    public bool SoundsEnabled { get; set; } = true;
    /// <summary>
    ///     Gates only the end-of-scan capture cue.
    /// </summary>
    public bool CaptureSoundEnabled { get; set; } = true;
    /// <summary>
    /// Null paths leave the cue sources unset here.
    /// </summary>
    public string? AlertSoundPath { get; set; }
    public string? ChimeSoundPath { get; set; }
    public string? CaptureSoundPath { get; set; }
    /// <summary>
    /// Screen index for the detached customer display.
    /// </summary>
    public int CustomerDisplayMonitorIndex { get; set; } = 1;
    /// <summary>
    /// Off by default; CustomerDisplayMonitorIndex applies only when enabled.
    /// </summary>
    public bool CustomerDisplayEnabled { get; set; }

    /// <summary>Seconds the scan-progress indicator waits before showing its "Retry" affordance.</summary>
    public int ScanProgressTimeoutSeconds { get; set; } = 15;
    /// <summary>Seconds the "Flip document" prompt waits before clearing itself.</summary>
    public int NorvevoFlipTimeoutSeconds { get; set; } = 30;
    /// <summary>Seconds the scan-result panel stays on screen before auto-collapsing to the idle prompt.</summary>
    public int ScanResultAutoDismissSeconds { get; set; } = 30;
    /// <summary>Milliseconds between refreshes of the live webcam preview.</summary>
    public int WebcamPreviewRefreshIntervalMs { get; set; } = 66;
    /// <summary>Seconds the restart countdown runs.</summary>
    public int RestartCountdownSeconds { get; set; } = 30;

    /// <summary>Seconds the chargeback capture stays on screen before the panel returns on its own if no action is taken.</summary>
    public int ChargebackCaptureTimeoutSeconds { get; set; } = 120;

    /// <summary>
    /// Reducing animations removes presentation motion without changing scanner or alert state.
    /// </summary>
    public bool ReduceMotion { get; set; }
    /// <summary>
    /// Enables the developer hotkeys. Defaults to Off.
    /// </summary>
    public bool DeveloperHotkeysEnabled { get; set; }
}
