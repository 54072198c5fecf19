using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Configuration;

namespace QuaroTro.Bridge.Edge.Core.Storage;

    /// <summary>
    /// Shared walker that yields one <see cref="SessionFolderHit"/>
    /// per session folder under <c>SessionStorage.BasePath</c>. Replaces four
    /// near-byte-for-byte <c>SafeEnumerateSessionFolders</c> / <c>EnumerateSessionFolders</c>
    /// / <c>EnumerateSessionFolderPaths</c> copies that lived inside
    /// SessionBackfillService, SessionAdminService, SessionRoutes, and
    /// SessionOperations.
    /// <para/>
    /// One source of truth for: the recursion depth (6 — deep enough for
    /// <c>{bp}/&lt;station&gt;/session_&lt;date&gt;_&lt;serial&gt;/</c> with headroom,
    /// shallow enough that a stack of scan attempts under <c>failed/</c> +
    /// <c>_third_scan_diag/</c> stays bounded), the EnumerationOptions
    /// (skip reparse points + ignore inaccessible), and the exclusion contract.
    /// <para/>
    /// <b>EXCLUSION CONTRACT — READ BEFORE EDITING.</b> The enumerator skips
    /// every path that contains one of four directory-name segments anywhere
    /// in its components: <c>audit</c>, <c>chargebacks</c>, <c>_quarantine</c>,
    /// <c>_imported</c>.
    /// The audit/chargebacks/quarantine subtrees hold compliance / verification
    /// / forensic artifacts (frame rings, automap diagnostics, visitor-portal
    /// records, walk-away checkout state) that contain <c>meta.json</c> files
    /// but are NOT real visits, and endpoints like <c>recent_visitors</c> /
    /// <c>face-verify-photo</c> / <c>backfillCloudProfileIds</c> must return
    /// real-visitor-only data. Containment check is by component match, not by
    /// path-position, so a deep subtree like
    /// <c>{Root}/audit/kind=quarantine/station=…/session_…/meta.json</c>
    /// cannot leak through by being three+ levels deep.
    /// </summary>
public sealed class SessionFolderEnumerator
{
    /// <summary>
    /// Recursion limit applied to <see cref="Directory.EnumerateFiles(string, string, EnumerationOptions)"/>.
    /// 6 mirrors the constant the four legacy walkers converged on when this walker
    /// landed. Bumping it is safe (the BFS is depth-bounded) but the EXCLUSION
    /// guard below tolerates a deeper recursion because every quarantine /
    /// audit descendant still matches by component.
    /// </summary>
    public const int DefaultMaxDepth = 6;

