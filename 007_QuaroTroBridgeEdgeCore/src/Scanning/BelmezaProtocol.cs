namespace QuaroTro.Bridge.Edge.Core.Scanning;

internal sealed class BelmezaAviScanWorkerRequest
{
    public BelmezaAviScanWorkerMethod Method { get; set; }

    public string? AviScanDirectory { get; set; }

    public int TimeoutMs { get; set; }

    /// <summary>
    /// Defaults apply when a field is missing from the JSON, so an older host still gets auto-scan
    /// and a 500 ms poll.
    /// </summary>
    public bool AutoScan { get; set; } = true;

    public int PaperPollIntervalMs { get; set; } = 500;

    public bool RequireClearFirst { get; set; } = true;

    /// <summary>
    /// Carries a BelmezaCaptureMode as an int and is cast back unchecked on the worker side.
    /// </summary>
    public int Mode { get; set; }

    public bool BeepOnCapture { get; set; }

    /// <summary>
    /// Directory the worker writes capture frames into; the host reads them back instead of receiving base64 image bytes on the stdio line.
    /// </summary>
    public string? HandoffDirectory { get; set; }

    /// <summary>
    /// Holds a BelmezaCapturePathProbeSequence as an int, used only by Probe requests.
    /// </summary>
    public int ProbeSequence { get; set; }

    public string? ProbeReportPath { get; set; }
}

internal sealed class BelmezaAviScanWorkerResponse
{
    public bool Ok { get; set; }

    public string? Error { get; set; }

    public bool Ready { get; set; }

    /// <summary>
    /// For captures this is a BelmezaCaptureStatus, and for probes 1 means success and 0 means
    /// failure.
    /// </summary>
    public int Status { get; set; }

    /// <summary>Path the worker wrote the visible frame to.</summary>
    public string? VisPath { get; set; }

    /// <summary>
    /// Set only when a non-empty IR frame was written.
    /// </summary>
    public string? IrPath { get; set; }

    public string? RuntimeDirectory { get; set; }

    /// <summary>Capture worker sets this so the host retires the process after handing the capture off.</summary>
    public bool WorkerExiting { get; set; }
}
