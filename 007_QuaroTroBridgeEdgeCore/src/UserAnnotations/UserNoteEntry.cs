namespace QuaroTro.Bridge.Edge.Core.UserAnnotations;

/// <inheritdoc cref="IUserAnnotationStore"/>
public sealed record UserNoteEntry(
    string Text,
    DateTime TimestampUtc,
    string? Author = null);
