using System.Drawing;
namespace QuaroTro.Bridge.Edge.Core.Orientation;
public static class OrientationResolver
{
	private const float HighConfidenceThreshold = 0.7f;

	/// <summary>
	/// Resolves orientation votes into a single winning rotation. Aggregates confidence per rotation, picks the winner, and flags high confidence at ≥ 0.7.
	/// </summary>
	/// <param name="votes">Vote array from one <c>IOrientationService</c> call; may be empty.</param>
	/// <returns>The winning rotation with <see cref="OrientationDecision.AggregateConfidence"/>; returns <see cref="RotateFlipType.RotateNoneFlipNone"/> when votes is empty.</returns>
	public static OrientationDecision Resolve(OrientationVote[] votes)
	{
		if (votes.Length == 0)
			return new OrientationDecision(RotateFlipType.RotateNoneFlipNone, 0f, votes, false);

		var groups = AggregateByRotation(votes);
		var (winner, maxConf) = SelectWinner(groups);

		var totalConf = groups.Values.Sum();
		// Worked example: votes of 0.85 and 0.7 for none and 0.48 for 90° give 1.55 / 2.03 ≈ 0.76,
		// which counts as high confidence.
		var aggregateConf = totalConf > 0 ? maxConf / totalConf : 0f;

		return new OrientationDecision(
			winner,
			aggregateConf,
			votes,
			IsHighConfidence: aggregateConf >= HighConfidenceThreshold);
	}

	private static Dictionary<RotateFlipType, float> AggregateByRotation(OrientationVote[] votes)
	{
		var groups = new Dictionary<RotateFlipType, float>();
		foreach (var v in votes)
		{
			if (groups.TryGetValue(v.Rotation, out var existing))
				groups[v.Rotation] = existing + v.Confidence;
			else
				groups[v.Rotation] = v.Confidence;
		}
		return groups;
	}

	private static (RotateFlipType Rotation, float Confidence) SelectWinner(
		Dictionary<RotateFlipType, float> groups)
	{
		var best = RotateFlipType.RotateNoneFlipNone;
		// Starting below zero ensures the first group always wins even when its confidence sum is
		// 0.
		var bestConf = -1f;
		foreach (var (rotation, conf) in groups)
		{
			if (conf > bestConf)
			{
				bestConf = conf;
				best = rotation;
			}
			else if (Math.Abs(conf - bestConf) < float.Epsilon && (int)rotation < (int)best)
			{
				// Tie: prefer lower RotateFlipType ordinal (None < 90° < 180° < 270°)
				best = rotation;
			}
		}
		return (best, bestConf);
	}
}
