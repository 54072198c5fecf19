namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
///     Per-site upload-backlog governance.
/// </summary>
public sealed class OfflineGovernanceOptions
{
    /// <summary>
    /// Binding section for backlog governance.
    /// </summary>
    public const string SectionName = "OfflineGovernance";

    /// <summary>Site retention cap for the upload backlog, in days.</summary>
    public int MaxBacklogAgeDays { get; set; } = 30;

    /// <summary>Free-space headroom the service reserves during backlog governance.</summary>
    public int MinFreeDiskSpaceMb { get; set; } = 500;

    /// <summary>
    ///     Maximum number of retained sessions.
    /// </summary>
    public int MaxRetainedSessions { get; set; } = 10000;

    /// <summary>Nothing is discarded while its upload is still owed.</summary>
    public bool NeverPurgeUnuploaded { get; set; } = true;

    /// <summary>Backlog size above which a warning is raised.</summary>
    public int MaxBacklogSizeMb { get; set; } = 5000;
}
