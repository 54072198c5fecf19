namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
/// Pure channel-side coherence rule for the <see cref="FaceCropPreferredSide.Front"/>
/// profile: when the front photo had no usable face but the back photo did, the crop
/// should come from the back channel so a single transaction's image and portrait
/// agree. Mirror-aware on the <see cref="FaceCropPreferredSide.Back"/> profile.
/// </summary>
/// <remarks>
/// State the rule depends on — and that the caller (<c>TransactionProcessor</c>) is
/// responsible for resolving — is the <paramref name="preferredSide"/> profile, the
/// boolean <c>hasFace</c>, the boolean <c>faceIsFromBackChannel</c>, and optionally the
/// front-side barcode-decode verdict via
/// <see cref="ShouldSwapFromBarcodeSide"/> and the portrait-plausibility verdict via
/// <see cref="IsUsablePortraitAnchor"/>. (Pulling those upstream helpers into this
/// class would either drag scanner-capability state into a pure rule or re-implement
/// it; both are worse than one extra parameter.)
/// </remarks>
public static class ChannelSideCanonicalizer
{
    /// <summary>
    /// Returns <c>true</c> when the caller should swap which channel's face it splices
    /// into the image before resuming the pipeline — i.e. the chosen face came from the
    /// non-preferred channel. Returns <c>false</c> when there is no face to act on, or
    /// when the chosen face is already on the preferred channel.
    /// </summary>
    /// <param name="preferredSide">
    /// The active detector's preferred side; resolved from
    /// <c>options.PreferredFaceSide</c> + the scanner's capability profile.
    /// </param>
    /// <param name="hasFace">
    /// True when the pick phase found a face in at least one channel under the availability
    /// preferences. False short-circuits to <c>false</c> so callers don't need to gate
    /// the call site.
    /// </param>
    /// <param name="faceIsFromBackChannel">
    /// True when the chosen primary face came from the back channel; false when it came
    /// from the front channel. Only meaningful when <paramref name="hasFace"/> is true.
    /// </param>
    /// <remarks>
    /// Truth table (preferred / chosen → result):
    /// <code>
    /// Front/Front  → false   (primary already on the preferred channel)
    /// Front/Back   → true    (front-primary scanner: chosen back-side face is swapped onto the front)
    /// Back/Back    → false   (back-primary scanner: chosen back-side face is already on the preferred channel)
    /// Back/Front   → true    (back-primary scanner: chosen front-side face is swapped onto the back)
    /// Any/none     → false   (no face to act on)
    /// </code>
    /// </remarks>
    public static bool ShouldSwapFrontBack(
        FaceCropPreferredSide preferredSide,
        bool hasFace,
        bool faceIsFromBackChannel)
    {
        // With no face, the result is false regardless of the other arguments, so
        // faceIsFromBackChannel is ignored.
        if (!hasFace)
        {
            return false;
        }

        // Any side other than Back, Front included, is treated as front-preferred.
        var isOnPreferredChannel = preferredSide == FaceCropPreferredSide.Back
            ? faceIsFromBackChannel
            : !faceIsFromBackChannel;

        return !isOnPreferredChannel;
    }

    /// <summary>
    /// Front-primary scanners only. Returns true when the barcode-side verdict
    /// <paramref name="barcodeOnFrontChannel"/> is <c>true</c>; <c>false</c> or
    /// <c>null</c> yield false. Back-primary scanners always return false.
    /// </summary>
    /// <param name="preferredSide">Resolved primary channel for the active profile.</param>
    /// <param name="barcodeOnFrontChannel">
    /// <c>null</c> when no front-side 1D candidate to evaluate, <c>false</c> when the
    /// decode came from the back channel, <c>true</c> when the decode came from the
    /// front channel.
    /// </param>
    public static bool ShouldSwapFromBarcodeSide(
        FaceCropPreferredSide preferredSide,
        bool? barcodeOnFrontChannel)
    {
        // Every profile other than Front returns false here, Back included.
        if (preferredSide != FaceCropPreferredSide.Front)
        {
            return false;
        }

        // A null verdict, meaning no front candidate, is treated the same as a back-channel
        // decode.
        return barcodeOnFrontChannel == true;
    }

    /// <summary>
    /// Portrait-plausibility predicate, checked AFTER
    /// <see cref="FaceCropDetectionPipeline.PickPrimaryFace"/> +
    /// <see cref="ChannelSideCanonicalizer.ShouldSwapFrontBack"/> have resolved which channel
    /// the candidate came from. Rejects a "face" whose detected bbox area is too large to be a
    /// real portrait — i.e. the classifier hallucinated a face onto a non-portrait surface
    /// (security pattern, dense text, photo-booth strip, brand artwork) filling the slab.
    /// </summary>
    /// <remarks>
    /// Why this lives here and not inside <c>PickPrimaryFace</c>: the rejection cannot
    /// credibly fire while still reading from the first available channel, because an
    /// oversized "face" on Channel 0 may coexist with a clean real face on Channel 1.
    /// A pre-pick filter with a single channel parameter would have to either (a) have its
    /// caller duplicate it for both channels, or (b) take a boolean that re-creates the
    /// swap logic <see cref="ShouldSwapFrontBack"/> encapsulates. Post-pick on the resolved
    /// face keeps both decisions in the same rule class instead of a third case.
    ///
    /// Caller contract on what to pass as <paramref name="hasFace"/>: whether the
    /// SELECTED face (post-swap) exists. The function asks <em>"is there a usable face we
    /// can rely on?"</em>, answered after the canonicalizer has resolved which channel
    /// to trust.
    ///
    /// Caller contract on what to pass as <paramref name="detectionAreaFraction"/>:
    /// sample the face bbox area divided by the channel's full pixel area (e.g.
    /// <c>(boxW * boxH) / (facialImage.Width * facialImage.Height)</c>).
    /// </remarks>
    /// <param name="hasFace">True when the pick phase found a face in at least one channel.</param>
    /// <param name="detectionAreaFraction">
    /// 0..1 fraction of the source channel occupied by the primary face's bounding box.
    /// Zero or less skips the area check (defensive default for callers that haven't been
    /// wired up yet).
    /// </param>
    /// <param name="maxAreaFraction">
    /// Upper bound. Above this, the "face" is treated as a classifier hallucination over
    /// non-portrait content. Default 0.15.
    /// </param>
    public static bool IsUsablePortraitAnchor(
        bool hasFace,
        float detectionAreaFraction,
        float maxAreaFraction = 0.15f)
    {
        if (!hasFace)
        {
            return false;
        }

        // A zero or negative area skips the size check and accepts the face, so NaN ends up at the
        // final comparison and returns false.
        if (detectionAreaFraction <= 0f)
        {
            return true;
        }

        // The bound is inclusive. With the default 0.15, a 300x300 box on a 1000x600 channel gives
        // 90000/600000 = 0.15, which is accepted; anything above that is rejected.
        return detectionAreaFraction <= maxAreaFraction;
    }
}
