using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Imaging;
using QuaroTro.Bridge.Edge.Core.Scanning;
using Xunit;

namespace QuaroTro.Bridge.Edge.Core.Tests;

// The reader is the MMM.Readers stand-in: MMM_READER_DIR names its folder (reader.txt), and the files
// in its document/ folder are the document on its glass.
public sealed class NorvevoScannerTests : IDisposable
{
    /// <summary>
    /// A root per test instance; xUnit builds a new instance for each test.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "norvevo-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Read before the constructor overwrites it, so Dispose can put the process-wide value back.
    /// </summary>
    private readonly string? _readerDirBefore = Environment.GetEnvironmentVariable("MMM_READER_DIR");

    public NorvevoScannerTests()
    {
        Directory.CreateDirectory(_root);
        Environment.SetEnvironmentVariable("MMM_READER_DIR", _root);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("MMM_READER_DIR", _readerDirBefore);
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task Licence_placed_on_the_reader_becomes_a_captured_session_with_its_barcode_and_images()
    {
        var session = await ScanDocumentAsync(staged =>
        {
            File.WriteAllText(Path.Combine(staged, "aamva.txt"),
                "@\n\u001e\rANSI 636000090002DL00410278ZV03190008DLDAQT64235789\nDCSSAMPLE\nDACMICHAEL\nDBB06061986\nDBA12102030\nDAJVA\n");
            // Front and rear get different sizes so the assertions can tell which image landed in
            // which slot.
            SaveImage(Path.Combine(staged, "visible.png"), 80, 50);
            SaveImage(Path.Combine(staged, "visible_rear.png"), 60, 40);
        });

        Assert.NotNull(session);
        Assert.Equal(ScannerFamily.Norvevo, session!.ScannerFamily);
        Assert.Contains("DAQT64235789\n", session.RawBarcodeData);
        // The ID number is the DAQ element without its prefix.
        Assert.Equal("T64235789", session.VendorParsed!.Barcode!.IdNumber);
        Assert.Equal(new Size(80, 50), SizeOf(session.VisFrontImage));
        Assert.Equal(new Size(60, 40), SizeOf(session.VisBackImage));
    }

    [Fact]
    public async Task Passport_of_someone_born_in_2000_keeps_the_date_of_birth()
    {
        var session = await ScanDocumentAsync(staged =>
        {
            // The date of birth field reads 000101. The expected year 2000 shows "00" is not taken
            // as 1900.
            File.WriteAllText(Path.Combine(staged, "codeline.txt"),
                "P<UTOERIKSSON<<ANNA<MARIA<<<<<<<<<<<<<<<<<<<\nL898902C36UTO0001018F3004157ZE184226B<<<<<10\n");
            SaveImage(Path.Combine(staged, "visible.png"), 80, 50);
        });

        Assert.Equal(new DateOnly(2000, 1, 1), session!.VendorParsed!.Mrz!.DateOfBirth);
    }

    [Fact]
    public async Task Without_a_connected_reader_the_wait_ends_with_no_session_and_the_scanner_disconnected()
    {
        // No reader.txt is written, so no reader is connected.
        using var scanner = CreateScanner();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        var session = await scanner.WaitForScanAsync(cts.Token);

        Assert.Null(session);
        Assert.False(scanner.IsConnected);
        // The wait ends on its own with null, not through the 30 second token.
        Assert.False(cts.IsCancellationRequested);
    }

    [Fact]
    public async Task Stopping_a_wait_on_a_connected_reader_ends_it()
    {
        // Writing reader.txt is what makes a reader connected.
        File.WriteAllText(Path.Combine(_root, "reader.txt"), "SerialNumber=AT10K-000123\nPartNumber=FW00272\n");
        using var scanner = CreateScanner();
        using var cts = new CancellationTokenSource();
        var scan = scanner.WaitForScanAsync(cts.Token);

        await Task.Delay(1000); // the reader's ready events come on its own thread
        // Cancel runs on another thread with a 10 second bound, so a stop that blocks fails rather
        // than hangs.
        Assert.True(Task.Run(cts.Cancel).Wait(TimeSpan.FromSeconds(10)), "the stop did not return");
        // With a reader connected the stop surfaces as cancellation, unlike the null of the
        // disconnected wait.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => scan);
    }

    // As the program registers it: the SDK folder (which holds MMMReaderDotNet50.dll, here the
    // stand-in's assembly) handed to ActivatorUtilities, everything else from the container.
    private NorvevoScanner CreateScanner()
    {
        var sdkPath = Path.Combine(_root, "sdk");
        Directory.CreateDirectory(sdkPath);
        // The scanner looks for the SDK under this file name in the folder it is given.
        File.Copy(typeof(MMM.Readers.FullPage.Reader).Assembly.Location, Path.Combine(sdkPath, "MMMReaderDotNet50.dll"), overwrite: true);

        var services = new ServiceCollection();
        services.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
        services.AddSingleton<WdapiSemaphore>();
        services.AddSingleton<IImageNormalizer, ImageNormalizer>();
        services.AddSingleton<IScannerOrientationDetector, ScannerOrientationDetector>();
        services.AddSingleton<INorvevoSdkThread, CallingThread>();
        services.AddSingleton<INorvevoCaptureState, NorvevoCaptureState>();
        services.AddSingleton<Health.WatchdogService>();
        // A one-second NorvevoPairingWindowSeconds; each scan here is awaited under a 30 second
        // token.
        services.AddSingleton(Options.Create(new ScannerOptions { NorvevoPairingWindowSeconds = 1 }));
        return ActivatorUtilities.CreateInstance<NorvevoScanner>(services.BuildServiceProvider(), sdkPath);
    }

    // A connected reader waits for a scan; the document's files are written aside and moved onto
    // the glass at once.
    private async Task<CapturedSession?> ScanDocumentAsync(Action<string> writeDocument)
    {
        File.WriteAllText(Path.Combine(_root, "reader.txt"), "SerialNumber=AT10K-000123\nPartNumber=FW00272\n");
        using var scanner = CreateScanner();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The wait starts before the document appears, as with a document laid on the glass later.
        var scan = scanner.WaitForScanAsync(cts.Token);

        var staged = Path.Combine(_root, "staged");
        Directory.CreateDirectory(staged);
        writeDocument(staged);
        // One move puts every file in place together, so the reader never sees a document folder
        // still being written.
        Directory.Move(staged, Path.Combine(_root, "document"));
        return await scan;
    }

    private static void SaveImage(string path, int width, int height)
    {
        using var bitmap = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bitmap))
            g.Clear(Color.SteelBlue);
        bitmap.Save(path, ImageFormat.Png);
    }

    private static Size SizeOf(byte[]? image)
    {
        using var bitmap = new Bitmap(new MemoryStream(image!));
        return bitmap.Size;
    }

    // The program's SDK thread is a window-message thread of the kiosk; here calls run where they are made.
    private sealed class CallingThread : INorvevoSdkThread
    {
        /// <summary>
        /// Reports a running thread that never needs marshalling, so every SDK call runs inline on
        /// the caller.
        /// </summary>
        public bool IsRunning => true;
        public bool InvokeRequired => false;
        public void Invoke(Action action) => action();
        public void Start() { }
        public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
    }
}
