namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
///     Configuration for the signed PDF417 barcode verifier. At the default <see cref="Weight" /> of zero
///     the verifier contributes nothing to the fraud score.
/// </summary>
public sealed class SignedBarcodeOptions
{
    /// <summary>
    /// Binding section for the signed barcode verifier.
    /// </summary>
    public const string SectionName = "SignedBarcode";

    /// <summary>
    ///     Catalog file of signing keys.
    /// </summary>
    public string CatalogPath { get; set; } = "signed-barcode-keys.json";

    /// <summary>Weight applied to the verifier's score.</summary>
    public float Weight { get; set; }

    /// <summary>
    ///     Risk contributed by a structurally valid, cataloged signed barcode.
    /// </summary>
    public float SuccessScore { get; set; }

    /// <summary>
    ///     Risk contributed when a barcode carries the signed-barcode header but its value is not
    ///     in the loaded catalog.
    /// </summary>
    public float MismatchScore { get; set; } = 100.0f;
}
