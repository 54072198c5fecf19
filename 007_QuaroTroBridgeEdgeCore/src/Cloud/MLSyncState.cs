/*
 * Holds optional last upload and download timestamps as plain strings.
 */
namespace QuaroTro.Bridge.Edge.Core.Cloud;

public sealed record MLSyncState(string? LastUploadUtc = null, string? LastDownloadUtc = null);
