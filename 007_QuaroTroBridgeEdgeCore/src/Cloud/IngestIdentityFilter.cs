/*
 * Removes identity fields from a JSON metadata object, choosing which to remove by what it already
 * holds. If first and last name are both non-blank strings but dob is not, only id_number is
 * dropped. If either name is missing, all five identity keys are dropped. If names and dob are all
 * present, nothing changes. Blank, unparsable or non-object input comes back unchanged with no
 * removed keys.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

public sealed record IngestIdentityFilterResult(string MetaJson, string[] RemovedKeys)
{
    public bool WasFiltered => RemovedKeys.Length > 0;
}

public static class IngestIdentityFilter
{
    private const string FirstName = "first_name";
    private const string LastName = "last_name";
    private const string MiddleInitial = "middle_initial";
    private const string Dob = "dob";
    private const string IdNumber = "id_number";

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    public static IngestIdentityFilterResult Apply(string? metaJson)
    {
        var raw = metaJson ?? string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new IngestIdentityFilterResult(raw, Array.Empty<string>());
        }

        JsonNode? root;
        try
        {
            root = JsonNode.Parse(raw);
        }
        catch (JsonException)
        {
            return new IngestIdentityFilterResult(raw, Array.Empty<string>());
        }

        if (root is not JsonObject obj)
        {
            return new IngestIdentityFilterResult(raw, Array.Empty<string>());
        }

        // Both names must be non-blank strings; for example, a first_name with an empty last_name
        // counts as no name and triggers full removal.
        var hasDecodedName = HasNonEmptyString(obj, FirstName) && HasNonEmptyString(obj, LastName);
        var hasDecodedDob = HasNonEmptyString(obj, Dob);

        string[] candidateKeys;
        if (hasDecodedName && !hasDecodedDob)
        {
            candidateKeys = new[] { IdNumber };
        }
        else if (!hasDecodedName)
        {
            candidateKeys = new[] { FirstName, LastName, MiddleInitial, Dob, IdNumber };
        }
        else
        {
            return new IngestIdentityFilterResult(raw, Array.Empty<string>());
        }

        var removed = new List<string>(candidateKeys.Length);
        foreach (var key in candidateKeys)
        {
            if (obj.Remove(key))
            {
                removed.Add(key);
            }
        }

        // Nothing matched, so the caller gets the original text byte for byte instead of a
        // re-serialized copy.
        if (removed.Count == 0)
        {
            return new IngestIdentityFilterResult(raw, Array.Empty<string>());
        }

        return new IngestIdentityFilterResult(obj.ToJsonString(SerializerOptions), removed.ToArray());
    }

    private static bool HasNonEmptyString(JsonObject obj, string key)
    {
        // A number, object or null under the key is not a string value, so it counts as absent.
        if (obj.TryGetPropertyValue(key, out var node)
            && node is JsonValue value
            && value.TryGetValue<string>(out var raw))
        {
            return !string.IsNullOrWhiteSpace(raw);
        }

        return false;
    }
}
