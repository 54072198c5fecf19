// Stand-in for the MMM.Readers document-reader SDK: its codeline reader. Parses the ICAO 9303 machine
// readable zone of a placed document (codeline.txt: TD1 3x30, TD2 2x36, TD3 2x44 characters) into the
// SDK's CodelineData and checks its check digits. Other codelines (e.g. the one-line driving licence
// codeline) are delivered as lines only. Years stay two-digit, as the document prints them.
using System;
using System.Linq;

namespace MMM.Readers
{
    internal static class Mrz
    {
        public static CodelineData Parse(string text)
        {
            var lines = text.Split('\n').Select(l => l.Trim().ToUpperInvariant()).Where(l => l.Length > 0).ToArray();
            var data = (CodelineData)TextFields.Blank(typeof(CodelineData));
            data.LineCount = lines.Length;
            data.Line1 = lines.ElementAtOrDefault(0) ?? "";
            data.Line2 = lines.ElementAtOrDefault(1) ?? "";
            data.Line3 = lines.ElementAtOrDefault(2) ?? "";
            data.CodelineValidationResult = CheckDigitResult.NoCheckPerformed;

            string names;
            string[] checks;
            if (lines.Length == 3 && lines.All(l => l.Length == 30))
            {
                var (l1, l2) = (lines[0], lines[1]);
                Common(ref data, l1.Substring(0, 2), l1.Substring(2, 3), l1.Substring(5, 9), l2.Substring(15, 3), l2.Substring(0, 6), l2[7], l2.Substring(8, 6));
                names = lines[2];
                checks = new[] { l1.Substring(5, 10), l2.Substring(0, 7), l2.Substring(8, 7), l1.Substring(5, 25) + l2.Substring(0, 7) + l2.Substring(8, 7) + l2.Substring(18, 11) + l2[29] };
            }
            else if (lines.Length == 2 && (lines.All(l => l.Length == 36) || lines.All(l => l.Length == 44)))
            {
                var (l1, l2) = (lines[0], lines[1]);
                var end = l2.Length - 1;
                Common(ref data, l1.Substring(0, 2), l1.Substring(2, 3), l2.Substring(0, 9), l2.Substring(10, 3), l2.Substring(13, 6), l2[20], l2.Substring(21, 6));
                names = l1.Substring(5);
                checks = new[] { l2.Substring(0, 10), l2.Substring(13, 7), l2.Substring(21, 7), l2.Substring(0, 10) + l2.Substring(13, 7) + l2.Substring(21, end - 21) + l2[end] };
                if (l2.Length == 44)
                {
                    checks = checks.Concat(new[] { l2.Substring(28, 15) }).ToArray();
                }
            }
            else
            {
                return data;
            }

            var parts = names.Split(new[] { "<<" }, 2, StringSplitOptions.None);
            data.Surname = Clean(parts[0]);
            data.Forenames = parts.Length > 1 ? Clean(parts[1]) : "";
            var forenames = data.Forenames.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            data.Forename = forenames.ElementAtOrDefault(0) ?? "";
            data.SecondName = forenames.ElementAtOrDefault(1) ?? "";
            data.CodelineValidationResult = checks.All(CheckDigitOk) ? CheckDigitResult.CheckPassed : CheckDigitResult.CheckFailed;
            return data;
        }

        private static void Common(ref CodelineData data, string docType, string state, string number, string nationality, string birth, char sex, string expiry)
        {
            data.DocType = Clean(docType);
            data.IssuingState = Clean(state);
            data.DocNumber = Clean(number);
            data.DocId = data.DocNumber;
            data.Nationality = Clean(nationality);
            data.DateOfBirth = YyMmDd(birth);
            data.ExpiryDate = YyMmDd(expiry);
            data.ShortSex = sex == '<' ? '\0' : sex;
            data.Sex = sex == 'M' ? "Male" : sex == 'F' ? "Female" : "";
        }

        private static Date YyMmDd(string value)
        {
            int Part(int start) => int.TryParse(value.Substring(start, 2), out var n) ? n : -1;
            return new Date { Year = Part(0), Month = Part(2), Day = Part(4) };
        }

        private static string Clean(string value) => value.Replace('<', ' ').Trim().Replace("  ", " ");

        /// <summary>The last character is the ICAO 9303 check digit (weights 7, 3, 1) of the others.</summary>
        public static bool CheckDigitOk(string field)
        {
            var sum = 0;
            for (var i = 0; i < field.Length - 1; i++)
            {
                var c = field[i];
                var value = char.IsDigit(c) ? c - '0' : char.IsLetter(c) ? c - 'A' + 10 : 0;
                sum += value * new[] { 7, 3, 1 }[i % 3];
            }
            var check = field[field.Length - 1];
            return check == (char)('0' + sum % 10) || (check == '<' && sum % 10 == 0);
        }
    }
}
