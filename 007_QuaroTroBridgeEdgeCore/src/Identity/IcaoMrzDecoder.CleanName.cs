namespace QuaroTro.Bridge.Edge.Core.Identity;

public sealed partial class IcaoMrzDecoder
{
    /// <summary>
    /// Turns an MRZ name segment into a display name: fillers become spaces, the digits OCR
    /// confuses with letters (0, 1, 5) are mapped back, and whitespace is collapsed. Null when
    /// nothing is left.
    /// </summary>
    internal static string? CleanName(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
            return null;

        var mapped = MapNameOcrConfusables(raw!.Replace(MrzFillerCharacter, ' ').ToUpperInvariant());
        var cleaned = string.Join(" ", mapped.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return cleaned.Length == 0 ? null : cleaned;
    }
}
