using System.Drawing;
namespace QuaroTro.Bridge.Edge.Core.Orientation;
/// <summary>
/// The orientation vote that wins overall plus the aggregate confidence behind it.
/// </summary>
/// <param name="Rotation">The winning rotation — the one applied to the image.</param>
/// <param name="AggregateConfidence">Winner confidence ÷ total confidence across all votes (0..1); 0 when there are no votes.</param>
/// <param name="Votes">Every vote that was resolved — kept for diagnostics and logging.</param>
/// <param name="IsHighConfidence">True when <paramref name="AggregateConfidence"/> meets the high-confidence threshold.</param>
public sealed record OrientationDecision(
	RotateFlipType Rotation,
	float AggregateConfidence,
	OrientationVote[] Votes,
	bool IsHighConfidence);
