using System.Text.RegularExpressions;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Central place to redact PII (first_name, last_name, name, id_number, dob) from log lines.
/// Every catch-and-log block that touches attacker-controlled or PII-bearing fields should
/// pass its message through <see cref="Redact"/> before logging.
/// </summary>
public static class PiiRedactor
{
    /// <summary>
    /// Replaces PII values in log messages with [REDACTED]. Handles common patterns:
    /// first_name=&lt;value&gt;, last_name=&lt;value&gt;, name=&lt;value&gt;, dob=&lt;value&gt;, id_number=&lt;value&gt;, and bare id= fields.
    /// </summary>
    public static string Redact(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }

        // The order matters: the earlier patterns have to mask values before IdBare and IsoDate
        // run on what is left.
        var redacted = FirstName.Replace(text, "$1[REDACTED]");
        redacted = LastName.Replace(redacted, "$1[REDACTED]");
        // The name pattern also matches the "name" part of first_name and last_name, so their
        // values are masked again even if the earlier passes miss them.
        redacted = Name.Replace(redacted, "$1[REDACTED]");
        redacted = Dob.Replace(redacted, "$1[REDACTED]");
        redacted = IdNumber.Replace(redacted, "$1[REDACTED]");
        // The value match is case-insensitive and covers only letters, digits and hyphens, so in
        // "id=AB-12/3" only "AB-12" is replaced.
        redacted = IdBare.Replace(redacted, "id=[REDACTED]");
        redacted = IsoDate.Replace(redacted, "[DATE]");

        return redacted;
    }

    public static string SafePreview(string? input)
    {
        if (string.IsNullOrEmpty(input))
        {
            // Both null and empty input give "<null>", unlike Redact, which returns an empty
            // string for both.
            return "<null>";
        }

        // Each digit becomes X before the text is cut, so "ID 12345" is shown as "ID XXXXX"; any
        // text longer than 20 characters is cut to 20 and followed by "...".
        var collapsed = AllDigits.Replace(input, "X").Replace("\r", " ").Replace("\n", " ");
        return collapsed.Length > 20 ? collapsed[..20] + "..." : collapsed;
    }

    private static readonly Regex FirstName = new(
        @"(?i)(first[_\-= ]+)(\S+)",
        RegexOptions.Compiled);
    private static readonly Regex LastName = new(
        @"(?i)(last[_\-= ]+)(\S+)",
        RegexOptions.Compiled);
    private static readonly Regex Name = new(
        @"(?i)(name[_\-= ]+)(\S+)",
        RegexOptions.Compiled);
    private static readonly Regex Dob = new(
        @"(?i)(dob[_\-= ]+)(\S+)",
        RegexOptions.Compiled);
    private static readonly Regex IdNumber = new(
        @"(?i)(id_number[_\-= ]+)(\S+)",
        RegexOptions.Compiled);
    private static readonly Regex IdBare = new(
        @"(?i)\bid\s*=\s*([A-Z0-9\-]+)",
        RegexOptions.Compiled);
    private static readonly Regex IsoDate = new(
        @"\b\d{4}-\d{2}-\d{2}\b",
        RegexOptions.Compiled);
    private static readonly Regex AllDigits = new(
        @"\d",
        RegexOptions.Compiled);
}
