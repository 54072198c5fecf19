using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
/// Stores operator preferences in one JSON file, with reads and writes serialized through one lock
/// per instance.
/// </summary>
public sealed class JsonUserSettingsStore : IUserSettingsStore
{
    private const string FileName = "user-settings.json";
    private const string ProgramDataFolderName = "QuaroTro";
    private readonly ILogger<JsonUserSettingsStore> _logger;
    private readonly string _path;
    private readonly object _ioLock = new();
    /// <summary>
    /// Camel-case naming must match the literal keys in ExistingInstallOptInKeys, which are
    /// compared against raw JSON property names.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    // Opt-in flags the host MUST default to false when the key
    // is absent from the loaded JSON. Enumerated locally so the migration
    // is self-contained — adding a new opt-in flag should be
    // changed here AS WELL AS on the record default.
    private static readonly string[] ExistingInstallOptInKeys =
    [
        // OCR business visual on/off — private beta defaults off (empty-result
        // badge noise reported in ID Scanner log analysis). Field extraction +
        // status gate remain on; set ocrVisualEnabled to true to restore.
        "ocrVisualEnabled",
        // Fraud GNN feedback channel — defaults off until the operator
        // explicitly opts into anonymized training data submission.
        "fraudFeedbackEnabled"
    ];

    public JsonUserSettingsStore(ILogger<JsonUserSettingsStore> logger)
        : this(logger, ResolveDefaultPath())
    {
    }

