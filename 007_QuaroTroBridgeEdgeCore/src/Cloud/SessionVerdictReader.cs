using System.Text.Json;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>Reads what the upload needs to know about a session's outcome from its meta.json.</summary>
public static class SessionVerdictReader
{
    /// <summary>
    /// True when the session has to go up as an unknown scan: its meta names nobody (no first and
    /// last name and no ID number, e.g. after the ingest identity filter withheld an incomplete
    /// identity) or its decision flagged an unknown document. Unreadable meta is not forced.
    /// </summary>
    public static bool ShouldForceUnknownUpload(string? metaJson)
    {
        if (string.IsNullOrWhiteSpace(metaJson))
            return false;

        try
        {
            using var doc = JsonDocument.Parse(metaJson!);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return false;

            if (root.TryGetProperty("reasons", out var reasons)
                && reasons.ValueKind == JsonValueKind.Array
                && reasons.EnumerateArray().Any(r => r.ValueKind == JsonValueKind.String && r.GetString() == "UnknownDocument"))
            {
                return true;
            }

            var hasName = HasText(root, "first_name") && HasText(root, "last_name");
            return !hasName && !HasText(root, "id_number");
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool HasText(JsonElement root, string name)
        => root.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.String
           && !string.IsNullOrWhiteSpace(value.GetString());
}
