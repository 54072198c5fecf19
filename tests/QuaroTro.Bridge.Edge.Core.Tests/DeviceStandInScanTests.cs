using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.Extensions.Logging.Abstractions;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Core.Imaging;
using QuaroTro.Bridge.Edge.Core.Scanning;
using Xunit;

namespace QuaroTro.Bridge.Edge.Core.Tests;

// The M500 scanner job through the M500 stand-in (stubs/native): a card folder with a front image
// carrying a PDF417 code becomes a captured session whose visible front keeps the card's colours;
// a stop of a wait with no card ends it at once.
public class DeviceStandInScanTests
{
    [Fact]
    public async Task M500_scanner_captures_a_card_from_the_input_folder()
    {
        // A fresh folder per run, so runs in parallel never share a slot. Only the card1 folder
        // under it holds a card.
        var slot = Path.Combine(Path.GetTempPath(), "m500-core-" + Guid.NewGuid().ToString("N"));
        var card = Directory.CreateDirectory(Path.Combine(slot, "card1")).FullName;
        // Environment variables are process-wide, so the previous value is kept and put back in
        // the finally for the other tests.
        var slotBefore = Environment.GetEnvironmentVariable("M500_INPUT_DIR");
        var writer = new ZXing.BarcodeWriter { Format = ZXing.BarcodeFormat.PDF_417, Options = new() { Width = 700, Height = 220, Margin = 10 } };
        using (var code = writer.Write("@\n\u001e\rANSI 636014080002DL00410278ZC03190008DLDAQD1234567\nDCSDOE\n"))
        using (var front = new Bitmap(856, 540))
        {
            using (var g = Graphics.FromImage(front))
            {
                g.Clear(Color.Blue);
                // The left half is red and the right half blue. The check at the end samples one
                // point in each half, so a mirrored or channel-swapped front fails it.
                g.FillRectangle(Brushes.Red, 0, 0, 428, 540);
                // The code fits inside the front: 120 + 700 = 820 < 856 and 260 + 220 = 480 < 540.
                // It also lies below the row sampled later.
                g.DrawImage(code, 120, 260); // right of centre and upright: the scanner turns nothing
            }
            front.Save(Path.Combine(card, "front.png"), ImageFormat.Png);
        }
        Environment.SetEnvironmentVariable("M500_INPUT_DIR", slot);
        try
        {
            await ScanAsync(card);
        }
        finally
        {
            Environment.SetEnvironmentVariable("M500_INPUT_DIR", slotBefore);
            Directory.Delete(slot, recursive: true);
        }
    }

    [Fact]
    public async Task Stopping_an_M500_wait_with_no_card_ends_it()
    {
        var slot = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "m500-core-" + Guid.NewGuid().ToString("N"))).FullName;
        var slotBefore = Environment.GetEnvironmentVariable("M500_INPUT_DIR");
        Environment.SetEnvironmentVariable("M500_INPUT_DIR", slot);
        try
        {
            using var scanner = CreateScanner();
            Assert.True(await scanner.InitializeAsync(CancellationToken.None));
            using var cts = new CancellationTokenSource();
            var scan = scanner.WaitForScanWithStatusAsync(cts.Token);
            // Gives the wait a second to start watching the empty slot before it is stopped.
            await Task.Delay(1000);
            // Cancel runs on another thread with a 5 second bound, so a stop that blocks fails the
            // test instead of hanging it.
            Assert.True(Task.Run(cts.Cancel).Wait(TimeSpan.FromSeconds(5)), "the stop did not return within the scanner host's budget");
            Assert.Equal(ScanWaitStatus.Failed, (await scan).Status);
        }
        finally
        {
            Environment.SetEnvironmentVariable("M500_INPUT_DIR", slotBefore);
            Directory.Delete(slot, recursive: true);
        }
    }

    // As the program builds it: with the watchdog its heartbeat pulses.
    private static M500Scanner CreateScanner() => new(AppDomain.CurrentDomain.BaseDirectory, new WdapiSemaphore(),
        new ImageNormalizer(NullLogger<ImageNormalizer>.Instance), new ScannerOrientationDetector(), NullLogger<M500Scanner>.Instance,
        new WatchdogService(NullLogger<WatchdogService>.Instance));

    private static async Task ScanAsync(string card)
    {
        using var scanner = CreateScanner();
        Assert.True(await scanner.InitializeAsync(CancellationToken.None));
        // Bounds the wait at 60 seconds in case the card is never picked up.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var outcome = await scanner.WaitForScanWithStatusAsync(timeout.Token);

        Assert.Equal(ScanWaitStatus.Captured, outcome.Status);
        using (var front = new Bitmap(new MemoryStream(outcome.Captured!.VisFrontImage!)))
        {
            // Samples a quarter and three quarters across, an eighth down. On an 856x540 front
            // that is (214, 67) and (642, 67), above the code drawn from row 260.
            Color left = front.GetPixel(front.Width / 4, front.Height / 8), right = front.GetPixel(front.Width * 3 / 4, front.Height / 8);
            Assert.True(left.R > 200 && left.B < 60 && right.B > 200 && right.R < 60, $"left {left}, right {right}");
        }
        Assert.NotNull(outcome.Captured.IrFrontImage);
        Assert.Contains("DAQD1234567", outcome.Captured.RawBarcodeData);
        // A captured card folder is expected to be renamed with the .scanned suffix. It stays
        // inside the slot, so the finally still deletes it.
        Assert.True(Directory.Exists(card + ".scanned"));
    }
}
