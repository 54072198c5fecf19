using System.Drawing;
using Emgu.CV;
using Emgu.CV.CvEnum;
using QuaroTro.Bridge.Edge.Core.Scanning;
using Microsoft.Extensions.Logging;
namespace QuaroTro.Bridge.Edge.Core.Orientation;
/// <summary>
/// Image orientation detection using three independent signals via <see cref="IOrientationService"/>:
/// 
/// Signal 1 — Barcode: a decoded barcode payload on the capture casts a vote for the
///   unrotated orientation.
/// 
/// Signal 2 — Text projection: the binarized image is rotated to all four orientations and the
///   standard deviation of its horizontal projection profile is compared. Text lines produce
///   strong peaks when the image is upright.
/// 
/// Signal 3 — Edge line alignment: Hough transform finds dominant lines in the document.
///   Lines near the horizontal axis vote for no rotation, lines near the vertical axis vote
///   for a quarter turn.
/// 
/// Each signal independently votes on rotation. <see cref="OrientationResolver"/> weights votes
/// by confidence.
/// </summary>
public sealed class EmguCvOrientationService : IOrientationService
{
	private readonly ILogger<EmguCvOrientationService> _logger;

	public EmguCvOrientationService(ILogger<EmguCvOrientationService> logger)
		=> _logger = logger;

	/// <summary>
	/// Gathers orientation votes from three independent signals for the given capture:
	/// barcode presence (if the capture carries a decoded barcode payload), text-alignment
	/// projection variance, and dominant-edge angle analysis.
	/// </summary>
	/// <param name="captured">The captured scan session — VIS/IR front images plus an optional raw barcode payload.</param>
	/// <param name="ct">Cancellation token.</param>
	/// <returns>
	/// One <see cref="OrientationVote"/> per signal that produced an opinion. A failed image
	/// analysis is logged and skipped, so the result may contain fewer than three votes.
	/// </returns>
	/// <remarks>
	/// Barcode payload content is never logged.
	/// </remarks>
	public Task<OrientationVote[]> GatherVotesAsync(CapturedSession captured, CancellationToken ct)
	{
		var votes = new List<OrientationVote>();

		// Signal 1: a decoded barcode votes for the image as captured.
		var barcodeStr = captured.RawBarcodeData;
		if (barcodeStr is not null && barcodeStr.Length > 0)
		{
			votes.Add(new OrientationVote(RotateFlipType.RotateNoneFlipNone, OrientationSignal.Barcode, 0.85f));
		}

		// Signal 2 & 3: Image analysis
		var imgData = captured.IrFrontImage ?? captured.VisFrontImage;
		// Payloads of 100 bytes or fewer are never decoded, so a tiny or truncated image yields no
		// image votes rather than an exception.
		if (imgData is not null && imgData.Length > 100)
		{
			// Cancellation is checked once before the synchronous analysis; once it starts, it
			// runs to completion.
			ct.ThrowIfCancellationRequested();
			try
			{
				var imageVotes = AnalyzeImage(imgData);
				votes.AddRange(imageVotes);
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				_logger.LogWarning(ex, "Image orientation analysis failed, using barcode signal only");
			}
		}

		return Task.FromResult(votes.ToArray());
	}

	private List<OrientationVote> AnalyzeImage(byte[] imageData)
	{
		var votes = new List<OrientationVote>();

		// Guard against corrupt images — Imdecode returns an empty Mat on failure
		using var mat = new Mat();
		// Grayscale decode means every later step works on a single 8-bit channel, which Otsu
		// thresholding requires.
		CvInvoke.Imdecode(imageData, ImreadModes.Grayscale, mat);
		if (mat.IsEmpty)
			return votes;

		// Signal 2: Text projection profile
		// Run binary threshold then measure the projection profile at each rotation.
		// The upright orientation has the strongest horizontal projection profile
		// (text lines produce peaks when projected horizontally).
		var textVote = AnalyzeTextProjection(mat);
		if (textVote is not null)
			votes.Add(textVote);

		// Signal 3: Edge angle analysis
		// Hough lines detect strong directional edges.
		var edgeVote = AnalyzeEdgeAngle(mat);
		if (edgeVote is not null)
			votes.Add(edgeVote);

		return votes;
	}

