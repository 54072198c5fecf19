namespace QuaroTro.Bridge.Edge.Core.Decision;

/// <summary>Verdict returned by the cloud lookup for a scanned document.</summary>
public sealed record CloudVerdict(
    CloudVerdictOutcome Outcome,
    string? JurisdictionCode = null,
    string? Detail = null,
    DateTime? IssuedAtUtc = null);
