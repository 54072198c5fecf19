/*
 * Lists the operations a scan worker can be asked to perform, and sets up compile-time
 * System.Text.Json serialization for worker requests and responses.
 */
using System.Text.Json.Serialization;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

internal enum BelmezaAviScanWorkerMethod
{
    Ping,
    Initialize,
    CaptureVisIr,
    Probe,
    Shutdown,
}

[JsonSerializable(typeof(BelmezaAviScanWorkerRequest))]
[JsonSerializable(typeof(BelmezaAviScanWorkerResponse))]
internal sealed partial class BelmezaAviScanWorkerJsonContext : JsonSerializerContext
{
}
