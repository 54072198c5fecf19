using System;
using System.Diagnostics.CodeAnalysis;

namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// Converts vendor MRZ JSON (<see cref="MrzIdInfo"/>) into barcode-shaped <see cref="ExtractedBarcodeData"/>
/// for downstream validation, events, and OFFLINE decisions — placeholders are dropped.
/// </summary>
public static class VendorMrzToBarcodeProjector
{
    /// <summary>
    /// The input's case is kept as it is. Only placeholder tokens are turned into null.
    /// </summary>
    [SuppressMessage("Minor Code Smell", "S4040:Strings should be normalized to uppercase",
        Justification = "Initial-style segments; callers normalize name case as needed.")]
    private static string? NormalizeOrNull(string? value)
    {
        return PlaceholderIdentityTokens.NullIfPlaceholder(value);
    }

    /// <summary>
    /// Accepts only M, F or X, in any case, and returns them upper-cased. Placeholders and anything
    /// else become null.
    /// </summary>
    private static string? NormalizeSex(string? value)
    {
        var t = NormalizeOrNull(value);
        if (t is null)
        {
            return null;
        }

        var u = t.ToUpperInvariant();
        return u is "M" or "F" or "X" ? u : null;
    }

}
