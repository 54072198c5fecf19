using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// The bridge's main cloud calls: serial validation, session ingest, activation check, portal
/// auto-login and telemetry upload.
/// </summary>
public interface ICloudClient
{
    Task<ActivationResult> ValidateAsync(string key, string machineFingerprint, CancellationToken ct);
    Task<IngestResult> IngestSessionAsync(SessionUploadPayload payload, CancellationToken ct);
    Task<CheckActivationResult> CheckActivationAsync(string serial, string machineFingerprint, string buildingFingerprint, CancellationToken ct);
    Task<AutoLoginResult> GetAutoLoginUrlAsync(string? redirect, CancellationToken ct);
    Task<TelemetryResult> UploadTelemetryAsync(TelemetryBatch batch, CancellationToken ct);
}
