/*
 * Pairs an image status with optional bytes, error message and capture timestamp.
 */
namespace QuaroTro.Bridge.Edge.Core.Cloud;

public sealed record ProfileImageResult(
    ProfileImageStatus Status,
    byte[]? Bytes,
    string? ErrorMessage = null,
    DateTimeOffset? CapturedAtUtc = null);
