namespace QuaroTro.Bridge.Edge.Core.Scoring;

public sealed partial class DemoCardFraudCheck
{
    /// <summary>
    /// Upper-cases the licence number and drops everything but letters and digits, so
    /// "quaro-tro" and "QUARO TRO" both compare as "QUAROTRO". Null becomes empty.
    /// </summary>
    internal static string NormalizeLicenseNumber(string? licenseNumber)
        => new((licenseNumber ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}
