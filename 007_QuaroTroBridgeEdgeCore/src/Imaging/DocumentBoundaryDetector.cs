using System;
using System.Collections.Generic;
using System.Drawing;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Imaging;

/// <summary>
/// Finds the border of an ID document in a captured JPEG frame.
/// </summary>
/// <remarks>
/// Candidate regions are gathered from three independent masks:
/// <list type="bullet">
///   <item><description>bright pixels, split from the background by Otsu's threshold;</description></item>
///   <item><description>edges found by Canny;</description></item>
///   <item><description>locally sharp pixels, from a blurred Laplacian response.</description></item>
/// </list>
/// Each mask is closed into solid regions, and the largest region whose size,
/// rectangularity and aspect ratio match a known form factor wins.
/// <para>
/// Everything here is pure request-scope work: decode, search, clean up. Nothing is
/// persisted and nothing touches disk.
/// </para>
/// </remarks>
public sealed class DocumentBoundaryDetector : IDocumentBoundaryDetector
{
    /// <summary>
    /// Hysteresis thresholds for the Canny edge mask.
    /// </summary>
    private const double CannyLowThreshold = 30;
    private const double CannyHighThreshold = 90;

    private static readonly Size BlurKernel = new(5, 5);
    private static readonly Size CloseKernel = new(15, 15);
    private static readonly Size SharpnessWindow = new(31, 31);
    private const int JpegQuality = 90;

