/*
 * Turns a pending cloud relay item into a ScanSession that is already at the Decided stage, with
 * its verdict, watch/ban result and barcode record filled in. Create parses the date of birth once
 * and passes it to RemoteScannerVerdictMapper.Map, so the age gate and the barcode record use the
 * same date. The ID number goes through RemoteScannerIdNumberNormalizer before it is stored. Text
 * fields are trimmed, and blank ones become null. The verdict mapper also uses ParseDob from here.
 */
using System.Globalization;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Core.Cloud.RemoteScanner;

/// <summary>
/// Builds a Kiosk-shaped ScanSession from a cloud relay item so Miniscanner, live views, and
/// audit logging are identical regardless of wedge vs Remote Scanner transport. Pure mapping
/// — no side effects.
/// </summary>
public static class RemoteScannerSessionFactory
{
    /// <param name="minimumAge">Minimum age passed to the verdict mapper.</param>
    /// <param name="cloudProfileId">
    /// Profile id already resolved by the cloud, when available.
    /// Otherwise the relay item's profile_id when positive.
    /// </param>
    public static ScanSession Create(
        RemoteScannerPendingItem pending,
        byte[]? webcamJpeg,
        DateTime capturedAtUtc,
        int minimumAge = 21,
        long? cloudProfileId = null)
    {
        ArgumentNullException.ThrowIfNull(pending);

        var scan = pending.Scan;
        // An empty array counts as no webcam image for the verdict, but it is still stored as
        // WebcamImage below.
        var hasWebcam = webcamJpeg is { Length: > 0 };
        var resolvedDob = ParseDob(scan.Dob);
        // Because the parsed date is passed in, Map does not parse it again. When it is null, Map
        // falls back to this same parser and also gets null, so a positive minimumAge makes the
        // verdict at least manual review.
        var decision = RemoteScannerVerdictMapper.Map(scan, hasWebcam, capturedAtUtc, minimumAge, resolvedDob);
        var watchBan = RemoteScannerVerdictMapper.MapWatchBan(scan);

        var normalizedIdNumber = RemoteScannerIdNumberNormalizer.Normalize(scan.IdNumber, scan.FirstName, scan.LastName);

        // Only fields the relay sends are filled in, and IdState feeds both JurisdictionCode and
        // State.
        var barcode = new ExtractedBarcodeData(
            FirstName: scan.FirstName,
            LastName: scan.LastName,
            MiddleName: null,
            DateOfBirth: resolvedDob,
            ExpirationDate: ParseDob(scan.ExpiryDate),
            IdNumber: normalizedIdNumber,
            JurisdictionCode: NullIfWhitespace(scan.IdState),
            Address: null,
            City: null,
            State: NullIfWhitespace(scan.IdState),
            PostalCode: null,
            RawData: null,
            Sex: NullIfWhitespace(scan.Sex),
            DocumentType: NullIfWhitespace(scan.DocumentType),
            Nationality: null,
            Rank: null,
            Branch: null,
            MilitaryCardFormat: null);

        // An explicit cloudProfileId wins. Otherwise the payload id is used only when it is above
        // zero, so 0 or a negative id becomes null.
        long? effectiveCloudProfileId =
            cloudProfileId ?? (scan.ProfileId is > 0 ? scan.ProfileId : null);

        return new ScanSession
        {
            SessionId = BuildSessionId(scan.ScanId, pending.QueueId),
            Stage = PipelineStage.Decided,
            ScannerFamily = ScannerFamily.Remote,
            CapturedAtUtc = capturedAtUtc,
            BarcodeData = barcode,
            Decision = decision,
            WebcamImage = webcamJpeg,
            WatchBanResult = watchBan,
            CloudProfileId = effectiveCloudProfileId,
            ReferenceProfileImageUrl = string.IsNullOrWhiteSpace(scan.ProfileImageUrl)
                ? null
                : scan.ProfileImageUrl.Trim(),
            ReferenceProfileImageAvailable = scan.HasProfileImage,
            ReferenceProfileImageIsPriorVisit = IsPriorVisitPortrait(scan.ProfileImageSource),
            ReferenceBackImageUrl = string.IsNullOrWhiteSpace(scan.BackImageUrl)
                ? null
                : scan.BackImageUrl.Trim(),
            CloudFlagsText = string.IsNullOrWhiteSpace(scan.Flags) ? null : scan.Flags.Trim(),
            RemoteStationName = string.IsNullOrWhiteSpace(pending.StationName) ? null : pending.StationName.Trim(),
            CloudSourceSessionId = ResolveCloudSourceSessionId(scan.SessionFolder),
        };
    }

    /// <summary>
    /// For example, scanId 17 and queueId 42 give "remote-17-42".
    /// </summary>
    public static string BuildSessionId(long scanId, long queueId) =>
        $"remote-{scanId}-{queueId}";

    /// <summary>
    /// True only when the trimmed source equals "bridge" in any case; null gives false.
    /// </summary>
    internal static bool IsPriorVisitPortrait(string? profileImageSource) =>
        string.Equals(profileImageSource?.Trim(), "bridge", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Derives the originating station session id from the last segment of the scan's
    /// session_folder. Handles trailing "/" and Windows "\" paths. Returns null when there
    /// is no usable folder.
    /// </summary>
    internal static string? ResolveCloudSourceSessionId(string? sessionFolder)
    {
        if (string.IsNullOrWhiteSpace(sessionFolder))
        {
            return null;
        }

        // Trailing separators are stripped first, so "C:\scans\abc123\" yields "abc123" rather
        // than an empty leaf. A value made only of separators ends up empty and returns null.
        var trimmed = sessionFolder.Trim().TrimEnd('/', '\\');
        if (trimmed.Length == 0)
        {
            return null;
        }

        // Taking the later of the two separator positions handles mixed paths. When neither is
        // present, split is -1 and the whole string is the leaf.
        var split = Math.Max(trimmed.LastIndexOf('/'), trimmed.LastIndexOf('\\'));
        var leaf = split >= 0 ? trimmed[(split + 1)..] : trimmed;
        return string.IsNullOrWhiteSpace(leaf) ? null : leaf;
    }

    internal static DateOnly? ParseDob(string? dob)
    {
        if (string.IsNullOrWhiteSpace(dob))
        {
            return null;
        }

        if (DateOnly.TryParse(dob, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            return date;
        }

        // This fallback handles full timestamps. The value is read as UTC, or converted to UTC
        // when it has an offset, before the date is taken, so "1990-05-01T23:30:00-05:00" gives
        // 1990-05-02.
        if (DateTime.TryParse(
                dob,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var dt))
        {
            return DateOnly.FromDateTime(dt);
        }

        return null;
    }

    /// <summary>
    /// Returns the trimmed value, not the original.
    /// </summary>
    private static string? NullIfWhitespace(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
