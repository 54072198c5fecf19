// Bodies of the [GeneratedRegex] methods for .NET Framework 4.8, where no source generator
// writes them: each builds its Regex on first use from the attribute's pattern and options.
using System.Text.RegularExpressions;

namespace QuaroTro.Bridge.Edge.Core.Identity
{
    public static partial class AamvaLabelOcrExtractor
    {
        /// <summary>
        /// The ??= is unlocked, so racing threads may each build a Regex; each is built from the
        /// same pattern, and either one may be kept.
        /// </summary>
        private static Regex? _labelLastName;
        /// <summary>
        /// The label 1 line holds the surname, whose parts may be split by a space, tab or comma.
        /// </summary>
        private static partial Regex LabelLastName() => _labelLastName ??= new(@"^\s*1\s+(?<value>[A-Z][A-Z'\-]*(?:[ \t,][A-Z][A-Z'\-]*)*)\s*$", RegexOptions.CultureInvariant | RegexOptions.Multiline | RegexOptions.IgnoreCase);
        private static Regex? _labelGivenNames;
        /// <summary>
        /// The label 2 line holds the given names; unlike the surname, a comma ends the match.
        /// </summary>
        private static partial Regex LabelGivenNames() => _labelGivenNames ??= new(@"^\s*2\s+(?<value>[A-Z][A-Z'\-]*(?:[ \t]+[A-Z][A-Z'\-]*)*)\s*$", RegexOptions.CultureInvariant | RegexOptions.Multiline | RegexOptions.IgnoreCase);
        private static Regex? _labelDob;
        private static partial Regex LabelDob() => _labelDob ??= new(@"\b3\s*(?:DoB|DOB)?\s*(?<date>\d{1,2}/\d{1,2}/\d{2,4})\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static Regex? _labelExpiration;
        private static partial Regex LabelExpiration() => _labelExpiration ??= new(@"\b4b\s*(?:ExP|EXP|Exp)?\s*(?<date>\d{1,2}/\d{1,2}/\d{2,4})\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static Regex? _labelIssue;
        /// <summary>
        /// The lookahead stops 4b and 4d, and under IgnoreCase also 4B and 4D, from reading as the
        /// issue date; 4a or a bare 4 match.
        /// </summary>
        private static partial Regex LabelIssue() => _labelIssue ??= new(@"\b4(?![bdB])a?\s*(?:ISS|Iss|ss)?\s*(?<date>\d{1,2}/\d{1,2}/\d{2,4})\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static Regex? _labelIdNumber;
        /// <summary>
        /// Needs four or more characters after 4d, e.g. "4d DLN A123-45" gives A123-45.
        /// </summary>
        private static partial Regex LabelIdNumber() => _labelIdNumber ??= new(@"\b4d\s*(?:DLN)?\s*(?<value>[A-Z0-9][A-Z0-9\-]{3,})\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static Regex? _labelAddress;
        private static partial Regex LabelAddress() => _labelAddress ??= new(@"^\s*8\s+(?<value>.+?)\s*$", RegexOptions.CultureInvariant | RegexOptions.Multiline | RegexOptions.IgnoreCase);
        private static Regex? _labelSex;
        private static partial Regex LabelSex() => _labelSex ??= new(@"\b15\s*SEX\s*(?<value>[MFX])\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static Regex? _dateToken;
        /// <summary>
        /// Month 1-12 and day 1-31 are range-checked only singly, so 6/31/95 still matches.
        /// </summary>
        private static partial Regex DateToken() => _dateToken ??= new(@"\b(?<month>0?[1-9]|1[0-2])/(?<day>0?[1-9]|[12]\d|3[01])/(?<year>\d{2,4})\b", RegexOptions.CultureInvariant);
        private static Regex? _splitDateToken;
        /// <summary>
        /// A date broken by one stray separator, e.g. "06/1 5/1990" gives left 06/1 and right
        /// 5/1990.
        /// </summary>
        private static partial Regex SplitDateToken() => _splitDateToken ??= new(@"\b(?<left>\d{1,2}/\d{1,2})[:;.\s](?<right>\d{1,2}/\d{2,4})\b", RegexOptions.CultureInvariant);
        private static Regex? _addressCityLine;
        private static partial Regex AddressCityLine() => _addressCityLine ??= new(@"\b(?<city>[A-Z][A-Z \t\.]+),\s*(?<state>[A-Z]{2})\s+(?<zip>\d{5})(?:-\d{4})?\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static Regex? _stateInAddress;
        /// <summary>
        /// Without IgnoreCase, only upper-case codes before a five-digit zip match.
        /// </summary>
        private static partial Regex StateInAddress() => _stateInAddress ??= new(@"\b(?<state>[A-Z]{2})\s+\d{5}\b", RegexOptions.CultureInvariant);
        private static Regex? _stateInHeader;
        /// <summary>
        /// Takes the two letters between "bmv." and ".gov".
        /// </summary>
        private static partial Regex StateInHeader() => _stateInHeader ??= new(@"\bbmv\.(?<state>[A-Z]{2})\.gov\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static Regex? _postalCode;
        private static partial Regex PostalCode() => _postalCode ??= new(@"\b\d{5}(?:-\d{4})?\b", RegexOptions.CultureInvariant);
    }
}
