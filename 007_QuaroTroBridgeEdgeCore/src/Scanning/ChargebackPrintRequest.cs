namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Input bundle handed to <see cref="ChargebackPrintDocumentBuilder"/>.
/// </summary>
public sealed record ChargebackPrintRequest(
    ChargebackRecord Record,
    ChargebackImageSet Images,
    string? StaffNotes,
    DateTime PrintedAtUtc);
