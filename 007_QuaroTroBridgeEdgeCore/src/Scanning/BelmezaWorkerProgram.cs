/*
 * Defines the request and response messages exchanged with a worker, along with a source-generated
 * System.Text.Json context that serializes both types without runtime reflection.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

public sealed class BelmezaWorkerRequest
{
    public BelmezaWorkerMethod Method { get; set; }

    public string? Path { get; set; }

    public int Mode { get; set; }

    public string? JsonCmd { get; set; }
}

public sealed class BelmezaWorkerResponse
{
    public bool Ok { get; set; }

    public string? Error { get; set; }

    public int Rc { get; set; }

    public bool Bool { get; set; }

    /// <summary>
    /// The string results start as empty strings rather than null, so a response that never sets
    /// them still serializes "" for each one.
    /// </summary>
    public string ScanImageList { get; set; } = "";

    public string OcrResultList { get; set; } = "";

    public string ExceptionRet { get; set; } = "";

    public string EventRet { get; set; } = "";
}

[JsonSerializable(typeof(BelmezaWorkerRequest))]
[JsonSerializable(typeof(BelmezaWorkerResponse))]
internal sealed partial class BelmezaWorkerJsonContext : JsonSerializerContext;
