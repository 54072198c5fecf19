using System;

namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
/// Picks the <see cref="IFaceCropProfile"/> appropriate for a given scan. Keeping the decision in
/// one place means every caller agrees about which document we believe this is.
/// </summary>
public static class FaceCropProfileSelector
{
    /// <summary>
    /// Matched case-insensitively against DocumentType, so "military_id" also selects the military
    /// profile.
    /// </summary>
    private const string MilitaryDocumentType = "MILITARY_ID";

    /// <summary>
    /// Returns <see cref="MilitaryFaceCropProfile"/> for military cards and
    /// <see cref="DefaultFaceCropProfile"/> for everything else.
    /// </summary>
    public static IFaceCropProfile SelectFor(Identity.ExtractedBarcodeData? data)
    {
        // No barcode data means nothing marks the card as military, so the default profile
        // applies.
        if (data is null) return DefaultFaceCropProfile.Instance;

        // The military card format label is checked first.
        if (!string.IsNullOrWhiteSpace(data.MilitaryCardFormat))
            return MilitaryFaceCropProfile.Instance;

        // Fall back to the document-type tag.
        if (string.Equals(data.DocumentType, MilitaryDocumentType, StringComparison.OrdinalIgnoreCase))
            return MilitaryFaceCropProfile.Instance;

        // Both a blank MilitaryCardFormat and any other document type end here.
        return DefaultFaceCropProfile.Instance;
    }
}
