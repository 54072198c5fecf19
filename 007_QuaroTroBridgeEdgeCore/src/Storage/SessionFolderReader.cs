/*
 * Builds a list of session records by scanning each immediate subfolder of a sessions root,
 * reading its meta.json text through an ISessionStore and its upload status from a marker file.
 * ReadAll drives the loop and catches per-folder exceptions, so one bad folder is logged and
 * skipped without ending the scan. ReadSession returns null for folders that lack meta.json, whose
 * text comes back blank, or that the unknown-scan classifier flags. Each field is read from a
 * primary key, with a barcode-prefixed key as fallback. Malformed JSON still yields a record
 * holding only the folder name, path and upload status.
 */
using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Storage;

/// <summary>
/// Reads session folders from disk, extracting both meta.json attributes
/// and the uploaded status. Produces a unified session list.
/// </summary>
public sealed class SessionFolderReader
{
    private static readonly string DefaultBasePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "QuaroTro", "sessions");

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly ILogger<SessionFolderReader> _logger;
    private readonly ISessionStore _store;

    public SessionFolderReader(ILogger<SessionFolderReader> logger, ISessionStore? store = null)
    {
        _logger = logger;
        // Without an injected store, the reader creates its own through
        // DpapiSessionStore.CreateUnlogged, so callers may omit the argument.
        _store = store ?? DpapiSessionStore.CreateUnlogged();
    }

    /// <summary>
    /// Enumerate session folders and return a record for each readable one.
    /// </summary>
    public IReadOnlyList<SessionFolderRecord> ReadAll(string? basePath = null)
    {
        var root = basePath ?? DefaultBasePath;
        // A missing root yields an empty list instead of an exception.
        if (!Directory.Exists(root))
        {
            _logger.LogDebug("Session directory does not exist: {Path}", root);
            return Array.Empty<SessionFolderRecord>();
        }

        var records = new List<SessionFolderRecord>();
        // Only immediate subfolders are visited; nested folders are never read.
        foreach (var dir in Directory.GetDirectories(root))
        {
            // Any exception other than JsonException escapes ReadSession, including failures
            // inside the store's ReadText, and ends up here, which drops that folder only.
            try
            {
                var record = ReadSession(dir);
                // Skipped folders come back as null and are not added, so the logged count covers
                // returned records only.
                if (record is not null)
                    records.Add(record);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read session folder {Dir}", Path.GetFileName(dir));
            }
        }

        _logger.LogInformation("Read {Count} session folder(s) from {Path}", records.Count, root);
        return records;
    }

    /// <summary>
    /// Check whether a session folder has been uploaded by inspecting the .uploaded.txt marker.
    /// </summary>
    public bool IsUploaded(string sessionPath)
    {
        // Null, empty or whitespace paths throw; only the marker's existence matters, never its
        // contents.
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionPath);
        var marker = Path.Combine(sessionPath, ".uploaded.txt");
        return File.Exists(marker);
    }

    private SessionFolderRecord? ReadSession(string directoryPath)
    {
        var metaPath = Path.Combine(directoryPath, "meta.json");
        // A folder without meta.json is skipped even when its upload marker exists.
        if (!File.Exists(metaPath))
        {
            _logger.LogDebug("No meta.json in folder {Dir}", Path.GetFileName(directoryPath));
            return null;
        }

        var folderName = Path.GetFileName(directoryPath);
        // Upload status is taken before parsing so the malformed-JSON fallback record can still
        // report it.
        var isUploaded = IsUploaded(directoryPath);

        try
        {
            var json = _store.ReadText(metaPath);
            // Blank text from the store is treated as unreadable and the folder is skipped.
            if (string.IsNullOrWhiteSpace(json))
            {
                _logger.LogWarning("Unreadable meta.json in session {SessionId}", folderName);
                return null;
            }
            // JsonElement values are valid only while the document lives, so every field is
            // extracted inside this scope.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (QuaroTro.Bridge.Edge.Core.Storage.UnknownScanClassifier.IsUnknownScan(root))
            {
                _logger.LogDebug("Skipping unknown_scan placeholder {SessionId}", folderName);
                return null;
            }

            // The first key that yields a parsed time wins; for example, a numeric captured_at_utc
            // gives null and scanned_at_utc is tried next.
            var capturedAt = TryGetDateTime(root, "captured_at_utc")
                          ?? TryGetDateTime(root, "scanned_at_utc")
                          ?? TryGetDateTime(root, "scan_date");

            // The fallback applies only when the primary key is missing or not a string; an
            // empty-string primary value is kept, because TryGetString returns it rather than
            // null.
            var idNumber = TryGetString(root, "id_number")
                        ?? TryGetString(root, "barcode_id_number");
            var firstName = TryGetString(root, "first_name")
                         ?? TryGetString(root, "barcode_first_name");
            var lastName = TryGetString(root, "last_name")
                        ?? TryGetString(root, "barcode_last_name");
            var sex = TryGetString(root, "sex")
                   ?? TryGetString(root, "barcode_sex");
            var documentType = TryGetString(root, "document_type")
                            ?? TryGetString(root, "barcode_document_type");
            var nationality = TryGetString(root, "nationality")
                           ?? TryGetString(root, "barcode_nationality");
            var dob = TryGetDateOnly(root, "dob")
                   ?? TryGetDateOnly(root, "barcode_dob");
            // The issuing state falls back to barcode_jurisdiction, not a barcode_id_state key.
            var idStateValue = TryGetString(root, "id_state")
                            ?? TryGetString(root, "barcode_jurisdiction");

            return new SessionFolderRecord(
                SessionId: folderName,
                DirectoryPath: directoryPath,
                IsUploaded: isUploaded,
                ScannedAtUtc: capturedAt,
                IdNumber: idNumber,
                FirstName: firstName,
                LastName: lastName,
                Sex: sex,
                DocumentType: documentType,
                Nationality: nationality,
                DateOfBirth: dob,
                IssuingState: idStateValue);
        }
        catch (JsonException jsonEx)
        {
            // Invalid JSON still returns a record with every attribute null, so the folder stays
            // listed with its upload status.
            _logger.LogWarning(jsonEx, "Invalid meta.json in session {SessionId}", folderName);
            return new SessionFolderRecord(
                SessionId: folderName,
                DirectoryPath: directoryPath,
                IsUploaded: isUploaded,
                ScannedAtUtc: null,
                IdNumber: null,
                FirstName: null,
                LastName: null,
                Sex: null,
                DocumentType: null,
                Nationality: null,
                DateOfBirth: null,
                IssuingState: null);
        }
    }

    private static string? TryGetString(JsonElement root, string propertyName)
    {
        // Numbers, booleans and JSON null all give null here, the same as a missing property.
        return root.TryGetProperty(propertyName, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;
    }

    private static DateTime? TryGetDateTime(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var el))
            return null;

        // Parsing uses the current culture; a value without an offset has Unspecified kind and is
        // converted as if it were local time.
        if (el.ValueKind == JsonValueKind.String &&
            DateTime.TryParse(el.GetString(), out var dt))
            return dt.ToUniversalTime();

        return null;
    }

    private static DateOnly? TryGetDateOnly(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var el))
            return null;

        if (el.ValueKind != JsonValueKind.String)
            return null;

        var value = el.GetString();
        // Blank strings give null without attempting any parse.
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Try DateOnly.TryParse with the invariant culture
        if (DateOnly.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dateOnly))
            return dateOnly;

        // Fallback: try parsing as DateTime and convert
        if (DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dateTime))
            return DateOnly.FromDateTime(dateTime);

        // Reached when neither parse accepts the text; a value with a time part, such as
        // 1990-05-17T08:30:00, is caught by the DateTime fallback and keeps its date with no
        // time-zone shift.
        return null;
    }
}
