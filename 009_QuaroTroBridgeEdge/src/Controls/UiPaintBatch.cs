using System.Runtime.InteropServices;

namespace QuaroTro.Bridge.Edge.Controls;

/// <summary>
/// Suspends layout and painting of a control while many of its children change, then lays it
/// out and repaints it once on dispose.
/// </summary>
public sealed class UiPaintBatch : IDisposable
{
    private const int WmSetRedraw = 0x000B;
    private readonly Control _control;
    private readonly bool _redrawSuspended;

    private UiPaintBatch(Control control)
    {
        _control = control;
        _control.SuspendLayout();
        if (control.IsHandleCreated && Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            SendMessage(control.Handle, WmSetRedraw, 0, 0);
            _redrawSuspended = true;
        }
    }

    public static UiPaintBatch Begin(Control control) => new(control ?? throw new ArgumentNullException(nameof(control)));

    public void Dispose()
    {
        if (_control.IsDisposed) return;
        if (_redrawSuspended && _control.IsHandleCreated)
        {
            SendMessage(_control.Handle, WmSetRedraw, 1, 0);
        }
        _control.ResumeLayout(true);
        _control.Invalidate(true);
    }

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);
}
