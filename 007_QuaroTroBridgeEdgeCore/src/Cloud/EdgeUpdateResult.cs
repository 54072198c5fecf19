namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Structured result of an auto-update check, so callers can log meaningfully either way.
/// </summary>
public sealed record EdgeUpdateResult(
    bool CheckSucceeded,
    bool UpdateAvailable,
    bool Forced,
    string CurrentVersion,
    string? LatestVersion,
    string? DownloadUrl,
    string? ReleaseNotes,
    string? ErrorMessage,
    string? Sha256 = null,
    string? EulaSha256 = null);
