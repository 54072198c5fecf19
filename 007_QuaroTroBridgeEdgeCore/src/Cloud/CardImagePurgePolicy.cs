using System.Globalization;
using System.Text.Json;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>Whether an uploaded session's readable card images go at the business-day boundary.</summary>
public enum CardImagePurgeDecision
{
    Keep,
    Purge,
}

/// <summary>
/// Readable card images (the front and back of the ID) of an uploaded session are kept for the
/// operating day they were captured in. Once the session is tied to a cloud profile and was
/// captured before the current business day began, they are purged.
/// </summary>
public static class CardImagePurgePolicy
{
    /// <summary>Session files that show the card itself.</summary>
    public static IReadOnlyList<string> ReadableCardFiles { get; } = new[] { "front.jpg", "back.jpg", "profile.jpg" };

    /// <summary>
    /// Reads <c>captured_at_utc</c> and whether <c>profile_id</c> is set from a session's meta.json.
    /// False when the text is not a JSON object with a readable capture time.
    /// </summary>
    public static bool TryReadMeta(string? metaJson, out DateTime capturedAtUtc, out bool hasProfileId)
    {
        capturedAtUtc = default;
        hasProfileId = false;
        if (string.IsNullOrWhiteSpace(metaJson))
            return false;

        try
        {
            using var doc = JsonDocument.Parse(metaJson!);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("captured_at_utc", out var captured)
                || captured.ValueKind != JsonValueKind.String
                || !DateTime.TryParse(captured.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out capturedAtUtc))
            {
                return false;
            }

            hasProfileId = root.TryGetProperty("profile_id", out var profile)
                           && (profile.ValueKind == JsonValueKind.Number
                               || (profile.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(profile.GetString())));
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static CardImagePurgeDecision Decide(DateTime capturedAtUtc, bool hasProfileId, DateTime businessDayStartUtc)
        => hasProfileId && capturedAtUtc < businessDayStartUtc ? CardImagePurgeDecision.Purge : CardImagePurgeDecision.Keep;
}
