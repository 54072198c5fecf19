using System.Collections.Generic;

namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
/// Webcam settings bound from the "Webcam" section.
/// </summary>
public sealed class WebcamOptions
{
    public const string SectionName = "Webcam";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Defaults to the stub, so real capture needs this set to false.
    /// </summary>
    public bool UseStub { get; set; } = true;
    public string? PreferredDevice { get; set; }

    /// <summary>
    /// Ordered list of device-name substrings used as a fallback for <see cref="PreferredDevice"/>.
    /// </summary>
    public List<string> PreferredDeviceFallbacks { get; set; } = new()
    {
        "c960",
        "emeet"
    };

    public int CaptureTimeoutMs { get; set; } = 5000;
    public int HealthStaleAfterSeconds { get; set; } = 30;

    /// <summary>
    /// Seconds without a new frame after which continuous capture is restarted.
    /// </summary>
    public int StaleFrameRestartSeconds { get; set; } = 30;
    /// <summary>
    /// Snapshots wider than 960 pixels are scaled down; JPEG quality is on the 0-100 scale.
    /// </summary>
    public int SnapshotMaxWidth { get; set; } = 960;
    public int SnapshotJpegQuality { get; set; } = 60;
    /// <summary>
    /// Upper bound (ms) to wait for the per-scan snapshot.
    /// </summary>
    public int ScanSnapshotWaitMs { get; set; } = 2000;
}
