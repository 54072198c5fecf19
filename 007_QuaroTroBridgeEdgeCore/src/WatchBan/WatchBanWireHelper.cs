/*
 * Converts watch/ban add payloads to and from their wire form and builds local cache entries from
 * them. Building and re-normalizing a request both pass retention through NormalizeRetention and
 * the added date through FormatAddedDateUtc, so the wire fields come out in one shape on either
 * path. ToEntryFromSyncRequest reads a request back into an entry without applying the default day
 * count. Every method is static and keeps no state.
 */
using System;
using System.Globalization;

namespace QuaroTro.Bridge.Edge.Core.WatchBan;

/// <summary>
/// Pure helpers for Tallania add/remove wire payloads and local entry construction.
/// </summary>
public static class WatchBanWireHelper
{
    /// <summary>Default permanence days when legacy coerce requires a positive value.</summary>
    public const int DefaultRetentionDays = 30;

    /// <summary>UTC <c>Y-m-d H:i:s</c> for bridge.js <c>parseBridgeDate</c>.</summary>
    public static string FormatAddedDateUtc(DateTime value)
    {
        // Unspecified kind is treated as already UTC and left unshifted; only a Local value is
        // converted.
        var utc = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };
        // Invariant culture fixes the separators whatever the host culture is, and the format
        // drops fractional seconds.
        return utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Normalizes retention for wire payloads. Permanent → 0 days; non-positive days fall back to
    /// <see cref="DefaultRetentionDays"/>.
    /// </summary>
    public static (int RetentionDays, bool IsPermanent) NormalizeRetention(int retentionDays, bool isPermanent)
    {
        // Permanence overrides any day count, so (45, true) becomes (0, true).
        if (isPermanent)
        {
            return (0, true);
        }

        // Zero or negative days on a non-permanent entry fall back to the default, so (0, false)
        // and (-5, false) both become (30, false), while (7, false) stays as it is.
        if (retentionDays <= 0)
        {
            return (DefaultRetentionDays, false);
        }

        return (retentionDays, false);
    }

    /// <summary>True when submit-time fields pass Tallania/PHP validation.</summary>
    public static bool IsValidRetentionForSubmit(int retentionDays, bool isPermanent) =>
        isPermanent || retentionDays > 0;

    /// <summary>
    /// Builds a minimal add payload with Tallania fork retention fields.
    /// </summary>
    public static WatchBanSyncRequest BuildAddSyncRequest(
        string idNumber,
        string firstName,
        string lastName,
        DateOnly? dateOfBirth,
        string? reason,
        int retentionDays,
        bool isPermanent,
        DateTime addedAtUtc,
        string? addedBy)
    {
        var (normalizedDays, normalizedPermanent) = NormalizeRetention(retentionDays, isPermanent);
        return new WatchBanSyncRequest(
            "add",
            idNumber,
            firstName,
            lastName,
            dateOfBirth?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            reason,
            null)
        {
            AddedDate = FormatAddedDateUtc(addedAtUtc),
            AddedBy = addedBy,
            RetentionDays = normalizedDays,
            IsPermanent = normalizedPermanent
        };
    }

    /// <summary>Re-applies retention normalization before serialization (Tallania coerce law).</summary>
    public static WatchBanSyncRequest NormalizeSyncRequest(WatchBanSyncRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var addedAt = DateTime.UtcNow;
        // AssumeUniversal reads a string with no offset as UTC, and AdjustToUniversal converts one
        // with an offset and marks the result as Utc. FormatAddedDateUtc then leaves it unshifted.
        // A missing or unparseable date is replaced by the current time.
        if (!string.IsNullOrWhiteSpace(request.AddedDate)
            && DateTime.TryParse(request.AddedDate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsedAdded))
        {
            addedAt = parsedAdded;
        }

        // Missing values count as 0 and false, which NormalizeRetention turns into 30 days, not
        // permanent.
        var retention = request.RetentionDays ?? 0;
        var permanent = request.IsPermanent ?? false;
        var (normalizedDays, normalizedPermanent) = NormalizeRetention(retention, permanent);

        // The with expression yields a new record in which only these three fields change.
        return request with
        {
            AddedDate = FormatAddedDateUtc(addedAt),
            RetentionDays = normalizedDays,
            IsPermanent = normalizedPermanent
        };
    }

    /// <summary>Map add payload to local cache entry.</summary>
    public static WatchBanEntry ToEntryFromSyncRequest(WatchBanSyncRequest request, WatchBanListType listType, DateTime? addedAtUtc = null)
    {
        ArgumentNullException.ThrowIfNull(request);

        DateOnly? dob = null;
        // A DOB that is unparseable becomes null rather than throwing.
        if (!string.IsNullOrWhiteSpace(request.DateOfBirth)
            && DateOnly.TryParse(request.DateOfBirth, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDob))
        {
            dob = parsedDob;
        }

        // The addedAtUtc argument applies only when the request has no parseable AddedDate,
        // because the request's own date wins.
        var added = addedAtUtc ?? DateTime.UtcNow;
        if (!string.IsNullOrWhiteSpace(request.AddedDate)
            && DateTime.TryParse(request.AddedDate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsedAdded))
        {
            added = parsedAdded;
        }

        // Unlike NormalizeSyncRequest, no 30-day default is applied here, so a missing
        // RetentionDays stays 0.
        var retentionDays = request.RetentionDays ?? 0;
        var isPermanent = request.IsPermanent ?? false;

        // Permanent entries always store 0 retention days, and both source tenant fields are
        // always null for entries built here.
        return new WatchBanEntry(
            IdNumber: request.IdNumber,
            LastName: request.LastName,
            FirstName: request.FirstName,
            DateOfBirth: dob,
            ListType: listType,
            Reason: request.Reason,
            AddedAtUtc: added,
            AddedBy: request.AddedBy,
            RetentionDays: isPermanent ? 0 : retentionDays,
            IsPermanent: isPermanent,
            SourceTenantSerial: null,
            SourceTenantDisplayName: null);
    }
}
