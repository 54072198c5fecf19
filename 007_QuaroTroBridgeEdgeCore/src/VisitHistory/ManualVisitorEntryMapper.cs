namespace QuaroTro.Bridge.Edge.Core.VisitHistory;

/// <summary>
/// Pure mapper from (first name, last name, DOB, optional ID number) to a
/// <see cref="VisitHistoryEntry"/> with the sentinel session id = "manual:new".
/// </summary>
public static class ManualVisitorEntryMapper
{
    /// <summary>
    /// Literal sentinel value for synthetic "manual + new" entries.
    /// </summary>
    public const string NewVisitorSessionId = "manual:new";

    /// <summary>
    /// Requires non-blank first and last names; the ID number is optional and a blank one is stored
    /// as null rather than as an empty string.
    /// </summary>
    public static VisitHistoryEntry ToVisitHistoryEntry(
        string firstName,
        string lastName,
        DateOnly dateOfBirth,
        string? idNumber = null)
    {
        // Throws ArgumentNullException for null and ArgumentException for empty or whitespace,
        // before any trimming.
        ArgumentException.ThrowIfNullOrWhiteSpace(firstName);
        ArgumentException.ThrowIfNullOrWhiteSpace(lastName);

        // The entry has no folder, no verdict and a scan time of DateTime.MinValue, so in a
        // most-recent-first sort it always lands after real visits.
        return new VisitHistoryEntry(
            SessionId: NewVisitorSessionId,
            SessionFolder: string.Empty,
            FirstName: firstName.Trim(),
            LastName: lastName.Trim(),
            DateOfBirth: dateOfBirth,
            IdNumber: string.IsNullOrWhiteSpace(idNumber) ? null : idNumber.Trim(),
            ScannerFamily: null,
            ScanTimeLocal: DateTime.MinValue,
            ProfileVerified: false);
    }

    /// <summary>True when the entry's <see cref="VisitHistoryEntry.SessionId"/> is the synthetic manual-entry sentinel.</summary>
    public static bool IsNewVisitor(VisitHistoryEntry entry)
        => entry is not null
           && string.Equals(entry.SessionId, NewVisitorSessionId, StringComparison.Ordinal);
}
