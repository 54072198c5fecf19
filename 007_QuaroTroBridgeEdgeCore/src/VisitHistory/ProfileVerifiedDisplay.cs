/*
 * Turns a nullable verification flag into badge text or a confirmation sentence, and returns null
 * for a null flag so the caller can leave the element out.
 */
namespace QuaroTro.Bridge.Edge.Core.VisitHistory;

public static class ProfileVerifiedDisplay
{
    public const string VerifiedPrefix = "✓ Verified";
    public const string UnverifiedPrefix = "⚠ Unverified";

    public static string? FormatBadge(bool? profileVerified)
        => profileVerified switch
        {
            true => VerifiedPrefix,
            false => UnverifiedPrefix,
            null => null
        };

    /// <summary>
    /// A false flag gives a warning line, not an empty one.
    /// </summary>
    public static string? FormatConfirmLine(bool? profileVerified)
        => profileVerified switch
        {
            true => "Identity verified by prior ID scan.",
            false => "⚠ Unverified profile — manual entry, ID not scanned.",
            null => null
        };
}
