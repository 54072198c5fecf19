/*
 * Decides whether a session's metadata JSON describes an unknown scan. That is the case when its
 * note property is exactly unknown_scan and it carries no identity data. The path overload checks
 * that the file exists, reads it through the session store, parses it with trailing commas and
 * comments allowed, and passes the root to the element overload. Any missing file, empty text or
 * parse error counts as not an unknown scan, so such sessions are treated as real.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Storage;

public static class UnknownScanClassifier
{
    public const string UnknownScanNote = "unknown_scan";

    private static readonly JsonDocumentOptions JsonOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip
    };

    /// <summary>
    /// The note must match exactly, with case counting. Each of first_name, last_name, id_number
    /// and dob must be absent, JSON null, or a blank string. A number or object in any of them
    /// means a real session.
    /// </summary>
    public static bool IsUnknownScan(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (!HasStringValue(root, "note", UnknownScanNote))
        {
            return false;
        }

        return IsNullOrAbsent(root, "first_name")
               && IsNullOrAbsent(root, "last_name")
               && IsNullOrAbsent(root, "id_number")
               && IsNullOrAbsent(root, "dob");
    }

    public static bool IsUnknownScan(string metaJsonPath, ILogger logger, ISessionStore store)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(store);

        // Existence is checked on the file system before the read goes through the store.
        if (string.IsNullOrWhiteSpace(metaJsonPath) || !File.Exists(metaJsonPath))
        {
            return false;
        }

        try
        {
            var stream = store.ReadText(metaJsonPath);
            if (string.IsNullOrWhiteSpace(stream))
            {
                return false;
            }

            using var doc = JsonDocument.Parse(stream, JsonOptions);
            return IsUnknownScan(doc.RootElement);
        }
        catch (Exception ex)
        {
            logger.LogDebug(
                ex,
                "unknown_scan probe failed for {File}; treating as a real session",
                Path.GetFileName(metaJsonPath));
            return false;
        }
    }

    private static bool HasStringValue(JsonElement root, string propertyName, string expected)
    {
        if (!root.TryGetProperty(propertyName, out var value))
        {
            return false;
        }

        return value.ValueKind == JsonValueKind.String
               && string.Equals(value.GetString(), expected, StringComparison.Ordinal);
    }

    private static bool IsNullOrAbsent(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var value))
        {
            return true;
        }

        if (value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return true;
        }

        // Whitespace-only strings count as empty, so a last_name of "  " still qualifies as no
        // identity data.
        return value.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(value.GetString());
    }
}
