using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MMM.Readers;
using Xunit;

namespace ScratchDetection.Tests
{
    public class ScratchDetectionTests
    {
        /// <summary>An 8 bpp grey image, as the reader delivers it.</summary>
        private static Bitmap Grey(int width, int height, Func<int, int, byte> pixel)
        {
            var bitmap = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
            // The default 8 bpp palette is not grey, so index i is set to grey level i.
            var palette = bitmap.Palette;
            for (var i = 0; i < 256; i++) palette.Entries[i] = Color.FromArgb(i, i, i);
            bitmap.Palette = palette;
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            // Rows can be padded past the width, so bytes are addressed by stride. The padding
            // bytes stay zero.
            var bytes = new byte[data.Stride * height];
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    bytes[y * data.Stride + x] = pixel(x, y);
            Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
            bitmap.UnlockBits(data);
            return bitmap;
        }

        /// <summary>A reader folder for the MMM.Readers stand-in with the given images on its glass.</summary>
        private static void PlaceOnReader(string partNumber, Bitmap visible, Bitmap visibleRear = null)
        {
            var dir = Path.Combine(Path.GetTempPath(), "scratch-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "document"));
            File.WriteAllText(Path.Combine(dir, "reader.txt"), "SerialNumber=T-1\nPartNumber=" + partNumber + "\n");
            visible.Save(Path.Combine(dir, "document", "visible.png"), ImageFormat.Png);
            visibleRear?.Save(Path.Combine(dir, "document", "visible_rear.png"), ImageFormat.Png);
            Environment.SetEnvironmentVariable("MMM_READER_DIR", dir);
        }

        private static bool In(int x, int y, int left, int top, int width, int height) =>
            x >= left && x < left + width && y >= top && y < top + height;

        [Fact]
        public void ScanOfScratchedGlassShowsAreasAndScoreInItsBand()
        {
            // Dark glass, a lit surround, and three scratches of 2400, 1500 and 2000 pixels.
            PlaceOnReader("FW00272", Grey(600, 400, (x, y) =>
                !In(x, y, 40, 40, 520, 320) ? (byte)230
                : In(x, y, 100, 100, 300, 8) ? (byte)160
                : In(x, y, 120, 200, 250, 6) || In(x, y, 450, 100, 10, 200) ? (byte)161
                : (byte)60));
            using (var form = new Form1())
            {
                Assert.Equal(ErrorCode.Success, form.InitializeReader());
                var stats = form.Scan();

                Assert.Equal(3, stats.puNumAreas);
                // The blur takes the four corners of each scratch out of the band.
                Assert.Equal((5900 - 12) * 100.0 / (600 * 400), stats.puScore, 9);
                // A score of about 2.45 falls above the medium band, so the label is red.
                Assert.Equal(Color.Red, form.Controls["lblScore"].BackColor);
                Assert.Equal(stats.puScore.ToString("0.000"), form.Controls["lblScore"].Text);
            }
        }

        [Fact]
        public void ScanOfAGlassThatIsNotAnImageReportsTheReadErrorAndClearsThePreviousResult()
        {
            PlaceOnReader("FW00272", Grey(60, 40, (x, y) => 60));
            using (var form = new Form1())
            {
                Assert.Equal(ErrorCode.Success, form.InitializeReader());
                Assert.NotNull(form.Scan());
                // Text in place of a PNG makes the next read fail.
                File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("MMM_READER_DIR"), "document", "visible.png"), "not an image");

                // A failed scan returns null and also clears the picture and score left by the
                // first scan.
                Assert.Null(form.Scan());
                Assert.Equal("Read failed: " + ErrorCode.ErrorSdkFailure, form.Controls["lblStatus"].Text);
                Assert.Null(((PictureBox)form.Controls["pbImage"]).Image);
                Assert.Equal("", form.Controls["lblScore"].Text);
            }
        }

        [Fact]
        public void ScoreBandColours()
        {
            // Band limits are inclusive. kLOW_MAX_SCORE itself is still lime, and
            // kMEDIUM_MAX_SCORE is still orange.
            Assert.Equal(Color.Lime, Utility.GetScoreColor(Utility.kLOW_MAX_SCORE));
            Assert.Equal(Color.Yellow, Utility.GetScoreColor(Utility.kLOW_MAX_SCORE + 0.01));
            Assert.Equal(Color.FromArgb(255, 128, 0), Utility.GetScoreColor(Utility.kMEDIUM_MAX_SCORE));
            Assert.Equal(Color.Red, Utility.GetScoreColor(Utility.kMEDIUM_MAX_SCORE + 0.01));
        }

