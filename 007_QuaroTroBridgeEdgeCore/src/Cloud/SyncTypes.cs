namespace QuaroTro.Bridge.Edge.Core.Cloud;

public interface IFraudFeedbackProducer
{
    FraudFeedbackChannel Channel { get; }

    string DrainPendingJson(string lastUploadUtc, CancellationToken ct);

    /// <summary>
    /// A producer that keeps no upload watermark does nothing here; callers may call it after every
    /// upload.
    /// </summary>
    void MarkUploaded(string uploadedAtUtc, CancellationToken ct);
}

public sealed record DoorPairGateResult(
    bool Allowed,
    string MachineFingerprint,
    string? DenyMessage,
    bool IsTransportFailure = false);

public sealed record TelemetryBatch(IReadOnlyList<TelemetryEntry> Entries);

public sealed record TelemetryEntry(
    string SessionId,
    string ScannerFamily,
    IReadOnlyDictionary<string, double> StageDurationsMs,
    double TotalMs,
    bool ExceededBudget,
    bool Failed,
    DateTime CompletedAtUtc);

public sealed record TelemetryResult(bool Success, string? ErrorMessage);