    // Canonical location of user-settings.json: %ProgramData%\QuaroTro, so it survives reinstalls/clone-in and is
    // shared across every user profile on the box. This is the new writable home for a service/HWID bridge, solving
    // the original locked-staging-folder (0xC0000142) failure. Overridable via the constructor `path` parameter.
    public static string ResolveDefaultPath()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            ProgramDataFolderName,
            FileName);

    // Historical location (next to the process) — also where the installer drops the default file. Retained only to
    // drive the one-time migration below; nothing reads from it at runtime once migrated.
    public static string LegacyPath()
        => Path.Combine(AppContext.BaseDirectory, FileName);

    // One-time, best-effort migration: if settings already exist beside the process but not yet in ProgramData,
    // copy the file across and remove the legacy copy so operator preferences survive the path change. No-op once
    // the new file exists, or when nothing is found at the legacy path. Never throws — an unwritable target or a
    // locked source degrades to leaving the legacy file in place (and is logged when a logger is available).
    public static void MigrateFromLegacyIfNeeded(ILogger? logger = null)
        => MigrateFromLegacyIfNeeded(ResolveDefaultPath(), LegacyPath(), logger);

    /// <summary>
    /// Both existence checks come first so a file already at the new path is never overwritten.
    /// </summary>
    internal static void MigrateFromLegacyIfNeeded(string newPath, string legacyPath, ILogger? logger)
    {
        try
        {
            if (File.Exists(newPath)) return;          // already migrated (or fresh ProgramData install)
            if (!File.Exists(legacyPath)) return;      // fresh install — nothing to migrate

            string? dir = Path.GetDirectoryName(newPath);
            // Directory.CreateDirectory is skipped for an empty directory, i.e. a bare file name
            // resolved against the working directory.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // overwrite false makes a race with another migrator throw, which the outer catch logs
            // instead of clobbering.
            File.Copy(legacyPath, newPath, overwrite: false);
            logger?.LogInformation("Migrated user settings from legacy path {Legacy} to {New}",
                Path.GetFileName(legacyPath), Path.GetFileName(newPath));

            // Best effort: drop the legacy copy so it can't shadow or confuse. Non-fatal if locked/read-only.
            try { File.Delete(legacyPath); }
            catch (Exception ex) { logger?.LogWarning(ex, "Migrated user settings to {Path} but could not delete legacy copy at {Legacy}",
                Path.GetFileName(newPath), Path.GetFileName(legacyPath)); }
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Failed to migrate user settings from {Legacy} to {New}",
                Path.GetFileName(legacyPath), Path.GetFileName(newPath));
        }
    }

    /// <summary>
    /// Does not migrate or touch the file; the first disk access happens in Load or Save.
    /// </summary>
    public JsonUserSettingsStore(ILogger<JsonUserSettingsStore> logger, string path)
    {
        _logger = logger;
        _path = path;
    }

    public UserSettings Load()
    {
        lock (_ioLock)
        {
            // A missing, empty or whitespace-only file yields defaults without logging.
            if (!File.Exists(_path))
                return new UserSettings();

            try
            {
                var json = File.ReadAllText(_path);
                if (string.IsNullOrWhiteSpace(json))
                    return new UserSettings();
                var deserialized = JsonSerializer.Deserialize<UserSettings>(json, SerializerOptions)
                    ?? new UserSettings();
                // Normalization runs before opt-in handling; the two change different fields, so
                // order does not change the result.
                var normalized = NormalizeLegacyHandheld(deserialized);
                // The raw JSON is passed too, because the deserialized record cannot tell a
                // missing key from an explicit value.
                return ApplyExistingInstallOptIns(normalized, json, _logger);
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "UserSettings file {Path} is corrupt — falling back to defaults", Path.GetFileName(_path));
                return new UserSettings();
            }
            catch (IOException ex)
            {
                _logger.LogWarning(ex, "Failed to read UserSettings from {Path} — falling back to defaults", Path.GetFileName(_path));
                return new UserSettings();
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.LogWarning(ex, "Access denied reading UserSettings from {Path} — falling back to defaults", Path.GetFileName(_path));
                return new UserSettings();
            }
        }
    }

    public void Save(UserSettings settings)
    {
        // Null is rejected before the lock so no temp file is created.
        ArgumentNullException.ThrowIfNull(settings);

        lock (_ioLock)
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Write-to-tmp + atomic Replace so concurrent Theme writes and Session writes from the scan
            // listener can never leave the on-disk file partially written or interleaved.
            var tmpPath = _path + ".tmp";
            var payload = JsonSerializer.Serialize(settings, SerializerOptions);
            File.WriteAllText(tmpPath, payload);

            // File.Replace requires an existing destination, so the first save uses Move instead.
            if (File.Exists(_path))
                File.Replace(tmpPath, _path, destinationBackupFileName: null);
            else
                File.Move(tmpPath, _path);

            _logger.LogInformation("UserSettings persisted to {Path}", Path.GetFileName(_path));
        }

        // Raised outside the lock so subscribers that call Load or Save cannot deadlock on
        // _ioLock.
        RaiseChanged(settings);
    }

    public event EventHandler<UserSettings>? Changed;

    private void RaiseChanged(UserSettings settings)
    {
        // Copying the delegate keeps an unsubscribe between the check and the call from causing a
        // null invoke.
        var handler = Changed;
        if (handler is null)
            return;

        try
        {
            handler(this, settings);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "UserSettings.Changed subscriber threw");
        }
    }

    /// <summary>
    /// Migration: when an existing user-settings.json omits one
    /// of the opt-in keys, the record's default would silently
    /// flip the behavior on first load. Re-materialize those keys with
    /// <c>false</c> so operators who previously ran without these
    /// features keep parity. The operator can opt in via Settings
    /// explicitly afterwards.
    /// </summary>
    internal static UserSettings ApplyExistingInstallOptIns(UserSettings settings, string json, ILogger? logger = null)
    {
        HashSet<string> presentKeys;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Non-object roots such as arrays return the settings unchanged, with no opt-ins
            // forced.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return settings;
            // Case-insensitive, so a key written with different casing still counts as present.
            presentKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in doc.RootElement.EnumerateObject())
                presentKeys.Add(property.Name);
        }
        catch (JsonException ex)
        {
            logger?.LogWarning(ex, "Could not probe user settings for opt-in key presence");
            return settings;
        }

        foreach (var optInKey in ExistingInstallOptInKeys)
        {
            if (presentKeys.Contains(optInKey))
                continue;
            // Each new key in ExistingInstallOptInKeys needs an arm here; unmatched keys fall
            // through and change nothing.
            settings = optInKey switch
            {
                "ocrVisualEnabled" => settings with { OcrVisualEnabled = false },
                "fraudFeedbackEnabled" => settings with { FraudFeedbackEnabled = false },
                _ => settings
            };
        }
        return settings;
    }

    // Legacy installs ship handheldEnabled=true without ever enabling the supervisor at Windows logon.
    // The handheld process runs its own windowless poll (idscannerpos restart path), so the supervisor must
    // keep running at logon to launch and recover it after a crash. Upgrade any such config on load;
    // the operator's handheldEnabled=true intent is preserved, only the logon-start flag changes.
    internal static UserSettings NormalizeLegacyHandheld(UserSettings settings)
    {
        // Only handheld-enabled configs lacking boot auto-start change; all others return the same
        // instance.
        if (!settings.HandheldEnabled || settings.HandheldAutoStartOnBoot)
            return settings;

        return settings with
        {
            HandheldAutoStartOnBoot = true
        };
    }
}