    /// <summary>
    /// Directory names whose entire subtree is excluded from session-folder
    /// enumeration. Compared case-insensitively against every relative-path
    /// component of every <c>meta.json</c> hit.
    /// </summary>
    public static readonly ISet<string> ExcludedSubtreeNames =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "audit",
            "chargebacks",
            "_quarantine",
            "_imported",
        };

    /// <summary>
    /// Shared by every call that uses the default depth, so those calls need not allocate new
    /// options each time. Other depths build their own options with the same flags.
    /// </summary>
    private static readonly EnumerationOptions MetaEnumerationOptions = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible    = true,
        AttributesToSkip      = FileAttributes.ReparsePoint,
        MaxRecursionDepth     = DefaultMaxDepth,
    };

    private readonly ILogger<SessionFolderEnumerator> _logger;

    public SessionFolderEnumerator(
        IOptions<SessionStorageOptions> storage,
        ILogger<SessionFolderEnumerator> logger)
    {
        ArgumentNullException.ThrowIfNull(storage);
        _logger = logger;
        Root = NormalizeRoot(storage.Value.BasePath);
    }

    /// <summary>Normalized absolute path the enumerator is rooted at. Empty when unset.</summary>
    public string Root { get; }

    /// <summary>
    /// Yields one <see cref="SessionFolderHit"/> per session folder under the
    /// configured root. The walk is bounded at <paramref name="maxDepth"/>
    /// (default <see cref="DefaultMaxDepth"/>) and skips reparse points. Paths
    /// that fall inside <see cref="ExcludedSubtreeNames"/> are dropped from the
    /// stream so any caller — gallery, backfill, admin scan, cloud-import set —
    /// gets the same real-visitor-only contract.
    /// </summary>
    public IEnumerable<SessionFolderHit> EnumerateSessionFolders(int maxDepth = DefaultMaxDepth)
    {
        // A depth below 1 is rejected before enumeration starts. Because this is an iterator, the
        // exception surfaces only when the caller first iterates, not at the call itself.
        if (maxDepth < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxDepth), "maxDepth must be at least 1");
        }

        var options = maxDepth == DefaultMaxDepth
            ? MetaEnumerationOptions
            : new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible    = true,
                AttributesToSkip      = FileAttributes.ReparsePoint,
                MaxRecursionDepth     = maxDepth,
            };

        // An unset or unparsable BasePath normalises to an empty Root. In that case the result is
        // an empty stream rather than an enumeration of the current directory.
        if (Root.Length == 0) yield break;
        if (!Directory.Exists(Root)) yield break;

        IEnumerable<string> metaPaths;
        // Only the creation of the enumerable is guarded here. Errors raised while iterating
        // metaPaths below will propagate to the caller, apart from access errors suppressed by
        // IgnoreInaccessible.
        try
        {
            metaPaths = Directory.EnumerateFiles(Root, "meta.json", options);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SessionFolderEnumerator: unable to enumerate root {Root}", Root);
            yield break;
        }

        foreach (var metaPath in metaPaths)
        {
            // Exclusion runs on each hit after the walk, so excluded subtrees are still traversed
            // but yield nothing.
            if (IsInExcludedSubtree(Root, metaPath)) continue;
            var folder = Path.GetDirectoryName(metaPath);
            // GetDirectoryName returns null only for a root path. A meta.json found under Root
            // always has a parent folder, so this is a defensive skip.
            if (string.IsNullOrEmpty(folder)) continue;
            yield return new SessionFolderHit(folder, Root, metaPath);
        }
    }

    /// <summary>
    /// True iff any relative-path component of <paramref name="metaPath"/> (with
    /// <paramref name="root"/> as the relative base) is in
    /// <see cref="ExcludedSubtreeNames"/>. Exposed as a public static so any
    /// caller that wants to apply the same contract to an externally-generated
    /// path list (e.g. tests) does not re-implement the check.
    /// </summary>
    public static bool IsInExcludedSubtree(string root, string metaPath)
    {
        // The path is made relative to root first, so directory names above Root, such as a
        // BasePath that itself sits under an "audit" folder, never cause an exclusion. The file
        // name "meta.json" is also a component but matches no excluded name.
        var rel = Path.GetRelativePath(root, metaPath);
        var parts = rel.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                              StringSplitOptions.RemoveEmptyEntries);
        foreach (var p in parts)
        {
            if (ExcludedSubtreeNames.Contains(p)) return true;
        }
        return false;
    }

    /// <summary>
    /// Trimming the trailing separator keeps Root and the SessionFolderHit.Root values consistent,
    /// whether BasePath was configured with or without a closing slash.
    /// </summary>
    private static string NormalizeRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        // Only path-format errors are swallowed and turned into an empty Root. Any other exception
        // from GetFullPath propagates out of the constructor.
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return string.Empty;
        }
    }
}

/// <summary>
/// One enumerator hit. <see cref="FolderPath"/> is the session folder
/// (directory containing <c>meta.json</c>); <see cref="Root"/> is the
/// configured base the walker was rooted at (which for legacy callers maps
/// to the "kind" privacy: stationCode = Path.GetFileName(Root)).
/// </summary>
public sealed record SessionFolderHit(string FolderPath, string Root, string MetaJsonPath);

/// <summary>
/// Folder-side proof that a visit has a displayable capture image. The cloud
/// <c>mediaStatus.capture</c> gate is stronger (SHA-256 matches the manifest +
/// EXIF check); this is the gallery's cheap on-disk half.
/// </summary>
public static class SessionImagePresence
{
    /// <summary>
    /// A folder qualifies when it holds at least one top-level file whose
    /// extension is a raster image the gallery can decode (<c>.jpg</c>/
    /// <c>.jpeg</c>/<c>.png</c> — what the capture pipeline writes as
    /// <c>front.jpg</c> plus its previews). Subdirectories (<c>frames/</c>,
    /// <c>third/</c>) and mutable-state files (<c>_final_capture_intent.json</c>,
    /// <c>_cloud_ingest_state.json</c>) never count.
    /// </summary>
    public static bool HasDisplayableImage(string? folderPath)
    {
        // A null, blank or missing folder counts as having no image. No exception is thrown for
        // these inputs.
        if (string.IsNullOrWhiteSpace(folderPath)) return false;
        if (!Directory.Exists(folderPath)) return false;
        // This enumeration is not recursive, so images under subfolders such as frames/ never
        // count. An access error here is not caught and propagates to the caller.
        var entries = Directory.EnumerateFiles(folderPath);
        foreach (var file in entries)
        {
            var ext = Path.GetExtension(file);
            foreach (var allowed in ImageExtensions)
            {
                if (string.Equals(ext, allowed, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        return false;
    }

    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png"];
}
