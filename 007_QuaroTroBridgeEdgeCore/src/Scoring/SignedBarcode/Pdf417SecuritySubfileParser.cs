using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QuaroTro.Bridge.Edge.Core.Scoring.SignedBarcode
{
    /// <summary>
    /// Parses the AAMVA card-security (<c>ZV</c>) subfile carried in a DL/ID's PDF417
    /// stack.
    /// </summary>
    /// <remarks>
    /// <para><b>Wire shape:</b></para>
    /// <code>
    /// field = 3-char element id followed by the data value, terminated
    ///         by LF (0x0A), RS (0x1E), US (0x1F) or GS (0x1D)
    /// ZV subfile = "ZV" directly after a field terminator, running until a
    ///              terminator followed by two uppercase letters that are not
    ///              followed by a third uppercase letter, or end of data
    /// </code>
    /// <para>Inside a <c>ZV</c> subfile the signature elements are:
    /// <c>ZVA</c> = signature bytes (hex in this profile), <c>ZVB</c> = cipher suite,
    /// <c>ZVC</c> = key id.</para>
    /// <para>Absence — no <c>ZV</c> subfile, a subfile without <c>ZVA</c>, non-hex
    /// signature bytes — yields <see langword="null"/>.</para>
    /// </remarks>
    internal static class Pdf417SecuritySubfileParser
    {
        /// <summary>The two-letter ZV subfile designator (AAMVA card-security data).</summary>
        public const string SubfileDesignator = "ZV";

        /// <summary>
        /// Parses the security subfile out of raw PDF417 barcode text, or
        /// <see langword="null"/> when the stack carries none (or it is not
        /// well-formed).
        /// </summary>
        /// <remarks>
        /// Carriage returns are stripped from the payload before parsing.
        /// </remarks>
        public static SecuritySubfile? TryParse(string? rawBarcodeData)
        {
            if (string.IsNullOrWhiteSpace(rawBarcodeData))
            {
                return null;
            }

            var payload = NormalizePayload(rawBarcodeData!);

            // The signed region is everything before the security subfile.
            var subfileStart = FindSubfileStart(payload, SubfileDesignator);
            if (subfileStart < 0)
            {
                return null;
            }

            var signedRegion = payload.Substring(0, subfileStart);
            var subfileBody = ExtractSubfileBody(payload, subfileStart);
            if (string.IsNullOrEmpty(subfileBody))
            {
                return null;
            }

            var elements = ParseElements(subfileBody);

            if (!elements.TryGetValue("ZVA", out var signatureHex) || string.IsNullOrWhiteSpace(signatureHex))
            {
                return null;
            }

            var signature = TryDecodeHex(signatureHex);
            if (signature is null || signature.Length == 0)
            {
                return null;
            }

            elements.TryGetValue("ZVB", out var cipherSuiteText);
            elements.TryGetValue("ZVC", out var keyId);

            var algorithm = ParseCipherSuite(cipherSuiteText);

            return new SecuritySubfile(
                SignatureBytes: signature,
                DeclaredAlgorithm: algorithm,
                KeyId: keyId,
                SignedRegion: signedRegion);
        }

        /// <summary>
        /// Removes text-format carriage returns so the barcode-text and the
        /// byte-region views of one payload agree on signed-region offsets.
        /// </summary>
        internal static string NormalizePayload(string raw)
            => raw.IndexOf('\r') < 0 ? raw : raw.Replace("\r", string.Empty, StringComparison.Ordinal);

        /// <summary>
        /// Locates a subfile start: a <paramref name="designator"/> occurrence immediately
        /// after a field terminator (LF, RS, US, GS), so the designator letters inside
        /// data are never mistaken for the security subfile.
        /// </summary>
        private static int FindSubfileStart(string payload, string designator)
        {
            for (var i = 0; i <= payload.Length - designator.Length; i++)
            {
                if (payload[i] != designator[0]
                    || string.CompareOrdinal(payload, i, designator, 0, designator.Length) != 0)
                {
                    continue;
                }

                // A designator at offset 0 has no preceding terminator, so it is never taken as a
                // subfile start.
                if (i == 0)
                {
                    continue;
                }

                var preceding = payload[i - 1];
                if (preceding is '\n' or '\u001E' or '\u001F' or '\u001D')
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Extracts the body of the subfile that starts at
        /// <paramref name="subfileStart"/> (the designator), excluding the designator
        /// letters themselves. The body runs from the character after the designator until
        /// the next structural boundary: end of payload, or a field terminator (LF, RS,
        /// US, GS) followed by two uppercase letters that are not followed by a third
        /// uppercase letter.
        /// </summary>
        private static string ExtractSubfileBody(string payload, int subfileStart)
        {
            var dataStart = subfileStart + SubfileDesignator.Length;
            if (dataStart >= payload.Length)
            {
                return string.Empty;
            }

            // Scanning starts one past the data start so the character before the candidate is
            // always a body character, and stops two short so the two-letter check stays in range.
            for (var i = dataStart + 1; i <= payload.Length - 2; i++)
            {
                var prev = payload[i - 1];
                if (prev is '\n' or '\u001E' or '\u001F' or '\u001D'
                    && char.IsUpper(payload[i])
                    && char.IsUpper(payload[i + 1])
                    // A third uppercase letter marks a three-letter element id of
                    // this subfile (e.g. ZVB), which does not end the body.
                    && (i + 2 >= payload.Length
                        || !char.IsUpper(payload[i + 2])))
                {
                    // Length i - 1 - dataStart leaves out the terminator before the next subfile.
                    // For example, with dataStart 10 and the next designator at 20, the body is
                    // the nine characters at offsets 10 to 18.
                    return payload.Substring(dataStart, i - 1 - dataStart);
                }
            }

            // With no later subfile, the body runs to the end of the payload.
            return payload.Substring(dataStart);
        }

        /// <summary>
        /// Parses AAMVA elements into a dictionary keyed by element id (the first three
        /// characters of each field). Fields shorter than four characters or without
        /// data are skipped.
        /// </summary>
        private static Dictionary<string, string> ParseElements(string body)
        {
            // Empty entries between adjacent terminators are dropped before the fields are
            // examined.
            var fields = body.Split(['\n', '\u001E', '\u001F', '\u001D'], StringSplitOptions.RemoveEmptyEntries);
            var elements = new Dictionary<string, string>(StringComparer.Ordinal);

            foreach (var field in fields)
            {
                var trimmed = field.Trim();
                // Four characters is the shortest field that has an id plus at least one data
                // character.
                if (trimmed.Length < 4)
                {
                    continue;
                }

                var id = trimmed.Substring(0, 3);
                var value = trimmed.Substring(3).Trim();

                // First occurrence wins.
                if (!elements.ContainsKey(id) && !string.IsNullOrEmpty(value))
                {
                    elements[id] = value;
                }
            }

            return elements;
        }

        /// <summary>
        /// Decodes an even-length ASCII-hex string (upper or lower case) into bytes, or
        /// returns <see langword="null"/> when the input is empty or not valid hex. This
        /// profile stores <c>ZVA</c> as hex text.
        /// </summary>
        private static byte[]? TryDecodeHex(string hex)
        {
            var text = hex.Trim();
            // An odd length can't form whole bytes and is rejected, not truncated; for example
            // "0A1" yields null.
            if (text.Length == 0 || text.Length % 2 != 0)
            {
                return null;
            }

            var bytes = new byte[text.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                // Each pair is parsed separately, so a bad character anywhere rejects the whole
                // signature.
                if (!byte.TryParse(text.AsSpan(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
                {
                    return null;
                }

                bytes[i] = b;
            }

            return bytes;
        }

        /// <summary>
        /// Maps the <c>ZVB</c> cipher-suite text to the recognized
        /// <see cref="SignedBarcodeAlgorithm"/>. An unknown or absent suite maps to
        /// <see cref="SignedBarcodeAlgorithm.Unknown"/>.
        /// </summary>
        private static SignedBarcodeAlgorithm ParseCipherSuite(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return SignedBarcodeAlgorithm.Unknown;
            }

            // An unrecognized suite still returns a subfile; only the algorithm is set to Unknown.
            return text.Trim() switch
            {
                "1" => SignedBarcodeAlgorithm.EcdsaP256Sha256,
                "2" => SignedBarcodeAlgorithm.EcdsaP384Sha384,
                "3" => SignedBarcodeAlgorithm.RsaPkcs1Sha256,
                _ => SignedBarcodeAlgorithm.Unknown,
            };
        }
    }

    /// <summary>
    /// The parsed AAMVA card-security subfile (the <c>ZV</c> block of a PDF417 stack).
    /// </summary>
    internal sealed record SecuritySubfile(
        byte[] SignatureBytes,
        SignedBarcodeAlgorithm DeclaredAlgorithm,
        string? KeyId,
        string SignedRegion);
}
