namespace QuaroTro.Bridge.Edge.Core.Configuration;

public sealed class ScannerOptions
{
    /// <summary>
    /// Root Scanner section; M500 and Belmeza bind nested subsections beneath it.
    /// </summary>
    public const string SectionName = "Scanner";

    /// <summary>
    /// When true the simulated device is used, emitting a scan every SimulatedIntervalSeconds.
    /// </summary>
    public bool UseSimulated { get; set; }
    public int SimulatedIntervalSeconds { get; set; } = 8;
    public string SimulatedFamily { get; set; } = "Norvevo";
    /// <summary>
    /// Governs whether device enumeration instantiates the Norvevo adapter stack.
    /// </summary>
    public bool EnableNorvevo { get; set; } = true;
    /// <summary>
    /// Governs whether device enumeration instantiates the M500 adapter.
    /// </summary>
    public bool EnableM500 { get; set; } = true;
    /// <summary>
    /// Belmeza is off by default, unlike Norvevo and M500.
    /// </summary>
    public bool EnableBelmeza { get; set; }
    public string BelmezaDllPath { get; set; } = "libs/Belmeza";
    /// <summary>
    /// Hex strings for USB vendor and product matching.
    /// </summary>
    public string BelmezaUsbVendorId { get; set; } = "07B3";
    public string BelmezaUsbProductId { get; set; } = "1A00";
    public string NorvevoDllPath { get; set; } = "libs/Norvevo";
    /// <summary>
    /// Size cap for native log files, trimmed on service startup; 0 disables the startup sweep.
    /// </summary>
    public long NativeLogMaxBytes { get; set; } = 32L * 1024L * 1024L; // 32 MiB
    public string M500DllPath { get; set; } = "libs/ESeek";
    /// <summary>
    /// Milliseconds allowed for a reader reset.
    /// </summary>
    public int ResetTimeoutMs { get; set; } = 15000;

    /// <summary>
    /// When true, the Norvevo preinit shutdown sequence runs before driver init when the previous launch failed.
    /// </summary>
    public bool NorvevoPreInitShutdownOnDirtyBoot { get; set; } = true;

    /// <summary>
    /// Bundled executable used for self-heal. Empty means the default relative to the executable.
    /// </summary>
    public string WdapiSelfHealBundledPath { get; set; } = string.Empty;

    /// <summary>
    /// Seconds to wait for a previous helper process to drain after a crash.
    /// </summary>
    public int WdapiPostCrashDrainSleepSeconds { get; set; } = 15;

    /// <summary>
    /// Pairing window (seconds) for Belmeza init.
    /// </summary>
    public int BelmezaPairingWindowSeconds { get; set; } = 30;

    /// <summary>
    /// Pairing window (seconds) for Norvevo settings init.
    /// </summary>
    public int NorvevoPairingWindowSeconds { get; set; } = 7;

    /// <summary>
    /// Pairing window (seconds) for the images-only Norvevo settings init fallback.
    /// </summary>
    public int NorvevoImagesOnlyPairingWindowSeconds { get; set; } = 5;

    /// <summary>
    /// Hard timeout (seconds) for Norvevo settings init so it cannot wedge the watcher.
    /// </summary>
    public int NorvevoSettingsInitTimeoutSeconds { get; set; } = 10;

    /// <summary>
    /// Integer passed through as PDF417 decoder options; not interpreted here.
    /// </summary>
    public int NorvevoPdf417DecoderOptions { get; set; } = 56;
    public bool NorvevoVendorPhotoCropEnabled { get; set; } = true;
    /// <summary>
    /// Diagnostic switch that captures debug face, signature and document images from the Norvevo SDK.
    /// </summary>
    public bool NorvevoDebugImageCaptureEnabled { get; set; }

    /// <summary>
    /// Fraud weights default to zero, so these checks add nothing until configured.
    /// </summary>
    public float NorvevoSdkNativeFraudSignalsWeight { get; set; }
    public float FlatbedChannelPresenceWeight { get; set; }
    public float HeuristicFraudCheckWeight { get; set; }
    public float AamvaStructureFraudCheckWeight { get; set; }

    /// <summary>
    /// Backup interval, in seconds, for physical-presence polling over USB.
    /// </summary>
    public int UsbPollIntervalSeconds { get; set; } = 10;

    public int HandheldMaxInterKeyMs { get; set; } = 50;
    public int HandheldMinBarcodeLength { get; set; } = 10;
    public int HandheldSilenceTimeoutMs { get; set; } = 300;
    /// <summary>
    /// Alias of HandheldSilenceTimeoutMs; both keys write the same value, so the one bound last
    /// wins.
    /// </summary>
    public int HandheldBurstTimeoutMs
    {
        get => HandheldSilenceTimeoutMs;
        set => HandheldSilenceTimeoutMs = value;
    }
    public bool HandheldEnabledOnFirstRun { get; set; }
    /// <summary>
    /// Failures counted before reconnecting; attempts and base delay bound the reconnect loop.
    /// </summary>
    public int ReconnectAfterFailures { get; set; } = 5;
    public int ReconnectMaxAttempts { get; set; } = 10;
    public int ReconnectBaseDelayMs { get; set; } = 1000;
}
