/*
 * Carries one note's annotation key, identity fields, author, body and UTC creation time.
 */
namespace QuaroTro.Bridge.Edge.Core.Cloud;

public sealed record NoteOutboxEntry(
    string AnnotationKey,
    string IdNumber,
    string FirstName,
    string LastName,
    string DateOfBirth,
    string Author,
    string Body,
    DateTime CreatedAtUtc);
