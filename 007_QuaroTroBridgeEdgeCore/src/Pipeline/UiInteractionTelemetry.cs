namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Telemetry record for a UI interaction (tab switch / filter /
/// sort / panel-toggle).
/// </summary>
/// <param name="Surface">Which UI surface fired the interaction.</param>
/// <param name="Action">Short verb describing what the user did
///   ("open", "switch", "filter", "sort", "toggle", "search").</param>
/// <param name="Metadata">Free-form per-action payload, e.g.
///   { ["tab"] = "Operator Safety" } or { ["expanded"] = "true" }.
///   MUST NOT include any biographic data. Callers drop the field
///   rather than adding it.</param>
/// <param name="RecordedAtUtc">UTC time the interaction fired.</param>
public sealed record UiInteractionTelemetry(
    UiSurface Surface,
    string Action,
    IReadOnlyDictionary<string, string> Metadata,
    DateTime RecordedAtUtc);