        [Fact]
        public void ThresholdIsTheFirstDenseGreyBandAboveTheLowBound()
        {
            // 100 x 100: a one-level spike at 125, a dense band at 130-131, a bright 10% at 230.
            var processor = new ImageProcessing();
            var image = processor.GetUnsafeBitmap(Grey(100, 100, (x, y) =>
                y < 15 ? (byte)125 : y < 45 ? (byte)(130 + x % 2) : y < 55 ? (byte)230 : (byte)50));
            processor.DetectThreshold(image, true);
            // The one-level spike at 125 is passed over. The bound is the start of the dense band
            // plus 30.
            Assert.Equal(130 + 30, processor.THRESH_VAL_HIGH);

            // Levels inside 120..160 become black marks, the rest and a border of DPI/8 turn white.
            processor.ThresholdImage(image, 80);
            // At DPI 80 the border is 10 pixels. Image[5, 20] is white even though its level is in
            // range, while [10, 10] is just inside the border and turns black.
            Assert.Equal(new byte[] { 255, 0, 0, 255, 255 }, new[] { image.image[5, 20], image.image[10, 10], image.image[50, 20], image.image[50, 50], image.image[50, 60] });
            Assert.Equal(100, processor.GetThresholdImage.Width);
        }

        [Fact]
        public void LabellingJoinsFourConnectedPixelsAndCountsAreasAboveTwoPixels()
        {
            // A U (7 + 7 + 3 pixels), a W (7 + 7 + 7 + 2), two diagonal 3-pixel runs, and a 2-pixel dot.
            var image = new ImageProcessing().GetUnsafeBitmap(Grey(30, 20, (x, y) =>
                (x == 2 || x == 6) && y >= 2 && y <= 8 || y == 8 && x > 2 && x < 6
                || (x == 10 || x == 12 || x == 14) && y >= 2 && y <= 8 || y == 8 && x >= 10 && x <= 14
                || y == 12 && x >= 2 && x <= 4 || y == 13 && x >= 5 && x <= 7
                || y == 16 && (x == 20 || x == 21) ? (byte)0 : (byte)255));
            // Under 4-connectivity the two runs that touch only diagonally stay apart, and the
            // 2-pixel dot is not counted.
            var stats = new ConnectedComponents(new ImageProcessing()).Run(image);

            // Areas come largest first. Worked example: 23 + 17 + 3 + 3 = 46, so the integer
            // average is 11. The median is the mean of the two middle areas, (17 + 3) / 2 = 10.
            // The score is 46 × 100 / 600.
            Assert.Equal(new[] { 23, 17, 3, 3 }, stats.puAreas);
            Assert.Equal(4, stats.puNumAreas);
            Assert.Equal(23, stats.puBiggestArea);
            Assert.Equal(46 / 4, stats.puAvgSize);
            Assert.Equal((17 + 3) / 2, stats.puMedian);
            Assert.Equal(46 * 100.0 / (30 * 20), stats.puScore, 9);
        }

        [Fact]
        public void Cr5400StacksFrontAboveRearImage()
        {
            PlaceOnReader("FW00250", Grey(30, 20, (x, y) => 10), Grey(40, 10, (x, y) => 200));
            var reader = new ReaderManager();
            var processor = new ImageProcessing();
            Assert.Equal(ErrorCode.Success, reader.SDKInitialize());
            Assert.Equal(ReaderManager.READER_MODEL.CR5400, reader.SDKReaderModel);
            Assert.Equal(ErrorCode.Success, reader.SDKReadDocument());

            var stacked = processor.GetUnsafeBitmap(reader.SDKGetImage(processor));
            // The stacked size takes the wider width and the summed height: 40 by 20 + 10.
            Assert.Equal(new[] { 40, 30 }, new[] { stacked.width, stacked.height });
            // At x = 35 the narrower front image has no pixel, so it is filled with 0.
            Assert.Equal(new byte[] { 10, 0, 200, 200 }, new[] { stacked.image[0, 0], stacked.image[35, 19], stacked.image[0, 20], stacked.image[39, 29] });

            // Only 8 bpp images are stacked.
            new Bitmap(40, 10, PixelFormat.Format24bppRgb).Save(Path.Combine(Environment.GetEnvironmentVariable("MMM_READER_DIR"), "document", "visible_rear.png"), ImageFormat.Png);
            Assert.Equal(ErrorCode.Success, reader.SDKReadDocument());
            // A 24 bpp rear image gives no stacked image at all.
            Assert.Null(reader.SDKGetImage(processor));
        }

        [Fact]
        public void StackingAWiderTopLeavesTheBottomRowsBlankToTheRight()
        {
            var stacked = new ImageProcessing().StackUnsafeBitmap(Grey(40, 10, (x, y) => 200), Grey(30, 20, (x, y) => 10));
            var image = new ImageProcessing().GetUnsafeBitmap(stacked);
            Assert.Equal(new[] { 40, 30 }, new[] { image.width, image.height });
            // Columns 30 to 39 under the wider top stay 0.
            Assert.Equal(new byte[] { 200, 10, 0, 0 }, new[] { image.image[39, 9], image.image[29, 29], image.image[30, 10], image.image[39, 29] });
        }

        [Fact]
        public void A32BppRgbImageIsReadPixelByPixel()
        {
            using (var bitmap = new Bitmap(4, 1, PixelFormat.Format32bppRgb))
            {
                bitmap.SetPixel(0, 0, Color.Black);
                bitmap.SetPixel(3, 0, Color.White);
                var image = new ImageProcessing().GetUnsafeBitmap(bitmap);
                // White read from 32 bpp comes out as 252, not 255.
                Assert.Equal(new byte[] { 0, 252 }, new[] { image.image[0, 0], image.image[3, 0] });
            }
        }
    }
}
