using System.Text.Json.Serialization;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Serialized as its underlying integer because the context sets no string enum converter.
/// Reordering or inserting members changes the values the worker receives.
/// </summary>
internal enum BelmezaAviScanWorkerMethod
{
    InvokeSelected,
    RunConfiguredLiveBridge,
    RunDirectHelperBench,
    RunProbeSeries,
}

/// <summary>
/// Request wire payload sent to <c>belmeza-avi-scan-worker</c>.
/// </summary>
internal sealed class BelmezaAviScanWorkerRequest
{
    /// <summary>
    /// Matches the enum's zero value, so a payload that omits Method still selects InvokeSelected.
    /// </summary>
    public BelmezaAviScanWorkerMethod Method { get; set; } = BelmezaAviScanWorkerMethod.InvokeSelected;
    public string? AviScanDirectory { get; set; }
    public int TimeoutMs { get; set; }
    public bool AutoScan { get; set; }
    public int PaperPollIntervalMs { get; set; }
    public bool RequireClearFirst { get; set; }
    public int Mode { get; set; }
    public bool BeepOnCapture { get; set; }
    public string? HandoffDirectory { get; set; }
    public int ProbeSequence { get; set; }
    public string? ProbeReportPath { get; set; }
}

/// <summary>
/// Response wire payload returned by the worker.
/// </summary>
internal sealed class BelmezaAviScanWorkerResponse
{
    /// <summary>
    /// Fields missing from a reply keep their defaults of false, zero and null, so a reply without
    /// Ok reads as a failure.
    /// </summary>
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public bool Ready { get; set; }
    public int Status { get; set; }
    public string? VisPath { get; set; }
    public string? IrPath { get; set; }
    public string? RuntimeDirectory { get; set; }
    public bool WorkerExiting { get; set; }
}

[JsonSerializable(typeof(BelmezaAviScanWorkerRequest))]
[JsonSerializable(typeof(BelmezaAviScanWorkerResponse))]
internal sealed partial class BelmezaAviScanWorkerJsonContext : JsonSerializerContext
{
}
