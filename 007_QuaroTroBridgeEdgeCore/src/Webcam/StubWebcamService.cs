/*
 * Fixed no-camera IWebcamService that reports no device or frames and ignores preview and
 * selection calls.
 */
using System.Drawing;

namespace QuaroTro.Bridge.Edge.Core.Webcam;

public sealed class StubWebcamService : IWebcamService, IDisposable
{
    public bool IsAvailable => false;
    public string? ActiveDeviceName => null;
    public IReadOnlyList<string> AvailableDevices => Array.Empty<string>();
    public Size? ActiveResolution => null;
    public DateTime LastFrameUtc => default;

    public Bitmap? GrabLatestFrame() => null;
    public Bitmap? GrabPreviewFrame() => null;
    public void SetPreviewActive(bool active) { }

    public void SelectDevice(string deviceName)
    {
    }

    public Task<WebcamResetResult> ResetAsync(IProgress<string>? progress, CancellationToken ct)
    {
        // Reports progress once and returns an already completed failure with tier 0, the same
        // tier PersistentWebcamService returns when every reset tier fails.
        progress?.Report("Webcam stubbed — no reset performed.");
        return Task.FromResult(new WebcamResetResult(
            Success: false,
            Tier: 0,
            Message: "Webcam is disabled (stub)."));
    }

    public void Dispose() { }
}
