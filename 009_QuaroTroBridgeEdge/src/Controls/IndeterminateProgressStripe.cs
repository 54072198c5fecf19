namespace QuaroTro.Bridge.Edge.Controls;

/// <summary>A thin stripe with a segment sweeping across it while work of unknown length runs.</summary>
public sealed class IndeterminateProgressStripe : Control
{
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 30 };
    private int _offset;

    public IndeterminateProgressStripe()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.FromArgb(0x2E, 0x2E, 0x36);
        ForeColor = Color.FromArgb(0xFF, 0x6A, 0x2B);
        _timer.Tick += (_, _) =>
        {
            _offset = (_offset + Math.Max(2, Width / 60)) % Math.Max(1, Width + (Width / 3));
            Invalidate();
        };
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        _timer.Enabled = Visible;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        var segment = Math.Max(8, Width / 3);
        using var brush = new SolidBrush(ForeColor);
        e.Graphics.FillRectangle(brush, _offset - segment, 0, segment, Height);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}
