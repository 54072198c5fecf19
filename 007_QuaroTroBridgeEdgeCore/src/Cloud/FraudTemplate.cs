/*
 * Immutable record carrying a template's id, name, data payload and version.
 */
namespace QuaroTro.Bridge.Edge.Core.Cloud;

public sealed record FraudTemplate(
    string Id,
    string Name,
    string Data,
    int Version);
