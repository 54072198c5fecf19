namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Keyboard input seen by the host window, used to pick handheld barcode-wedge bursts out of
/// the key stream.
/// </summary>
public interface IKeystrokeSource
{
    bool IsActive { get; }

    event EventHandler<HandheldKeystroke>? KeystrokeObserved;

    /// <summary>Starts observing keystrokes delivered to <paramref name="hwnd"/>.</summary>
    Task StartAsync(IntPtr hwnd, CancellationToken ct);

    Task StopAsync(CancellationToken ct);
}
