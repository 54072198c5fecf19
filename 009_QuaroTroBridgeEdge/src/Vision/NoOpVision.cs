using QuaroTro.Bridge.Edge.Core.FaceDetection;
using QuaroTro.Bridge.Edge.Core.Ocr;
using QuaroTro.Bridge.Edge.Core.Orientation;
using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Vision;

// Vision:UseNoOp=true: the pipeline runs without image analysis (no orientation votes, no OCR text,
// no face), for stations whose images are not to be analysed on the machine.

/// <summary>Casts no orientation vote; the captured orientation stands.</summary>
public sealed class NoOpOrientationService : IOrientationService
{
    public Task<OrientationVote[]> GatherVotesAsync(CapturedSession captured, CancellationToken ct)
        => Task.FromResult(Array.Empty<OrientationVote>());
}

/// <summary>Returns no OCR result for any candidate.</summary>
public sealed class NoOpOcrService : IOcrService
{
    public Task<TaggedOcrResult[]> RunOcrAsync(byte[][] candidates, string[] labels, OcrCandidateBudget[] budgets, CancellationToken ct)
        => Task.FromResult(Array.Empty<TaggedOcrResult>());
}

/// <summary>Finds no face and leaves orientation undecided.</summary>
public sealed class NoOpFaceDetector : IFaceDetector
{
    public Task<FaceDetectionResult> DetectAsync(FaceCropRequest request, CancellationToken ct)
        => Task.FromResult(FaceDetectionResult.None);

    public Task<FaceOrientationVerdict> ProbeOrientationAsync(FaceOrientationRequest request, CancellationToken ct)
        => Task.FromResult(FaceOrientationVerdict.Inconclusive);

    public FaceModelStatus GetModelStatus() => new(FaceDetectionModelMode.Unavailable, string.Empty, string.Empty);

    public void Dispose()
    {
    }
}
