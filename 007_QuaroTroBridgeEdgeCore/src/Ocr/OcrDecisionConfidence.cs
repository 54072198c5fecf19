using System.Collections.Generic;
namespace QuaroTro.Bridge.Edge.Core.Ocr;
/// <summary>
/// Derived ensemble certainty for a decision winner without changing winner selection.
/// </summary>
public static class OcrDecisionConfidence
{
	/// <summary>
	/// The engine whose confidence serves as the reference.
	/// </summary>
	public const OcrEngine ReferenceEngine = OcrEngine.Tesseract;

	/// <summary>
	/// Stamps a winner from another engine with the confidence of the best reference-engine
	/// read on the same channel. The confidence becomes 0 when no such read has text.
	/// </summary>
	public static TaggedOcrResult Anchor(
		TaggedOcrResult winner,
		IReadOnlyList<TaggedOcrResult> candidates)
	{
		ArgumentNullException.ThrowIfNull(winner);
		ArgumentNullException.ThrowIfNull(candidates);
		// Empty reads and reference-engine reads keep their own confidence; only text-bearing
		// reads from other engines are re-anchored.
		if (!winner.HasText || winner.Engine == ReferenceEngine)
			return winner;

		// Only reference reads with text on the same channel label, matched ordinally and
		// case-sensitively, count.
		var reference = FindReferenceRead(winner.ChannelLabel, candidates);
		// RawConfidence rides through untouched.
		return winner with
		{
			Confidence = reference?.Confidence ?? 0f,
			RawConfidence = winner.RawConfidence,
		};
	}

	private static TaggedOcrResult? FindReferenceRead(
		string channelLabel,
		IReadOnlyList<TaggedOcrResult> candidates)
	{
		TaggedOcrResult? reference = null;
		for (var index = 0; index < candidates.Count; index++)
		{
			var candidate = candidates[index];
			if (candidate.Engine != ReferenceEngine
				|| !candidate.HasText
				|| !string.Equals(
					candidate.ChannelLabel,
					channelLabel,
					StringComparison.Ordinal))
			{
				continue;
			}

			if (reference is null || OutranksForReference(candidate, reference))
				reference = candidate;
		}

		return reference;
	}

	/// <summary>
	/// Higher confidence wins, then the longer read, then ordinal text order.
	/// </summary>
	private static bool OutranksForReference(TaggedOcrResult candidate, TaggedOcrResult current)
	{
		// Exact float comparison; NaN confidences never compare unequal to win here.
		if (candidate.Confidence != current.Confidence)
			return candidate.Confidence > current.Confidence;
		if (candidate.Text.Length != current.Text.Length)
			return candidate.Text.Length > current.Text.Length;
		// The final ordinal tie-break makes the choice independent of candidate order.
		return string.CompareOrdinal(candidate.Text, current.Text) > 0;
	}
}
