using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.FaceDetection;
using QuaroTro.Bridge.Edge.Core.Imaging;
using QuaroTro.Bridge.Edge.Core.Ocr;
using QuaroTro.Bridge.Edge.Core.Orientation;
using QuaroTro.Bridge.Edge.Core.Scanning;
using Xunit;

namespace QuaroTro.Bridge.Edge.Core.Tests;

/// <summary>
/// The imaging and OCR jobs of the core library on images the tests draw: OpenCV through the
/// Emgu.CV stand-in, Tesseract through Debian's libtesseract.
/// </summary>
public class ImagingOcrTests
{
    // Where Debian's tesseract-ocr-eng installs the English data.
    private const string TessData = "/usr/share/tesseract-ocr/5/tessdata";

    /// <summary>
    /// One primary candidate named "front", the region name the OCR calls below pass alongside each
    /// image.
    /// </summary>
    private static readonly OcrCandidateBudget[] Budget = { new("front", 60000, OcrPriority.Primary) };

    /// <summary>
    /// Paints on white, then turns the whole bitmap by the given RotateFlipType. This lets a test
    /// hand over an image captured sideways. The result is encoded as PNG unless another format is
    /// given.
    /// </summary>
    private static byte[] Draw(int width, int height, Action<Graphics> paint, ImageFormat? format = null, RotateFlipType turn = RotateFlipType.RotateNoneFlipNone)
    {
        using var bitmap = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.White);
            paint(g);
        }
        // Turning after painting makes the drawn text turn with the image.
        bitmap.RotateFlip(turn);
        using var stream = new MemoryStream();
        bitmap.Save(stream, format ?? ImageFormat.Png);
        return stream.ToArray();
    }

    private static byte[] DrawText(string text, FontFamily? font = null) =>
        Draw(1000, 140, g => g.DrawString(text, new Font(font ?? FontFamily.GenericSansSerif, 36), Brushes.Black, 20, 40));

    private static Size SizeOf(byte[] image)
    {
        using var decoded = Image.FromStream(new MemoryStream(image));
        return decoded.Size;
    }

    [Fact]
    public async Task Tesseract_reads_the_words_of_a_drawn_image()
    {
        using var ocr = new TesseractOcrService(NullLogger<TesseractOcrService>.Instance, TessData, "eng");

        var results = await ocr.RunOcrAsync(new[] { DrawText("QUARO BRIDGE 2026") }, new[] { "front" }, Budget, CancellationToken.None);

        var result = Assert.Single(results);
        Assert.Equal("QUARO BRIDGE 2026", result.Text);
        Assert.Equal(OcrEngine.Tesseract, result.Engine);
        Assert.Equal(new[] { "QUARO", "BRIDGE", "2026" }, result.Words.Select(w => w.Text));
        // Words come back in reading order: the first box lies left of the second.
        Assert.True(result.Words[0].BoundingBox.X < result.Words[1].BoundingBox.X);
        Assert.InRange(result.Confidence, 0.6f, 1f);
    }

    [Fact]
    public async Task Tesseract_mrz_read_keeps_to_the_mrz_alphabet()
    {
        using var ocr = new TesseractOcrService(NullLogger<TesseractOcrService>.Instance, TessData, "eng");

        // The line holds only capitals and '<'. It must come back with every '<' intact.
        var results = await ocr.RunMrzOcrAsync(new[] { DrawText("P<UTOERIKSSON<<ANNA<MARIA", FontFamily.GenericMonospace) }, new[] { "mrz" }, Budget, CancellationToken.None);

        Assert.Equal("P<UTOERIKSSON<<ANNA<MARIA", Assert.Single(results).Text);
    }

    [Fact]
    public async Task Tesseract_without_language_data_reads_nothing()
    {
        // The temp folder holds no data for language "zzz". The service is expected to return an
        // empty list rather than throw.
        using var ocr = new TesseractOcrService(NullLogger<TesseractOcrService>.Instance, Path.GetTempPath(), "zzz");

        var results = await ocr.RunOcrAsync(new[] { DrawText("TEXT") }, new[] { "front" }, Budget, CancellationToken.None);

        Assert.Empty(results);
    }

    [Fact]
    public async Task RapidOcr_reads_lines_and_words_once_its_model_files_are_in_place()
    {
        var models = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rapidocr-" + Guid.NewGuid()));
        var options = new RapidOcrOptions { ModelDirectory = models.FullName };
        var image = Draw(1000, 240, g =>
        {
            g.DrawString("FIRST LINE", new Font(FontFamily.GenericSansSerif, 36), Brushes.Black, 20, 30);
            g.DrawString("SECOND 42", new Font(FontFamily.GenericSansSerif, 36), Brushes.Black, 20, 130);
        });

        // The model folder is still empty here, so this service reads nothing.
        using (var missing = new RapidOcrService(NullLogger<RapidOcrService>.Instance, options))
        {
            Assert.Empty(await missing.RunOcrAsync(new[] { image }, new[] { "front" }, Budget, CancellationToken.None));
        }

        // Only the presence of the four named files matters to this test; each is written empty.
        foreach (var file in new[] { RapidOcrModelResolver.DetectionModelFile, RapidOcrModelResolver.ClassificationModelFile, RapidOcrModelResolver.RecognitionModelFile, RapidOcrModelResolver.DictionaryFile })
        {
            File.WriteAllText(Path.Combine(models.FullName, file), string.Empty);
        }
        // A second service is built after the files exist rather than reusing the first.
        using var ocr = new RapidOcrService(NullLogger<RapidOcrService>.Instance, options);

        var result = Assert.Single(await ocr.RunOcrAsync(new[] { image }, new[] { "front" }, Budget, CancellationToken.None));

        Assert.Equal("FIRST LINE\nSECOND 42", result.Text);
        Assert.Equal(OcrEngine.RapidOcr, result.Engine);
        // Two words on each drawn line, so line indices 0, 0, 1, 1.
        Assert.Equal(new[] { 0, 0, 1, 1 }, result.Words.Select(w => w.LineIndex));
        // Word confidence is on a 0–100 scale here, while the Tesseract result above reports 0–1.
        Assert.All(result.Words, w => Assert.InRange(w.Confidence, 60f, 100f));
    }

    [Fact]
    public void Ocr_preprocessor_scales_a_wide_image_down_to_the_maximum_width()
    {
        var options = new OcrPreprocessingOptions { Enabled = true, MaxWidth = 800, MinWidth = 400 };
        var preprocessor = new OcrImagePreprocessor(Options.Create(options), NullLogger<OcrImagePreprocessor>.Instance);
        var undecodable = new byte[] { 1, 2, 3 };

        // 1600x400 above MaxWidth 800 is scaled by one half, keeping the 4:1 shape: 800x200.
        Assert.Equal(new Size(800, 200), SizeOf(preprocessor.Prepare(Draw(1600, 400, _ => { }))!));
        // Bytes that do not decode come back as the same array, not a copy.
        Assert.Same(undecodable, preprocessor.Prepare(undecodable));
    }

    [Fact]
    public void Mrz_preprocessor_rotates_crops_the_bottom_band_and_upscales()
    {
        var preprocessor = new MrzImagePreprocessor(NullLogger<MrzImagePreprocessor>.Instance);

        // 600x400 turned 90 degrees is 400x600. The bottom 0.25 band is 400x150, and upscaled to
        // width 1200 (x3) it gives 1200x450.
        var candidate = preprocessor.BuildCandidate(Draw(600, 400, _ => { }), RotateFlipType.Rotate90FlipNone, true, 0.25f, 1200);

        Assert.Equal(new Size(1200, 450), SizeOf(candidate!));
        // Undecodable input gives null rather than an exception.
        Assert.Null(preprocessor.BuildCandidate(new byte[] { 1, 2, 3 }, RotateFlipType.RotateNoneFlipNone, false, 0f, 0));
    }

    /// <summary>
    /// Card shapes 1.585 and 1.42 width-to-height. The drawn card below is 428 / 270 ≈ 1.585, and
    /// the 300x300 square (1.0) matches neither.
    /// </summary>
    private static readonly DocumentBoundaryOptions CardOptions = new(new[] { 1.585, 1.42 }, 0.08, 0.1, 0.97, 0, 0.85);

    [Fact]
    public void Boundary_detector_finds_and_crops_a_drawn_card()
    {
        var frame = Draw(1280, 720, g =>
        {
            g.Clear(Color.FromArgb(40, 40, 40));
            g.FillRectangle(Brushes.White, 300, 200, 428, 270);
            g.DrawString("ID CARD", new Font(FontFamily.GenericSansSerif, 24), Brushes.Black, 330, 230);
        }, ImageFormat.Jpeg);
        var detector = new DocumentBoundaryDetector(NullLogger<DocumentBoundaryDetector>.Instance);

        var result = detector.Detect(frame, CardOptions);

        Assert.Equal(DocumentBoundaryOutcome.Detected, result.Outcome);
        // Bounds are fractions of the frame, so they are scaled back to pixels of the 1280x720
        // frame.
        var found = Rectangle.Round(new RectangleF(result.Bounds.X * 1280, result.Bounds.Y * 720, result.Bounds.Width * 1280, result.Bounds.Height * 720));
        var card = new Rectangle(300, 200, 428, 270);
        // The found box must hold the whole card and stay within 20 pixels of it on every side.
        Assert.True(found.Contains(card) && Rectangle.Inflate(card, 20, 20).Contains(found), found.ToString());
        var crop = SizeOf(detector.Crop(frame, result.Bounds));
        // The crop may differ from the rounded box by one pixel either way.
        Assert.InRange(crop.Width - found.Width, -1, 1);
        Assert.InRange(crop.Height - found.Height, -1, 1);
    }

    [Theory]
    [InlineData(false, DocumentBoundaryOutcome.NoCandidate)]
    [InlineData(true, DocumentBoundaryOutcome.DecodeFailed)]
    public void Boundary_detector_keeps_the_frame_without_a_card(bool undecodable, DocumentBoundaryOutcome expected)
    {
        // A square is no known card shape.
        var frame = undecodable
            ? new byte[] { 1, 2, 3 }
            : Draw(640, 480, g => { g.Clear(Color.FromArgb(40, 40, 40)); g.FillRectangle(Brushes.White, 170, 90, 300, 300); }, ImageFormat.Jpeg);

        var result = new DocumentBoundaryDetector(NullLogger<DocumentBoundaryDetector>.Instance).Detect(frame, CardOptions);

        Assert.Equal(expected, result.Outcome);
        // Bounds stay empty whenever no card is detected, whether or not the frame decoded.
        Assert.Equal(RectangleF.Empty, result.Bounds);
    }

    [Theory]
    [InlineData(RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipNone)]
    [InlineData(RotateFlipType.Rotate270FlipNone, RotateFlipType.Rotate90FlipNone)]
    public async Task Orientation_text_projection_votes_for_the_turn_that_levels_the_lines(RotateFlipType captured, RotateFlipType expected)
    {
        var page = Draw(800, 500, g =>
        {
            for (var line = 0; line < 6; line++)
            {
                g.DrawString("SURNAME GIVEN NAMES 1990", new Font(FontFamily.GenericSansSerif, 24), Brushes.Black, 20, 30 + line * 75);
            }
        }, ImageFormat.Jpeg, captured);
        var session = new CapturedSession("s1", ScannerFamily.Belmeza, DateTime.UtcNow, null, null, page, null, null, null, null, null);

        var votes = await new EmguCvOrientationService(NullLogger<EmguCvOrientationService>.Instance).GatherVotesAsync(session, CancellationToken.None);

        // Only the text projection vote is checked; other signals may vote as well.
        Assert.Equal(expected, Assert.Single(votes, v => v.Source == OrientationSignal.TextProjection).Rotation);
    }

    [Fact]
    public void Face_detector_runs_the_haar_tier_when_only_the_packaged_cascade_is_present()
    {
        // Debian's opencv-data ships the Haar cascades; no package ships the SSD or YuNet models.
        using var haar = new DnnFaceDetector(NullLogger<DnnFaceDetector>.Instance, "/usr/share/opencv4/haarcascades");
        // An empty folder holds no cascade or model, so the detector reports Unavailable.
        using var none = new DnnFaceDetector(NullLogger<DnnFaceDetector>.Instance, Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "faces-" + Guid.NewGuid())).FullName);

        Assert.Equal(new FaceModelStatus(FaceDetectionModelMode.Haar, null!, "haarcascade_frontalface_default.xml"), haar.GetModelStatus());
        Assert.Equal(FaceDetectionModelMode.Unavailable, none.GetModelStatus().Mode);
        Assert.Contains("only the Haar cascade loaded", new FaceModelHealthCheck(haar).Check().Description);
    }
}
