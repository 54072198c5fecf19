/*
 * Accepts any non-empty candidate unchanged and rejects null or empty input. It ignores the known
 * card bytes and the token, and returns an already completed task.
 */
using System.Threading;
using System.Threading.Tasks;

namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

public sealed class PassThroughPortraitCandidateGate : IPortraitCandidateGate
{
    public Task<PortraitCandidateResult> EvaluateAsync(
        byte[] candidate,
        byte[]? knownCardBytes,
        CancellationToken ct)
    {
        PortraitCandidateResult result = candidate is { Length: > 0 }
            ? new PortraitCandidateResult(PortraitCandidateDecision.AcceptAsIs, candidate)
            : PortraitCandidateResult.Rejected;

        return Task.FromResult(result);
    }
}
