namespace QuaroTro.Bridge.Edge.Core.Scoring;

public static partial class AddressStateCrossChecker
{
    /// <summary>
    /// Comparison form of an address component: upper case, punctuation dropped, runs of
    /// whitespace collapsed to one space. Null or blank becomes empty.
    /// </summary>
    internal static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var cleaned = new string(value!.Select(c => char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : ' ').ToArray());
        return string.Join(" ", cleaned.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }
}
