using System.Drawing;
namespace QuaroTro.Bridge.Edge.Core.Ocr;

/// <summary>
/// Normalizes word geometry into a canonical square coordinate extent. The engines read
/// candidates at different resolutions, so raw decoder pixels are not a valid
/// cross-engine geometry space.
/// </summary>
public static class OcrGeometryNormalizer
{
	/// <summary>Square coordinate extent of the canonical space.</summary>
	public const int CanonicalExtent = 1000;

	/// <summary>The canonical decision frame.</summary>
	public static Size CanonicalFrame => new(CanonicalExtent, CanonicalExtent);

	/// <summary>
	/// True when the read carries a nonzero source-frame extent.
	/// </summary>
	public static bool HasKnownSourceFrame(TaggedOcrResult result) =>
		result.SourceWidth > 0 && result.SourceHeight > 0;

	/// <summary>
	/// Maps each word's box from the <paramref name="sourceWidth"/> x
	/// <paramref name="sourceHeight"/> frame into the canonical 1000x1000 frame. Returns the
	/// identical list — no allocation — when the list is empty, the frame is unknown, or the
	/// frame is already canonical.
	/// </summary>
	public static IReadOnlyList<OcrWord> ToCanonicalFrame(
		IReadOnlyList<OcrWord> words,
		int sourceWidth,
		int sourceHeight)
	{
		// Zero or negative extents mean the source frame is unknown, so the boxes stay in decoder
		// pixels.
		if (words.Count == 0 || sourceWidth <= 0 || sourceHeight <= 0) return words;
		if (sourceWidth == CanonicalExtent && sourceHeight == CanonicalExtent) return words;

		// The scale factors are separate for each axis, so non-square sources are stretched into
		// the square frame.
		var normalized = new List<OcrWord>(words.Count);
		foreach (var word in words)
		{
			normalized.Add(word with { BoundingBox = ScaleBox(word.BoundingBox, sourceWidth, sourceHeight) });
		}
		return normalized;
	}

	private static OcrRect ScaleBox(OcrRect box, int sourceWidth, int sourceHeight)
	{
		var x = Scale(box.X, sourceWidth);
		var y = Scale(box.Y, sourceHeight);
		var width = Scale(box.W, sourceWidth);
		var height = Scale(box.H, sourceHeight);
		return new OcrRect(
			Math.Max(0, x),
			Math.Max(0, y),
			Math.Max(0, width),
			Math.Max(0, height));
	}

	/// <summary>
	/// Worked example: 333 on a 1920-wide source gives 173.4375, which rounds to 173; an exact .5
	/// rounds away from zero.
	/// </summary>
	private static int Scale(int value, int sourceExtent) =>
		(int)Math.Round(
			value * (double)CanonicalExtent / sourceExtent,
			MidpointRounding.AwayFromZero);
}
