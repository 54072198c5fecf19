using System.Globalization;

namespace QuaroTro.Bridge.Edge.Core.WatchBan;

/// <summary>
/// Local identity comparison for watch/ban rows. Mirror of the server-side rule used by the
/// cloud entry flow — kept here so the edge cache and SQLite store can short-circuit duplicate
/// inserts without a round-trip, and so a verified server HTTP 409 can map back to an existing
/// local row.
///
/// Match order:
///   1. Non-empty ID numbers, case-insensitive equality.
///   2. Otherwise, exact DOB + last name (case-insensitive) + first name when both rows have it.
///   3. Otherwise, exact full first+last name when no DOB is present on either row.
///
/// Two null/empty IDs and no DOB used to be treated as "matching empty". That collapsed any
/// ID-less row onto the first one in the list; the new rule refuses to match when there
/// is no usable identity material on both sides.
/// </summary>
public static class WatchBanIdentityMatcher
{
    /// <summary>
    /// Entries on different lists never match, even with an identical ID.
    /// </summary>
    public static bool SameIdentity(WatchBanEntry a, WatchBanEntry b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);

        if (a.ListType != b.ListType)
        {
            return false;
        }

        return SameIdentity(
            a.ListType,
            a.IdNumber, a.FirstName, a.LastName, a.DateOfBirth,
            b.IdNumber, b.FirstName, b.LastName, b.DateOfBirth);
    }

    public static bool SameIdentity(
        WatchBanListType listType,
        string? idNumber,
        string? firstName,
        string? lastName,
        DateOnly? dateOfBirth,
        WatchBanSyncRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        DateOnly? requestDob = null;
        // An unparseable DOB string is treated as no DOB, which moves matching to the name-only
        // rule rather than failing.
        if (!string.IsNullOrWhiteSpace(request.DateOfBirth)
            && DateOnly.TryParse(request.DateOfBirth, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            requestDob = parsed;
        }

        return SameIdentity(
            listType,
            idNumber, firstName, lastName, dateOfBirth,
            request.IdNumber, request.FirstName, request.LastName, requestDob);
    }

    public static bool SameIdentity(
        WatchBanListType listTypeA,
        string? idA, string? firstA, string? lastA, DateOnly? dobA,
        string? idB, string? firstB, string? lastB, DateOnly? dobB)
    {
        var trimmedIdA = Trim(idA);
        var trimmedIdB = Trim(idB);

        // When both sides have an ID, the ID alone decides: "ab12" matches "AB12" even when the
        // names differ.
        if (!string.IsNullOrEmpty(trimmedIdA) && !string.IsNullOrEmpty(trimmedIdB))
        {
            return string.Equals(trimmedIdA, trimmedIdB, StringComparison.OrdinalIgnoreCase);
        }

        var trimmedFirstA = Trim(firstA);
        var trimmedFirstB = Trim(firstB);
        var trimmedLastA = Trim(lastA);
        var trimmedLastB = Trim(lastB);

        // When DOB and last name are present on both sides, first names are compared only if both
        // are known. Smith/1990-01-01 with first name Ann matches Smith/1990-01-01 with no first
        // name.
        if (!string.IsNullOrEmpty(trimmedLastA)
            && !string.IsNullOrEmpty(trimmedLastB)
            && dobA is { } dobAValue
            && dobB is { } dobBValue)
        {
            return string.Equals(trimmedLastA, trimmedLastB, StringComparison.OrdinalIgnoreCase)
                   && dobAValue == dobBValue
                   && (string.IsNullOrEmpty(trimmedFirstA)
                       || string.IsNullOrEmpty(trimmedFirstB)
                       || string.Equals(trimmedFirstA, trimmedFirstB, StringComparison.OrdinalIgnoreCase));
        }

        // When only one side has an ID, the name-only rule is not used, so an ID-bearing row
        // cannot match an ID-less one by name alone.
        if (!string.IsNullOrEmpty(trimmedIdA) || !string.IsNullOrEmpty(trimmedIdB))
        {
            return false;
        }

        // Strongest remaining identifier: full first + last name with no DOB on either row.
        // Two ID-less, DOB-less rows with the same name still count as the same person —
        // staff might re-enter the record without a DOB and that must not bypass the guard.
        return dobA is null
               && dobB is null
               && !string.IsNullOrEmpty(trimmedFirstA)
               && !string.IsNullOrEmpty(trimmedFirstB)
               && !string.IsNullOrEmpty(trimmedLastA)
               && !string.IsNullOrEmpty(trimmedLastB)
               && string.Equals(trimmedFirstA, trimmedFirstB, StringComparison.OrdinalIgnoreCase)
               && string.Equals(trimmedLastA, trimmedLastB, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compute the canonical identity key for watch/ban rows: the list type plus the
    /// upper-cased ID number when present, otherwise the upper-cased names and the DOB
    /// (or "*" when no DOB is known).
    /// </summary>
    public static string BuildIdentityKey(
        WatchBanListType listType,
        string? idNumber,
        string? firstName,
        string? lastName,
        DateOnly? dateOfBirth)
    {
        // The ID form and the name form never collide because of the "id:" and "nm:" tags. For
        // example, Ban:id:X123 versus Ban:nm:ANN|SMITH|*.
        var trimmedId = Trim(idNumber);
        if (!string.IsNullOrEmpty(trimmedId))
        {
            return $"{listType}:id:{trimmedId.ToUpperInvariant()}";
        }

        // Missing names become empty strings, so Ban:nm:|SMITH|1990-01-01 is still a valid key.
        var trimmedFirst = Trim(firstName)?.ToUpperInvariant() ?? string.Empty;
        var trimmedLast = Trim(lastName)?.ToUpperInvariant() ?? string.Empty;
        // "*" marks an unknown DOB, so a row without a DOB keys differently from any dated row
        // with the same name.
        var dobKey = dateOfBirth?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "*";

        return $"{listType}:nm:{trimmedFirst}|{trimmedLast}|{dobKey}";
    }

    public static string BuildIdentityKey(WatchBanEntry entry)
    {
        return BuildIdentityKey(entry.ListType, entry.IdNumber, entry.FirstName, entry.LastName, entry.DateOfBirth);
    }

    private static string? Trim(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
