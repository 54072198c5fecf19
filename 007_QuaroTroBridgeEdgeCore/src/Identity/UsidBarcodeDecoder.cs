using QuaroTro.Bridge.Edge.Core.Identity.Dod;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// Decodes US Military ID back-of-card barcode data. The payload is treated as
/// a Base-32 (0-9a-v) blob in which dates are stored as 4-character day counters.
/// </summary>
/// <remarks>
/// <para>
/// Every 4-character window is probed for a Base-32 day counter (days since 1000-01-01).
/// </para>
/// <para>
/// Plausibility filter: dates must fall in 1920..2060. The first date giving an age
/// between 14 and 110 years is taken as the date of birth; the first later date in
/// the future is taken as the expiration date.
/// </para>
/// </remarks>
public sealed class UsidBarcodeDecoder : IBarcodeDecoder
{
    // Loose year envelope; the age filter (MinAgeYears / MaxAgeYears) is what
    // separates DOB-plausible dates from it.
    internal const int MinAgeYears = 14;
    internal const int MaxAgeYears = 110;
    internal const int MinDateYear = 1920;
    internal const int MaxDateYear = 2060;

    private readonly ILogger<UsidBarcodeDecoder> _logger;
    private readonly TimeProvider _timeProvider;

    public UsidBarcodeDecoder(ILogger<UsidBarcodeDecoder> logger, TimeProvider? timeProvider = null)
    {
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public ExtractedBarcodeData? Decode(string rawBarcodeData)
    {
        if (!UsidDetector.IsUsid(rawBarcodeData))
        {
            return null;
        }

        var payload = rawBarcodeData.Trim();
        var today = DateOnly.FromDateTime(_timeProvider.GetUtcNow().UtcDateTime);

        DateOnly? dob = null;
        DateOnly? expiry = null;

        // Every offset whose 4-character window fits is tried. A payload of length 100 probes
        // offsets 0..96, and windows overlap by three characters.
        for (var offset = 0; offset + 4 <= payload.Length; offset++)
        {
            var candidate = DodBase32.DecodeBase32Date(payload, offset);
            if (candidate is null)
            {
                continue;
            }

            var year = candidate.Value.Year;
            // Decoded counters can reach about 1,048,575 days past 1000-01-01. This is far beyond
            // the envelope, so most windows are dropped here.
            if (year < MinDateYear || year > MaxDateYear)
            {
                continue;
            }

            // DOB wins over expiry for a past date. A date that passes the age test is never
            // considered for expiry, because of the continue.
            if (dob is null && IsPlausibleDob(candidate.Value, today))
            {
                dob = candidate.Value;
                continue;
            }

            // Only a strictly future date counts, so a date equal to today is skipped. Expiry may
            // come before or after the DOB in the payload.
            if (expiry is null && candidate.Value > today)
            {
                expiry = candidate.Value;
            }

            // Stops scanning once both dates are found. Later windows cannot replace the first
            // match.
            if (dob is not null && expiry is not null)
            {
                break;
            }
        }

        // Only the length and presence flags are logged, never the dates or the payload itself.
        _logger.LogInformation(
            "UsidBarcodeDecoder: parsed USID payload (length={Length}, hasDob={HasDob}, hasExpiry={HasExpiry})",
            payload.Length,
            dob is not null,
            expiry is not null);

        // The payload carries no readable names or identifiers; only the dates
        // are set and the record is stamped with the "USID" reason.
        return new ExtractedBarcodeData(
            FirstName: null,
            LastName: null,
            MiddleName: null,
            DateOfBirth: dob,
            ExpirationDate: expiry,
            Sex: null,
            JurisdictionCode: "US",
            Address: null,
            City: null,
            State: null,
            PostalCode: null,
            RawData: payload,
            DocumentType: "MILITARY_ID",
            Nationality: "USA",
            IdNumber: null,
            MilitaryCardFormat: "USID");
    }

    public string? DecodeMrz(string rawMrzData)
    {
        // Returns the trimmed input, or null when it is blank.
        if (string.IsNullOrWhiteSpace(rawMrzData))
        {
            return null;
        }

        return rawMrzData.Trim();
    }

    /// <summary>
    /// Completed years of age. With today 2025-03-01, a birth date of 2011-03-02 gives 14, minus 1
    /// because the birthday has not yet passed, so 13. That is below MinAgeYears and the date is
    /// rejected.
    /// </summary>
    private static bool IsPlausibleDob(DateOnly candidate, DateOnly today)
    {
        // A future date is never a birth date, so such dates stay available for expiry.
        if (candidate > today)
        {
            return false;
        }

        var age = today.Year - candidate.Year;
        if (today < candidate.AddYears(age))
        {
            age--;
        }

        return age >= MinAgeYears && age <= MaxAgeYears;
    }
}
