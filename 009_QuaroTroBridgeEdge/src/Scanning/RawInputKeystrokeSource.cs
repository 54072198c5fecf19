using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Scanning;

/// <summary>
/// Keystrokes of a keyboard-wedge handheld scanner, taken from the UI thread's input queue (WM_CHAR)
/// before any control handles them. The handheld scanner tells scanner bursts from typing by timing.
/// </summary>
public sealed class RawInputKeystrokeSource : IKeystrokeSource, IMessageFilter
{
    private const int WM_CHAR = 0x0102;

    public bool IsActive { get; private set; }

    public event EventHandler<HandheldKeystroke>? KeystrokeObserved;

    public Task StartAsync(IntPtr hwnd, CancellationToken ct)
    {
        if (!IsActive)
        {
            Application.AddMessageFilter(this);
            IsActive = true;
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct)
    {
        if (IsActive)
        {
            Application.RemoveMessageFilter(this);
            IsActive = false;
        }

        return Task.CompletedTask;
    }

    // Observes only; the message still reaches the focused control.
    public bool PreFilterMessage(ref Message m)
    {
        if (m.Msg == WM_CHAR)
        {
            KeystrokeObserved?.Invoke(this, new HandheldKeystroke((char)m.WParam.ToInt64(), Environment.TickCount & int.MaxValue));
        }

        return false;
    }
}
