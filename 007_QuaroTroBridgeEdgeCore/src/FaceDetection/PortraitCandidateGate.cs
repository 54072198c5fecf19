using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Configuration;

namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
///   Admits a portrait candidate. An empty candidate, one byte-identical to the scan's
///   document frame, or one in which the face detector locates no face is refused. A face
///   that covers enough of the image is accepted as is; a smaller one is accepted as the
///   detector's crop.
/// </summary>
public sealed class PortraitCandidateGate : IPortraitCandidateGate
{
    private readonly IFaceDetector _faceDetector;
    private readonly ILogger<PortraitCandidateGate> _logger;
    private readonly float _minAreaFraction;

    public PortraitCandidateGate(
        IFaceDetector faceDetector,
        VisionOptions options,
        ILogger<PortraitCandidateGate> logger)
    {
        _faceDetector = faceDetector;
        _logger = logger;
        _minAreaFraction = options.PortraitCandidateMinAreaFraction;
    }

    public async Task<PortraitCandidateResult> EvaluateAsync(
        byte[] candidate,
        byte[]? knownCardBytes,
        CancellationToken ct)
    {
        // An empty array or null is refused before any detector call, so the detector never sees
        // an empty image.
        if (candidate is null || candidate.Length == 0)
        {
            return PortraitCandidateResult.Rejected;
        }

        // The byte comparison runs only when a known frame was given; a null or empty known frame
        // skips it rather than matching every candidate.
        if (knownCardBytes is { Length: > 0 } && candidate.AsSpan().SequenceEqual(knownCardBytes))
        {
            _logger.LogDebug("Portrait candidate refused: byte-identical to the scan's document frame");
            return PortraitCandidateResult.Rejected;
        }

        // The detector runs only after the cheap byte checks, and the caller's token is passed
        // through so a cancelled scan stops here.
        var detection = await _faceDetector
            .DetectAsync(new FaceCropRequest(candidate, IrFrontImage: null), ct)
            .ConfigureAwait(false);

        if (!detection.HasFace)
        {
            _logger.LogInformation("Portrait candidate refused: no face located (tier={Tier})", detection.TierUsed);
            return PortraitCandidateResult.Rejected;
        }

        // The floor comes from the constructor and is fixed for the gate's lifetime. A face
        // exactly at the floor is accepted as is, because the comparison is inclusive.
        if (detection.DetectionAreaFraction >= _minAreaFraction)
        {
            return new PortraitCandidateResult(PortraitCandidateDecision.AcceptAsIs, candidate);
        }

        _logger.LogInformation(
            "Portrait candidate cropped: face covers {Fraction:P1} of the frame, below the {Threshold:P1} portrait floor (tier={Tier})",
            detection.DetectionAreaFraction,
            _minAreaFraction,
            detection.TierUsed);
        // Below the floor, the detector's crop is returned in place of the candidate, so the
        // caller receives different bytes than it passed in.
        return new PortraitCandidateResult(PortraitCandidateDecision.AcceptCropped, detection.CroppedJpeg);
    }
}
