/*
 * Settings holder that maps profile keys to per-profile scan reliability settings, with defaults
 * that trust the barcode for sparse OCR and cover the Norvevo and M500 scanner families.
 */
using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Core.Configuration;

public sealed class JurisdictionScanReliabilityOptions
{
    public const string SectionName = "JurisdictionScanReliability";

    /// <summary>
    /// Keys are compared case-insensitively, so keys that differ only in letter case reach the same
    /// profile.
    /// </summary>
    public Dictionary<string, JurisdictionScanProfile> Profiles { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public bool TrustBarcodeForSparseOcrByDefault { get; set; } = true;

    public HashSet<ScannerFamily> DefaultAppliesToScannerFamilies { get; set; } =
    [
        ScannerFamily.Norvevo,
        ScannerFamily.M500
    ];
}

public sealed class JurisdictionScanProfile
{
    public bool SuppressSparseOcrReviewWhenBarcodeTrusted { get; set; }

    /// <summary>
    /// Starts empty, unlike DefaultAppliesToScannerFamilies, which starts with two families.
    /// </summary>
    public HashSet<ScannerFamily> AppliesToScannerFamilies { get; set; } = [];

    public string Reason { get; set; } = string.Empty;
}