	private static OrientationVote? AnalyzeTextProjection(Mat gray)
	{
		// Below 50 pixels per side the row profile is too short to compare, so the signal
		// abstains.
		if (gray.Rows < 50 || gray.Cols < 50) return null;

		using var binary = new Mat();
		// With Otsu the threshold argument 0 is ignored and chosen from the histogram; output
		// pixels are 0 or 255, so row sums scale by 255.
		CvInvoke.Threshold(gray, binary, 0, 255, ThresholdType.Otsu | ThresholdType.Binary);

		var variance0 = ProjectionVariance(binary);

		using var rot90 = new Mat();
		CvInvoke.Rotate(binary, rot90, RotateFlags.Rotate90Clockwise);
		// A quarter turn swaps rows and columns, so this measures the original column profile; the
		// 180° profile is the 0° one reversed and has the same deviation.
		var variance90 = ProjectionVariance(rot90);

		using var rot180 = new Mat();
		CvInvoke.Rotate(binary, rot180, RotateFlags.Rotate180);
		var variance180 = ProjectionVariance(rot180);

		using var rot270 = new Mat();
		CvInvoke.Rotate(binary, rot270, RotateFlags.Rotate90CounterClockwise);
		var variance270 = ProjectionVariance(rot270);

		// The rotation that produces the highest variance is the likely correct orientation
		var variances = new[] { (RotateFlipType.RotateNoneFlipNone, variance0),
			(RotateFlipType.Rotate90FlipNone, variance90),
			(RotateFlipType.Rotate180FlipNone, variance180),
			(RotateFlipType.Rotate270FlipNone, variance270) };

		var maxVariance = variances.Max(v => v.Item2);
		// An all-black or all-white image gives flat rows and zero deviation, so no vote is cast.
		if (maxVariance < 0.001f) return null; // no text content

		var best = variances.OrderByDescending(v => v.Item2).First();

		// best is always the maximum, so this ratio is just under 1 (for example 50 / 50.001 ≈
		// 0.99998) and confidence lands at about 0.7 whatever the margin.
		var ratio = (float)(best.Item2 / (maxVariance + 0.001));
		var confidence = ratio * 0.7f; // scale: 0.7 max for text projection

		return new OrientationVote(best.Item1, OrientationSignal.TextProjection, Math.Clamp(confidence, 0f, 1f));
	}

	/// <summary>
	/// Standard deviation of the per-row sums of a binary image — the strength of its horizontal
	/// projection profile. Text lines produce tall, distinctive peaks when summed horizontally.
	/// </summary>
	private static double ProjectionVariance(Mat binary)
	{
		using var rowSums = new Mat();
		CvInvoke.Reduce(binary, rowSums, ReduceDimension.SingleCol, ReduceType.ReduceSum, Emgu.CV.CvEnum.DepthType.Cv64F);
		using var mean = new Mat();
		using var stddev = new Mat();
		CvInvoke.MeanStdDev(rowSums, mean, stddev);
		var stdDev = new double[1];
		stddev.CopyTo(stdDev);
		return stdDev[0];
	}

	private static OrientationVote? AnalyzeEdgeAngle(Mat gray)
	{
		if (gray.Rows < 50 || gray.Cols < 50) return null;

		using var edges = new Mat();
		CvInvoke.Canny(gray, edges, 50, 150);

		using var lines = new Emgu.CV.Util.VectorOfPointF();
		// Each entry is (rho, theta) with theta in radians within [0, π); 100 is the accumulator
		// threshold, and fewer than 5 lines means no vote.
		CvInvoke.HoughLines(edges, lines, 1, Math.PI / 180, 100);

		if (lines.Size < 5) return null;

		// Bin lines by normal angle: normals within 15° of 90°/270° count for RotateNoneFlipNone,
		// normals within 15° of 0°/180° count for Rotate90FlipNone.
		var angleCounts = new Dictionary<RotateFlipType, int>
		{
			[RotateFlipType.RotateNoneFlipNone] = 0,
			[RotateFlipType.Rotate90FlipNone] = 0,
			[RotateFlipType.Rotate180FlipNone] = 0,
			[RotateFlipType.Rotate270FlipNone] = 0,
		};

		// At most the first 200 lines are binned, capping work on busy images.
		for (int i = 0; i < Math.Min(lines.Size, 200); i++)
		{
			var pt = lines[i];
			// Worked example: theta = π/2 gives 90°, which falls in the primary band.
			var theta = (pt.Y * 180.0 / Math.PI % 360 + 360) % 360;
			bool inPrimary = (theta > 75 && theta < 105) ||
				(theta > 255 && theta < 285);
			bool inSecondary = (theta < 15 || theta > 345) ||
				(theta > 165 && theta < 195);

			// Lines outside both 15° bands are ignored; the 180° and 270° bins always stay at 0,
			// so this signal can only vote for no rotation or a quarter turn.
			if (inPrimary) angleCounts[RotateFlipType.RotateNoneFlipNone]++;
			else if (inSecondary) angleCounts[RotateFlipType.Rotate90FlipNone]++;
		}

		var total = angleCounts.Values.Sum();
		if (total < 3) return null;

		// On equal counts the first entry in the dictionary's order wins.
		var best = angleCounts.OrderByDescending(kv => kv.Value).First();
		var dominance = (float)best.Value / total;

		// Only emit a vote when at least 30% of the binned lines agree on the winning rotation.
		if (dominance < 0.3f) return null;

		// Confidence peaks at 0.6 when every binned line agrees, for example 8 of 10 gives 0.48.
		return new OrientationVote(best.Key, OrientationSignal.OcrFieldValidation, Math.Clamp(dominance * 0.6f, 0f, 1f));
	}
}
