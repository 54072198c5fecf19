// Stand-in for the MMM.Readers document-reader SDK: its AAMVA decoder (the PDF417 plugin's parse of a
// North American driving licence / ID card barcode). Reads the barcode text of a placed document
// (aamva.txt: the AAMVA DL/ID card design standard text, header and data elements) into AAMVAData.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MMM.Readers
{
    internal static class Aamva
    {
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            ["DAA"] = "Full Name", ["DCA"] = "Vehicle Class", ["DCB"] = "Restriction Codes", ["DCD"] = "Endorsement Codes",
            ["DBA"] = "Expiration Date", ["DCS"] = "Family Name", ["DAC"] = "First Name", ["DAD"] = "Middle Name",
            ["DCT"] = "Given Names", ["DBD"] = "Issue Date", ["DBB"] = "Date of Birth", ["DBC"] = "Sex", ["DAY"] = "Eye Color",
            ["DAU"] = "Height", ["DAG"] = "Street Address 1", ["DAH"] = "Street Address 2", ["DAI"] = "City",
            ["DAJ"] = "Jurisdiction Code", ["DAK"] = "Postal Code", ["DAQ"] = "Customer ID Number", ["DCF"] = "Document Discriminator",
            ["DCG"] = "Country", ["DDE"] = "Family Name Truncation", ["DDF"] = "First Name Truncation", ["DDG"] = "Middle Name Truncation",
            ["DAZ"] = "Hair Color", ["DCK"] = "Inventory Control Number", ["DDA"] = "Compliance Type", ["DDB"] = "Card Revision Date",
            ["DDK"] = "Organ Donor", ["DDL"] = "Veteran", ["DAW"] = "Weight (pounds)", ["DCU"] = "Name Suffix",
        };

        public static AAMVAData Parse(string text)
        {
            var items = new List<AAMVADataItem>();
            // Data elements follow the header on lines of their own; the first one follows the subfile type (DL or ID).
            foreach (var raw in Regex.Split(text, "[\n\r\u001e]+"))
            {
                var line = raw.Trim();
                var first = Regex.Match(line, "^(?:@|ANSI |AAMVA).*?(?:DL|ID)(D[A-Z]{2})");
                if (first.Success)
                {
                    line = line.Substring(first.Groups[1].Index);
                }
                if (!Regex.IsMatch(line, "^[DZ][A-Z]{2}") || line.StartsWith("ANSI"))
                {
                    continue;
                }
                var id = line.Substring(0, 3);
                items.Add(new AAMVADataItem { ID = id, Name = Names.TryGetValue(id, out var name) ? name : id, Value = line.Substring(3).Trim() });
            }

            string Get(string id) => items.FirstOrDefault(i => i.ID == id).Value ?? "";
            var country = Get("DCG");
            var sex = Get("DBC");
            var fullName = Get("DAA");
            if (fullName.Length == 0)
            {
                fullName = string.Join(" ", new[] { Get("DAC"), Get("DAD"), Get("DCS") }.Where(s => s.Length > 0));
            }
            var forename = Get("DAC").Length > 0 ? Get("DAC") : Get("DCT");
            return new AAMVAData
            {
                DataItems = items.ToArray(),
                Parsed = new AAMVAParsedData
                {
                    FullName = fullName,
                    Surname = Get("DCS"),
                    Forename = forename,
                    GivenNames = Get("DCT").Length > 0 ? Get("DCT") : forename,
                    MiddleName = Get("DAD"),
                    LicenceNumber = Get("DAQ"),
                    DateOfBirth = ParseDate(Get("DBB"), country),
                    IssueDate = ParseDate(Get("DBD"), country),
                    ExpiryDate = ParseDate(Get("DBA"), country),
                    Sex = sex == "1" ? "Male" : sex == "2" ? "Female" : sex,
                    ShortSex = sex == "1" ? 'M' : sex == "2" ? 'F' : sex.FirstOrDefault(),
                    AddressStreet = Get("DAG"),
                    AddressCity = Get("DAI"),
                    AddressState = Get("DAJ"),
                    AddressPostalCode = Get("DAK"),
                    AddressCountry = country,
                },
            };
        }

        /// <summary>MMDDCCYY in the USA, CCYYMMDD in Canada; anything else is unknown.</summary>
        private static Date ParseDate(string value, string country)
        {
            if (!Regex.IsMatch(value, "^[0-9]{8}$"))
            {
                return Date.Unknown;
            }
            int Part(int start, int length) => int.Parse(value.Substring(start, length));
            var canadian = country == "CAN" || Part(0, 2) > 12;
            return canadian
                ? new Date { Year = Part(0, 4), Month = Part(4, 2), Day = Part(6, 2) }
                : new Date { Year = Part(4, 4), Month = Part(0, 2), Day = Part(2, 2) };
        }
    }
}
