using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Configuration;

namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
/// The candidate bytes are required; the known card image may be null.
/// </summary>
public interface IPortraitCandidateGate
{
    Task<PortraitCandidateResult> EvaluateAsync(byte[] candidate, byte[]? knownCardBytes, CancellationToken ct);
}
