namespace QuaroTro.Bridge.Edge.Core.UserAnnotations;

/// <inheritdoc cref="IUserAnnotationStore"/>
public sealed record UserFlagEntry(
    string FlagType,
    string? Description,
    DateTime TimestampUtc,
    string? StaffName = null);
