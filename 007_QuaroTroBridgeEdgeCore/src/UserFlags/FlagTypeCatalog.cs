/*
 * Holds a fixed list of patron flag labels and checks a candidate label against it. A label is
 * valid only if it matches an entry exactly, character for character.
 */
namespace QuaroTro.Bridge.Edge.Core.UserFlags;

/// <summary>
/// Static catalog of standard flag types that staff can apply to bar patrons.
/// </summary>
public static class FlagTypeCatalog
{
    /// <summary>
    /// The standard flag types available for bar incidents and patron notes.
    /// </summary>
    public static IReadOnlyList<string> FlagTypes { get; } =
    [
        "Aggressive When Intoxicated",
        "Tab Issues",
        "Unpaid Tab",
        "Payment Issues",
        "Credit Card Declined",
        "Fake ID Suspected",
        "Underage Drinking Attempt",
        "Age Verification Needed",
        "ID Verification Needed",
        "Disruptive Behavior",
        "Suspicious Behavior",
        "Theft Suspected",
        "Drug Activity Suspected",
        "Public Intoxication",
        "Harassment",
        "Sexual Harassment",
        "Verbal Abuse",
        "Physical Altercation",
        "Fighting",
        "Property Damage",
        "Trespassing",
        "Refused to Leave",
        "Weapon Possession",
        "Fraud",
        "Credit Card Fraud",
        "Chargeback",
        "Bounced Check",
        "Complaint Filed",
        "Customer Complaint",
        "Staff Concern",
        "Security Concern",
        "Repeat Offender",
        "Pattern of Issues",
        "VIP Status",
        "Special Attention Required",
        "Medical Alert",
        "Allergy Alert",
        "Other"
    ];

    /// <summary>
    /// Null, empty and whitespace-only input is rejected before the lookup. Otherwise the list is
    /// scanned with case-sensitive string equality and no trimming, so "unpaid tab" or "Unpaid Tab
    /// " with a trailing space returns false.
    /// </summary>
    public static bool IsValidFlagType(string flagType) =>
        !string.IsNullOrWhiteSpace(flagType) && FlagTypes.Contains(flagType);
}
