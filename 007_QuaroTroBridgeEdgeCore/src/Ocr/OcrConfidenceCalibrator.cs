using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Options;
namespace QuaroTro.Bridge.Edge.Core.Ocr;
/// <summary>
/// Applies per-engine confidence calibration before winner comparison.
/// </summary>
public static class OcrConfidenceCalibrator
{
	/// <summary>
	/// Calibrates one raw confidence with the engine's configured gamma. Disabled
	/// calibration is a literal pass-through; no minimum read-length or threshold gate applies.
	/// </summary>
	public static float Calibrate(
		float confidence,
		OcrEngine engine,
		OcrConfidenceCalibrationOptions options)
	{
		ArgumentNullException.ThrowIfNull(options);
		if (!options.Enabled)
			return confidence;
		// NaN, infinities and non-positive values collapse to 0, and anything at or above 1 clamps
		// to 1, so Pow only ever sees values in (0, 1).
		if (!float.IsFinite(confidence) || confidence <= 0f)
			return 0f;
		if (confidence >= 1f)
			return 1f;

		var gamma = options.GammaFor(engine);
		// A gamma above 1 lowers mid-range confidence (0.8 with gamma 2 gives 0.64), while a gamma
		// below 1 raises it.
		return gamma == 1d
			? confidence
			: (float)Math.Pow(confidence, gamma);
	}

	/// <summary>
	/// Returns the same read with its calibrated confidence. The raw confidence is kept
	/// alongside, including when calibration is disabled.
	/// </summary>
	public static TaggedOcrResult Calibrate(
		TaggedOcrResult result,
		OcrConfidenceCalibrationOptions options)
	{
		ArgumentNullException.ThrowIfNull(result);
		ArgumentNullException.ThrowIfNull(options);
		var calibrated = Calibrate(result.Confidence, result.Engine, options);
		// RawConfidence is overwritten with the incoming Confidence, so calibrating an already
		// calibrated result loses the original raw value.
		return result with
		{
			Confidence = calibrated,
			RawConfidence = result.Confidence,
		};
	}
}
