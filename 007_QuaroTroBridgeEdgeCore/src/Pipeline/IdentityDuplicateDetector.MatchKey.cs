using QuaroTro.Bridge.Edge.Core.Identity;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

public sealed partial class IdentityDuplicateDetector
{
    /// <summary>
    /// Comparison form of an ID number: letters and digits only, upper case, so "D123-456 78"
    /// and "d12345678" agree. Null becomes empty.
    /// </summary>
    public static string NormalizeIdNumber(string? idNumber)
        => new((idNumber ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Builds the identity key a prior session is matched on: the normalized ID number, and/or
    /// first name + surname + date of birth. False when neither half is complete.
    /// </summary>
    private static bool TryBuildMatchKey(ExtractedBarcodeData? data, out IdentityMatchKey key)
    {
        var idNumber = NormalizeIdNumber(data?.IdNumber);
        var firstName = data?.FirstName?.Trim() ?? string.Empty;
        var lastName = data?.LastName?.Trim() ?? string.Empty;
        var dob = data?.DateOfBirth is { } d ? NormalizeDob(d) : string.Empty;
        var hasNameDob = firstName.Length > 0 && lastName.Length > 0 && dob.Length > 0;
        key = new IdentityMatchKey(idNumber, firstName, lastName, dob, idNumber.Length > 0, hasNameDob);
        return key.HasIdNumber || key.HasNameDob;
    }
}
