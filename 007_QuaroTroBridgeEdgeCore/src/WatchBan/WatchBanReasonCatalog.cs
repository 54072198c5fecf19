/*
 * Holds fixed, ordered reason lists for the ban and watch list types, picks the list for a given
 * type and checks whether a reason belongs to it. Both lists end with "Other", and "Bounced Check"
 * appears in each.
 */
using System.Collections.Generic;

namespace QuaroTro.Bridge.Edge.Core.WatchBan;

/// <summary>
/// Curated dropdown reasons for the Watchlist / Banlist add page.
/// </summary>
public static class WatchBanReasonCatalog
{
    public static IReadOnlyList<string> BanReasons { get; } = new[]
    {
        "Aggressive Behavior",
        "Fake ID",
        "Underage Drinking",
        "Theft",
        "Disruptive Behavior",
        "Violence",
        "Physical Altercation",
        "Verbal Abuse",
        "Drug Use",
        "Drug Dealing",
        "Public Intoxication",
        "Harassment",
        "Sexual Harassment",
        "Property Damage",
        "Trespassing",
        "Refused to Leave",
        "Fighting",
        "Weapon Possession",
        "Fraud",
        "Credit Card Fraud",
        "Chargeback",
        "Bounced Check",
        "No Payment",
        "Other",
    };

    public static IReadOnlyList<string> WatchReasons { get; } = new[]
    {
        "Suspicious Behavior",
        "Previous Issues",
        "Tab Issues",
        "Monitor Entry",
        "Unpaid Tab",
        "Payment Issues",
        "Credit Card Declined",
        "Bounced Check",
        "Previous Dispute",
        "Complaint Filed",
        "Customer Complaint",
        "Staff Concern",
        "Security Concern",
        "Age Verification Needed",
        "ID Verification Needed",
        "Repeat Offender",
        "Pattern of Issues",
        "VIP Status",
        "Special Attention Required",
        "Medical Alert",
        "Allergy Alert",
        "Other",
    };

    /// <summary>
    /// Any list type other than Ban or Watch gets an empty list, so IsValidReason returns false for
    /// every reason on it.
    /// </summary>
    public static IReadOnlyList<string> GetReasons(WatchBanListType listType) => listType switch
    {
        WatchBanListType.Ban => BanReasons,
        WatchBanListType.Watch => WatchReasons,
        _ => System.Array.Empty<string>(),
    };

    /// <summary>
    /// Membership is an exact, case-sensitive match with no trimming. "Theft" passes for Ban, while
    /// "theft" or " Theft" fail, and a null or blank reason fails before the lookup.
    /// </summary>
    public static bool IsValidReason(WatchBanListType listType, string? reason)
        => !string.IsNullOrWhiteSpace(reason) && GetReasons(listType).Contains(reason);
}