    private readonly ILogger<DocumentBoundaryDetector> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="DocumentBoundaryDetector"/> class.
    /// </summary>
    public DocumentBoundaryDetector(ILogger<DocumentBoundaryDetector> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public DocumentBoundaryResult Detect(byte[] jpeg, DocumentBoundaryOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (jpeg is not { Length: > 0 })
        {
            return DocumentBoundaryResult.Failed(DocumentBoundaryOutcome.DecodeFailed);
        }

        try
        {
            using var mat = new Mat();
            CvInvoke.Imdecode(jpeg, ImreadModes.Grayscale, mat);

            // A frame smaller than 2x2 is refused before any search runs. Decoding in grayscale is
            // enough because every mask works on intensity only.
            if (mat.IsEmpty || mat.Cols < 2 || mat.Rows < 2)
            {
                return DocumentBoundaryResult.Failed(DocumentBoundaryOutcome.DecodeFailed);
            }

            var frame = new Size(mat.Cols, mat.Rows);
            List<Candidate> observed = CollectCandidates(mat, options);
            var winner = SelectWinner(observed);

            if (winner is null)
            {
                LogNearMiss(observed, options);
                return DocumentBoundaryResult.Failed(DocumentBoundaryOutcome.NoCandidate);
            }

            Rectangle padded = Pad(winner.Value.Bounds, frame, options.MarginPercent);
            double area = (double)frame.Width * frame.Height;
            // The test uses the padded rectangle, so the margin alone can push a large border over
            // MaxAreaFraction.
            if ((double)padded.Width * padded.Height >= area * options.MaxAreaFraction)
            {
                // A "detected" border that already covers the whole frame tells the
                // provider nothing it did not already know — keep the full frame.
                return DocumentBoundaryResult.Failed(DocumentBoundaryOutcome.FillsFrame);
            }

            return new DocumentBoundaryResult(DocumentBoundaryOutcome.Detected, Normalize(padded, frame));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Document boundary detection failed; keeping the full frame");
            // A failure here is reported as NoCandidate, so the caller keeps the full frame the
            // same way as when nothing matched.
            return DocumentBoundaryResult.Failed(DocumentBoundaryOutcome.NoCandidate);
        }
    }

    /// <inheritdoc />
    public byte[] Crop(byte[] jpeg, RectangleF bounds)
    {
        if (jpeg is not { Length: > 0 })
        {
            return null;
        }

        try
        {
            using var mat = new Mat();
            // Decoding with AnyColor keeps colour in the crop and applies EXIF orientation the same
            // way as Detect's decode. Denormalize uses this decode's own size, so bounds from
            // Detect still line up.
            CvInvoke.Imdecode(jpeg, ImreadModes.AnyColor, mat);

            if (mat.IsEmpty)
            {
                return null;
            }

            Rectangle pixels = Denormalize(bounds, new Size(mat.Cols, mat.Rows));
            if (pixels.Width < 1 || pixels.Height < 1)
            {
                return null;
            }

            // This Mat is a view into the decoded image with no copy. It has to be disposed before
            // the image it views.
            using var cropped = new Mat(mat, pixels);
            using var output = new VectorOfByte();
            CvInvoke.Imencode(
                ".jpg",
                cropped,
                output,
                new KeyValuePair<ImwriteFlags, int>(ImwriteFlags.JpegQuality, JpegQuality));

            byte[] result = output.ToArray();
            // Callers get null, never an empty array, for every failure, including an encoder that
            // gave back no bytes.
            return result.Length == 0 ? null : result;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Document crop failed; keeping the full frame");
            return null;
        }
    }

    private static List<Candidate> CollectCandidates(Mat gray, DocumentBoundaryOptions options)
    {
        using var blurred = new Mat();
        // All three masks share one blurred copy, so sensor noise does not become edges or sharp
        // texture. Contours are still measured against the frame size of the unblurred image.
        CvInvoke.GaussianBlur(gray, blurred, BlurKernel, 0);

        var candidates = new List<Candidate>();

        using (Mat mask = BuildBrightnessMask(blurred))
        {
            AddCandidatesFrom(mask, gray, options, candidates);
        }

        using (Mat mask = BuildEdgeMask(blurred))
        {
            AddCandidatesFrom(mask, gray, options, candidates);
        }

        using (Mat mask = BuildFocalPlaneMask(blurred))
        {
            AddCandidatesFrom(mask, gray, options, candidates);
        }

        return candidates;
    }

    // Bright regions: Otsu chooses the threshold from the frame's own histogram
    // rather than trusting one fixed number.
    private static Mat BuildBrightnessMask(Mat blurred)
    {
        using var mask = new Mat();
        CvInvoke.Threshold(blurred, mask, 0, 255, ThresholdType.Binary | ThresholdType.Otsu);
        return Close(mask);
    }

    // Edges, closed so that broken outlines join into connected regions.
    private static Mat BuildEdgeMask(Mat blurred)
    {
        using (var edges = new Mat())
        {
            CvInvoke.Canny(blurred, edges, CannyLowThreshold, CannyHighThreshold);
            return Close(edges);
        }
    }

    // Printed text is high-frequency detail over the whole card. The absolute Laplacian
    // response is blurred so the texture becomes a broad connected region, and Otsu then
    // splits detailed areas from plain ones at whatever level this camera produces.
    private static Mat BuildFocalPlaneMask(Mat blurred)
    {
        using (var response = new Mat())
        {
            // 16-bit signed output keeps negative responses that an 8-bit result would clip to
            // zero before ConvertScaleAbs takes their magnitude.
            CvInvoke.Laplacian(blurred, response, DepthType.Cv16S, 3);

            using var magnitude = new Mat();
            CvInvoke.ConvertScaleAbs(response, magnitude, 1, 0);

            using var soft = new Mat();
            CvInvoke.Blur(magnitude, soft, SharpnessWindow, new Point(-1, -1));

            using var mask = new Mat();
            CvInvoke.Threshold(soft, mask, 0, 255, ThresholdType.Binary | ThresholdType.Otsu);
            return Close(mask);
        }
    }

    private static Mat Close(Mat mask)
    {
        // A 15x15 closing fills gaps up to about that size, joining broken outlines and text
        // strokes into solid regions.
        using (var kernel = CvInvoke.GetStructuringElement(MorphShapes.Rectangle, CloseKernel, new Point(-1, -1)))
        {
            var closed = new Mat();
            CvInvoke.MorphologyEx(
                mask, closed, MorphOp.Close, kernel, new Point(-1, -1), 1, BorderType.Constant, new MCvScalar());
            return closed;
        }
    }

    private static void AddCandidatesFrom(
        Mat mask,
        Mat gray,
        DocumentBoundaryOptions options,
        List<Candidate> candidates)
    {
        using var contours = new VectorOfVectorOfPoint();
        // External retrieval keeps only outer outlines, so text and photos inside a card do not
        // add their own candidates.
        CvInvoke.FindContours(mask, contours, null, RetrType.External, ChainApproxMethod.ChainApproxSimple);

        double frameArea = (double)gray.Cols * gray.Rows;

        for (var i = 0; i < contours.Size; i++)
        {
            using VectorOfPoint contour = contours[i];
            // Fewer than four points cannot outline a quadrilateral.
            if (contour.Size < 4)
            {
                continue;
            }

            RotatedRect rotated = CvInvoke.MinAreaRect(contour);
            double longSide = Math.Max(rotated.Size.Width, rotated.Size.Height);
            double shortSide = Math.Min(rotated.Size.Width, rotated.Size.Height);
            // A contour whose points all lie on one line has a zero-width rectangle. Skipping it
            // avoids dividing by zero in the aspect and rectangularity below.
            if (shortSide <= 0)
            {
                continue;
            }

            double rectArea = longSide * shortSide;
            // Area comes from the rotated rectangle, not from the contour, so a tilted card is
            // measured by its own size. Its axis-aligned Bounds can be larger than this.
            double areaFraction = rectArea / frameArea;
            // The ratio is always 1 or more because the long side is divided by the short side, so
            // it does not matter how the card is turned. Example: a 428x270 rectangle gives about
            // 1.585.
            double aspect = longSide / shortSide;
            // Contour area over the area of its rotated enclosing rectangle: near 1 for a filled
            // card outline, lower for blobs or L shapes. Example: contour area 90,000 inside a
            // 400x250 rectangle gives 0.9.
            double rectangularity = CvInvoke.ContourArea(contour) / rectArea;

            bool accepted = areaFraction >= options.MinAreaFraction
                && areaFraction <= 1
                && rectangularity >= options.MinRectangularity
                && MatchesKnownFormFactor(aspect, options);

            // Rejected shapes are kept too, with their descriptors, so a run that finds
            // nothing can report how close it came.
            candidates.Add(new Candidate(
                Bounds: Rectangle.Round(rotated.MinAreaRect()),
                Area: rectArea,
                AreaFraction: areaFraction,
                AspectRatio: aspect,
                Rectangularity: rectangularity,
                Accepted: accepted));
        }
    }

    private static Candidate? SelectWinner(List<Candidate> candidates)
    {
        Candidate? winner = null;

        foreach (var candidate in candidates)
        {
            if (!candidate.Accepted)
            {
                continue;
            }

            // Largest rectangle area wins. Equal areas fall back to reading order, so the winner
            // does not depend on which mask found a shape first.
            if (winner is not { } incumbent
                || candidate.Area > incumbent.Area
                || (candidate.Area == incumbent.Area && IsEarlier(candidate.Bounds, incumbent.Bounds)))
            {
                winner = candidate;
            }
        }

        return winner;
    }

    /// <summary>
    /// Reports why a run rejected its candidates. A frame in which an ID was clearly in
    /// view and still found nothing would otherwise be indistinguishable in the log from
    /// one with no candidates at all.
    /// </summary>
    private void LogNearMiss(List<Candidate> candidates, DocumentBoundaryOptions options)
    {
        if (candidates.Count == 0)
        {
            _logger.LogInformation("Document boundary found no shapes at all in the frame");
            return;
        }

        // Strictly greater, so a tie resolves to the earliest candidate.
        Candidate largest = candidates[0];
        foreach (var candidate in candidates)
        {
            if (candidate.Area > largest.Area)
            {
                largest = candidate;
            }
        }

        _logger.LogInformation(
            "Document boundary rejected all {Count} shape(s); largest was aspect {Aspect:F2} " +
            "(accepted {Ratios}, tolerance {Tolerance:P0}), area {AreaFraction:P1} (minimum {MinArea:P1}), " +
            "rectangularity {Rectangularity:F2} (minimum {MinRectangularity:F2})",
            candidates.Count,
            largest.AspectRatio,
            string.Join('/', options.AspectRatios),
            options.AspectTolerance,
            largest.AreaFraction,
            options.MinAreaFraction,
            largest.Rectangularity,
            options.MinRectangularity);
    }

    private static bool MatchesKnownFormFactor(double ratio, DocumentBoundaryOptions options)
    {
        foreach (var target in options.AspectRatios)
        {
            // The tolerance is relative to each target, so a larger ratio gets a wider window.
            // Example: target 1.586 with tolerance 0.1 accepts about 1.427 to 1.745. Targets of
            // zero or less never match. An empty list rejects every candidate.
            if (target > 0 && Math.Abs(ratio - target) / target <= options.AspectTolerance)
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsEarlier(Rectangle candidate, Rectangle incumbent)
    {
        // Reading order: top edge first, then left edge.
        return candidate.Y == incumbent.Y ? candidate.X < incumbent.X : candidate.Y < incumbent.Y;
    }

    private static Rectangle Pad(Rectangle rect, Size frame, double marginPercent)
    {
        // The margin scales with the shorter side, so it is the same in pixels on both axes.
        // Example: a 1280x720 frame with MarginPercent 2 gives Round(720 * 2 / 100) = 14 pixels on
        // every side, cut off at the frame edge.
        var margin = (int)Math.Round(Math.Min(frame.Width, frame.Height) * marginPercent / 100.0);

        int left = Math.Max(0, rect.Left - margin);
        int top = Math.Max(0, rect.Top - margin);
        int right = Math.Min(frame.Width, rect.Right + margin);
        int bottom = Math.Min(frame.Height, rect.Bottom + margin);

        // The Max calls keep the rectangle at least one pixel wide and high even when the clamped
        // edges meet, so Normalize never reports a zero-sized border.
        return Rectangle.FromLTRB(left, top, Math.Max(left + 1, right), Math.Max(top + 1, bottom));
    }

    private static RectangleF Normalize(Rectangle rect, Size frame) =>
        new((float)rect.X / frame.Width, (float)rect.Y / frame.Height, (float)rect.Width / frame.Width, (float)rect.Height / frame.Height);

    private static Rectangle Denormalize(RectangleF bounds, Size frame)
    {
        // Each edge is rounded and clamped on its own, so the result always lies inside the frame
        // and is at least one pixel wide and high, even for bounds outside 0..1 or of zero size.
        // Example: Left 0.25 and Right 0.75 on a 640-wide frame give x 160 and right 480.
        int x = Math.Clamp((int)Math.Round(bounds.Left * frame.Width), 0, frame.Width - 1);
        int y = Math.Clamp((int)Math.Round(bounds.Top * frame.Height), 0, frame.Height - 1);
        int right = Math.Clamp((int)Math.Round(bounds.Right * frame.Width), x + 1, frame.Width);
        int bottom = Math.Clamp((int)Math.Round(bounds.Bottom * frame.Height), y + 1, frame.Height);

        return Rectangle.FromLTRB(x, y, right, bottom);
    }

    /// <summary>
    /// A reported border, carried with the shape descriptors that make or break it.
    /// </summary>
    /// <remarks>
    /// A value rather than a tuple so a log line names what it says, and so
    /// <see cref="SelectWinner"/> cannot transpose two same-typed elements unnoticed.
    /// </remarks>
    private readonly record struct Candidate(
        Rectangle Bounds,
        double Area,
        double AreaFraction,
        double AspectRatio,
        double Rectangularity,
        bool Accepted);
}
