namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
///   Decides whether a face region behaves like a portrait: the detector's confidence, the
///   face's share of the image, its contrast, and the face geometry — eye-to-mouth distance
///   against the inter-ocular span, and the inter-ocular span against the box width — must
///   all lie inside the configured bounds.
/// </summary>
public static class PortraitDiscriminator
{
    /// <summary>Why a candidate fails the discriminator.</summary>
    public enum RejectReason
    {
        None = 0,
        LowDetectorScore,
        TooSmall,
        TooLarge,
        LowContrast,
        ImplausibleFaceGeometry,
        CropRefused,
    }

    /// <summary>Screens one candidate; the first failing gate names the reason.</summary>
    public static RejectReason Screen(PortraitCandidate candidate, PortraitDiscriminatorOptions options)
    {
        // The gates run in a fixed order and the first failure wins, so a candidate that is both
        // faint and tiny reports LowDetectorScore. Reordering them changes the reasons callers
        // see.
        if (candidate.DetectorScore < options.MinDetectorScore)
        {
            return RejectReason.LowDetectorScore;
        }

        if (candidate.AreaFraction < options.MinAreaFraction)
        {
            return RejectReason.TooSmall;
        }

        // The area bounds are inclusive. With the defaults, a face covering 0.15 of the image
        // passes and 0.1501 fails.
        if (candidate.AreaFraction > options.MaxAreaFraction)
        {
            return RejectReason.TooLarge;
        }

        if (candidate.Contrast < options.MinContrast)
        {
            return RejectReason.LowContrast;
        }

        // Geometry runs last, so the landmark checks are only paid for candidates that pass the
        // cheap scalar gates.
        if (!HasPlausibleFaceGeometry(candidate, options))
        {
            return RejectReason.ImplausibleFaceGeometry;
        }

        return RejectReason.None;
    }

    /// <summary>
    ///   An eyes-plus-mouth face in portrait proportions: the eye-to-mouth ratio inside its
    ///   bounds, and a non-degenerate inter-ocular span measured against the detection box.
    ///   Non-finite or non-positive geometry fails the gate.
    /// </summary>
    private static bool HasPlausibleFaceGeometry(PortraitCandidate candidate, PortraitDiscriminatorOptions options)
    {
        var interOcular = candidate.Landmarks.InterocularDistance;
        // Both distances are checked before dividing, so a zero or NaN span can never produce an
        // infinite or NaN ratio that might slip through the comparisons.
        if (!float.IsFinite(interOcular) || interOcular <= 0f)
        {
            return false;
        }

        var eyeToMouth = candidate.Landmarks.EyeToMouthDistance;
        if (!float.IsFinite(eyeToMouth) || eyeToMouth <= 0f)
        {
            return false;
        }

        // The ratio is scale-free. An eye-to-mouth distance of 40 with an inter-ocular span of 30
        // gives about 1.33, which is inside the default 0.45 to 2.2.
        var eyeToMouthRatio = eyeToMouth / interOcular;
        if (eyeToMouthRatio < options.MinEyeMouthRatio || eyeToMouthRatio > options.MaxEyeMouthRatio)
        {
            return false;
        }

        var boxWidth = candidate.Box.Width;
        if (!float.IsFinite(boxWidth) || boxWidth <= 0f)
        {
            return false;
        }

        // A span of 30 in a box 80 wide gives 0.375, which is inside the default 0.2 to 0.75.
        var interOcularToWidth = interOcular / boxWidth;
        return interOcularToWidth >= options.MinInterocularToWidth
            && interOcularToWidth <= options.MaxInterocularToWidth;
    }

    /// <summary>
    ///   The ranking among screened-in candidates: confidence, area, contrast and skin,
    ///   combined with configured weights over independently clamped factors.
    /// </summary>
    public static float Score(PortraitCandidate candidate, PortraitDiscriminatorOptions options)
    {
        // The square root lifts small areas so that size does not swamp the other cues. An area of
        // 0.04 contributes 0.2 before weighting, and 0.01 contributes 0.1.
        var areaFactor = MathF.Sqrt(Math.Clamp(candidate.AreaFraction, 0f, 1f));
        var contrastFactor = Math.Clamp(candidate.Contrast, 0f, 1f);
        var skinFactor = Math.Clamp(candidate.SkinFraction, 0f, 1f);
        var scoreFactor = Math.Clamp(candidate.DetectorScore, 0f, 1f);

        // Every factor lies in [0, 1], so the score is bounded by the sum of the weights, which is
        // 1.0 with the defaults.
        return (options.AreaWeight * areaFactor)
            + (options.ContrastWeight * contrastFactor)
            + (options.SkinWeight * skinFactor)
            + (options.ScoreWeight * scoreFactor);
    }

    /// <summary>
    ///   The best eligible candidate, or null when none passes the screens. Ties in score go to
    ///   the larger face; candidate order decides any remaining tie.
    /// </summary>
    public static PortraitCandidate? SelectBest(
        IReadOnlyList<PortraitCandidate> candidates,
        PortraitDiscriminatorOptions options)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        PortraitCandidate? best = null;
        // Starting at negative infinity lets the first screened-in candidate always become the
        // incumbent.
        var bestScore = float.NegativeInfinity;

        for (var index = 0; index < candidates.Count; index++)
        {
            var candidate = candidates[index];
            if (Screen(candidate, options) != RejectReason.None)
            {
                continue;
            }

            var score = Score(candidate, options);
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
                continue;
            }

            // The comparison is strictly greater, so on equal score and equal area the earlier
            // candidate keeps its place. An empty or fully rejected list returns null.
            if (score == bestScore && best is { } incumbent && candidate.AreaFraction > incumbent.AreaFraction)
            {
                best = candidate;
            }
        }

        return best;
    }
}
