namespace QuaroTro.Bridge.Edge.Core.Ocr;

/// <summary>
/// Carries OCR output alongside the engine that produced it.
/// </summary>
public sealed record TaggedOcrResult(
	string Text,
	OcrEngine Engine,
	TimeSpan Duration,
	float Confidence,
	IReadOnlyList<OcrWord> Words)
{
	// Results without a word list get an empty one, and the engines that genuinely have
	// one pass it explicitly.
	public TaggedOcrResult(string text, OcrEngine engine, TimeSpan duration, float confidence)
		: this(text, engine, duration, confidence, Array.Empty<OcrWord>())
	{
	}

	/// <summary>
	/// Shared instance with no text and engine None; HasText is false for it.
	/// </summary>
	public static TaggedOcrResult Empty { get; } = new(string.Empty, OcrEngine.None, TimeSpan.Zero, 0, Array.Empty<OcrWord>());

	/// <summary>
	/// The engine's own, unboosted confidence for this read. Falls back to
	/// <see cref="Confidence"/> on results where it was not set.
	/// </summary>
	public float RawConfidence
	{
		// Set this only when a boost changed Confidence; otherwise both properties report the same
		// value.
		get => _rawConfidence ?? Confidence;
		init => _rawConfidence = value;
	}

	private readonly float? _rawConfidence;

	/// <summary>
	/// The candidate this result was read from, in the diagnostics log vocabulary:
	/// combined, mrz_focused, mirrored, block-N and so on. Null on results that did not
	/// come out of the channel battery.
	/// </summary>
	public string? ChannelLabel { get; init; }

	/// <summary>
	/// Dimensions of the image this result was read from. 0 when the engine does not know
	/// word geometry. Geometry is only meaningful in this space.
	/// </summary>
	public int SourceWidth { get; init; }
	/// <summary>
	/// Zero together with SourceWidth means word boxes carry no usable coordinate space.
	/// </summary>
	public int SourceHeight { get; init; }

	/// <summary>
	/// True when an engine actually produced text. This tells a failed OCR run apart from
	/// one that succeeded but read poorly.
	/// </summary>
	public bool HasText => !string.IsNullOrWhiteSpace(Text);

	/// <summary>
	/// True when both results were read from the same candidate by the same engine.
	/// Engine alone is not enough, because one engine may read several distinct candidates.
	/// </summary>
	public bool IsSameCandidateAs(TaggedOcrResult? other)
	{
		if (other is null)
			return false;

		// Ordinal match, so two results with null labels from the same engine also count as the
		// same candidate.
		return Engine == other.Engine
			&& string.Equals(ChannelLabel, other.ChannelLabel, StringComparison.Ordinal);
	}
}
