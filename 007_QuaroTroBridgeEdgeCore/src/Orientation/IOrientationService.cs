using System.Drawing;
using Emgu.CV;
using Emgu.CV.CvEnum;
using QuaroTro.Bridge.Edge.Core.Scanning;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Orientation;

/// <summary>
/// Collects orientation votes for a captured session.
/// </summary>
public interface IOrientationService
{
    Task<OrientationVote[]> GatherVotesAsync(CapturedSession captured, CancellationToken ct);
}
