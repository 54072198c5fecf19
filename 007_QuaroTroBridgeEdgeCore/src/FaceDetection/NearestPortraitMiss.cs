namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
/// The highest-scoring face candidate that the discriminator rejected, whatever
/// the reason. Reason is null when nothing has been rejected.
/// </summary>
public readonly record struct NearestPortraitMiss(
    PortraitDiscriminator.RejectReason? Reason = null,
    float DetectorScore = 0f,
    float AreaFraction = 0f,
    float Contrast = 0f,
    float SkinFraction = 0f,
    PortraitEscalationRung? Rung = null)
{
    /// <summary>Merge with another rejected candidate, keeping the one with the higher detector score.</summary>
    public NearestPortraitMiss Consider(
        float detectorScore,
        PortraitDiscriminator.RejectReason reason,
        float areaFraction = 0f,
        float contrast = 0f,
        float skinFraction = 0f,
        PortraitEscalationRung? rung = null)
    {
        // A candidate with reason None was not rejected, so it never replaces the current miss.
        if (reason == PortraitDiscriminator.RejectReason.None) return this;
        // The first real rejection always wins; later ones replace it only with a strictly higher
        // score, so ties keep the earlier one. E.g. 0.6 then 0.6 keeps the first.
        if (Reason is not null && detectorScore <= DetectorScore) return this;
        return new NearestPortraitMiss(reason, detectorScore, areaFraction, contrast, skinFraction, rung);
    }
}
