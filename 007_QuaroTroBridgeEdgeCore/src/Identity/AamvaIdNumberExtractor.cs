using System.Text.RegularExpressions;

namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// Pulls a human-readable ID number out of the raw AAMVA PDF417 string, falling back to an MRZ
/// document number when the barcode yields none.
///
/// AAMVA encodes the document number as DAQ followed by the number and then terminated by another
/// D-prefixed field tag. The greedy fallback capture occasionally picks up the literal tag too, so
/// we scan that captured value to strip it.
/// </summary>
public static class AamvaIdNumberExtractor
{
    /// <summary>
    /// The value is captured lazily up to the next D-plus-two-letters tag, a line break, or the end
    /// of input, matched case-insensitively.
    /// </summary>
    private const string PrimaryPattern = @"D[L]?AQ\s*([A-Z0-9\- ]+?)(?=D[A-Z]{2}\b|\s+D[A-Z]{2}\b|$|\r|\n)";
    /// <summary>
    /// This is used only when Primary fails; it is greedy and can run on into the following fields,
    /// which the Leak scan then trims.
    /// </summary>
    private const string FallbackPattern = @"D[L]?AQ\s*([A-Z0-9\- ]+)";
    private const string LeakPattern = @"D[A-Z]{2}";
    private const string CleanerPattern = @"[^A-Z0-9\- ]";

    private static readonly Regex Primary = new(
        PrimaryPattern,
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex Fallback = new(
        FallbackPattern,
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex Leak = new(
        LeakPattern,
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex Cleaner = new(
        CleanerPattern,
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns the ID number, or <c>null</c> when neither DAQ nor a plausible ID is present. The
    /// fallback chain:
    ///   1. AAMVA DAQ token, captured non-greedily up to the next field tag / newline.
    ///   2. The MRZ document number, if supplied by the caller.
    ///   3. <c>null</c>.
    /// </summary>
    public static string? Extract(string? rawAamva, string? mrzDocumentNumber = null)
    {
        var fromAamva = ExtractFromRawAamva(rawAamva);
        if (!string.IsNullOrWhiteSpace(fromAamva))
        {
            return fromAamva;
        }

        // The MRZ value is used only when the barcode yields nothing, and it is trimmed but not
        // cleaned.
        if (!string.IsNullOrWhiteSpace(mrzDocumentNumber))
        {
            return mrzDocumentNumber.Trim();
        }

        return null;
    }

    /// <summary>
    /// Pure AAMVA extraction without the MRZ fallback.
    /// </summary>
    public static string? ExtractFromRawAamva(string? rawAamva)
    {
        if (string.IsNullOrWhiteSpace(rawAamva))
        {
            return null;
        }

        var m = Primary.Match(rawAamva);
        var usedFallback = !m.Success;
        if (!m.Success)
        {
            m = Fallback.Match(rawAamva);
        }
        if (!m.Success)
        {
            return null;
        }

        var value = m.Groups[1].Value;
        // Scan inside a greedy fallback capture to slice off any field tag that leaked in.
        var leak = Leak.Match(value);
        // A tag at index 0 is not cut, since cutting there would empty the value.
        if (usedFallback && leak.Success && leak.Index > 0)
        {
            value = value[..leak.Index];
        }

        // Cleaning runs after the tag cut, and it removes anything outside letters, digits, hyphen
        // and space; an empty result becomes null.
        value = Cleaner.Replace(value, string.Empty).Trim();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
