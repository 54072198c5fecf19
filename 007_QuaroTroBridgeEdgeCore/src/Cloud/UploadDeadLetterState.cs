namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Contents of a session folder's dead-letter marker (<see cref="UploadDeadLetterStore.MarkerName"/>):
/// how many full retry cycles the upload has exhausted and when the next one is due.
/// </summary>
internal sealed record UploadDeadLetterState
{
    public int ExhaustedCycles { get; init; }

    public DateTime FirstExhaustedUtc { get; init; }

    public DateTime LastAttemptUtc { get; init; }

    public DateTime NextAttemptUtc { get; init; }

    public string? LastReason { get; init; }
}
