/*
 * A WinForms overlay shown while a scan runs: a spinner and a "Scanning" label animate on a 120 ms
 * timer, an instruction line shows caller text or a default for the instruction kind, and a button
 * lets the operator stop. When the overlay becomes visible, the animation and auto-hide timers
 * start, and when it is hidden they stop. The button and the auto-hide timeout both raise
 * ForceStopRequested, with IsAutomatic telling them apart. Layout is recomputed on resize and on
 * each instruction change.
 */
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Overlays;

public sealed class ScanningOverlay : UserControl
{
    internal const string ForceStopButtonText = "Force Stop & Reset Scanners";

    private readonly IThemeProvider _theme;
    private readonly UiOptions _options;
    private readonly Label _scanningLabel;
    private readonly Label _instructionLabel;
    private readonly Button _cancelButton;
    private readonly Panel _spinner;
    private readonly System.Windows.Forms.Timer _animationTimer;
    private readonly System.Windows.Forms.Timer _autoHideTimer;
    private int _dotPhase;
    private float _spinnerAngle;

    public event EventHandler<ScanningOverlayForceStopEventArgs>? ForceStopRequested;

    public ScanningOverlay(IThemeProvider theme, IOptions<UiOptions> options)
    {
        _theme = theme;
        _options = options.Value;
        BackColor = theme.Colors.SurfaceElevated;
        MinimumSize = new Size(420, 260);
        _spinner = new Panel { Size = new Size(64, 64), BackColor = theme.Colors.SurfaceElevated };
        _spinner.Paint += SpinnerPaint;
        _scanningLabel = new Label
        {
            Text = "Scanning",
            Font = new Font(theme.FontFamily, theme.FontSizeTitle, FontStyle.Bold),
            ForeColor = theme.Colors.TextPrimary,
            AutoSize = true
        };
        _instructionLabel = new Label
        {
            Text = "Reading document...",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            ForeColor = theme.Colors.TextSecondary,
            AutoSize = true
        };
        // UseMnemonic is false so the "&" in the button text is drawn literally instead of
        // becoming an access-key underline.
        _cancelButton = new Button
        {
            Text = ForceStopButtonText,
            Font = new Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold),
            ForeColor = theme.Colors.TextPrimary,
            BackColor = theme.Colors.Surface,
            FlatStyle = FlatStyle.Flat,
            Size = new Size(300, 48),
            Cursor = Cursors.Hand,
            UseMnemonic = false
        };
        _cancelButton.FlatAppearance.BorderColor = theme.Colors.Border;
        _animationTimer = new System.Windows.Forms.Timer { Interval = 120 };
        _animationTimer.Tick += AnimationTick;
        // The configured seconds are clamped to at least 1 before multiplying, so zero or negative
        // settings still give a valid interval; for example 0 becomes 1000 ms and 30 becomes 30000
        // ms.
        _autoHideTimer = new System.Windows.Forms.Timer
        {
            Interval = Math.Max(1, _options.ScanningOverlayAutoHideSeconds) * 1000
        };
        // Stopping before raising makes the timeout one-shot, because a WinForms timer otherwise
        // keeps ticking every interval while the overlay stays visible.
        _autoHideTimer.Tick += (_, _) =>
        {
            _autoHideTimer.Stop();
            ForceStopRequested?.Invoke(this, new ScanningOverlayForceStopEventArgs { IsAutomatic = true });
        };
        // The operator path also stops the countdown, so an automatic stop cannot follow a manual
        // one.
        _cancelButton.Click += (_, _) =>
        {
            _autoHideTimer.Stop();
            ForceStopRequested?.Invoke(this, new ScanningOverlayForceStopEventArgs { IsAutomatic = false });
        };
        Controls.AddRange([_spinner, _scanningLabel, _instructionLabel, _cancelButton]);
        Resize += (_, _) => LayoutControls();
        // Showing the overlay again restarts the auto-hide countdown from a full interval.
        VisibleChanged += (_, _) =>
        {
            if (Visible)
            {
                _animationTimer.Start();
                _autoHideTimer.Start();
            }
            else
            {
                _animationTimer.Stop();
                _autoHideTimer.Stop();
            }
        };
    }

    public void UpdateInstruction(ScanInstructionKind kind, string displayText)
    {
        // Null, empty or whitespace text falls back to the kind's default, which is how
        // ClearInstruction ends up showing "Reading document...".
        _instructionLabel.Text = string.IsNullOrWhiteSpace(displayText)
            ? DefaultText(kind)
            : displayText;
        // The labels are AutoSize, so their widths change with the text and must be re-centred.
        LayoutControls();
    }

    public void ClearInstruction()
    {
        UpdateInstruction(ScanInstructionKind.Wait, string.Empty);
    }

    public void StopAutoHide()
    {
        _autoHideTimer.Stop();
    }

    public void RestartAutoHide()
    {
        // Stopping first resets the countdown to a full interval even when the timer is already
        // running.
        _autoHideTimer.Stop();
        _autoHideTimer.Start();
    }

    internal string ForceStopButtonTextForTesting => _cancelButton.Text;

    internal bool ForceStopButtonUsesMnemonicForTesting => _cancelButton.UseMnemonic;

    internal string InstructionTextForTesting => _instructionLabel.Text;

    internal bool IsAutoHideTimerEnabledForTesting => _autoHideTimer.Enabled;

    internal void ClickForceStopForTesting()
    {
        _cancelButton.PerformClick();
    }

    /// <summary>
    /// This raises the same event as a button click, without going through the button.
    /// </summary>
    internal void TriggerOperatorForceStopForTesting()
    {
        _autoHideTimer.Stop();
        ForceStopRequested?.Invoke(this, new ScanningOverlayForceStopEventArgs { IsAutomatic = false });
    }

    internal void TriggerAutoHideForTesting()
    {
        _autoHideTimer.Stop();
        ForceStopRequested?.Invoke(this, new ScanningOverlayForceStopEventArgs { IsAutomatic = true });
    }

    private void AnimationTick(object? sender, EventArgs e)
    {
        // The phase cycles 0 to 3 and adds one dot per tick; for example, phase 3 shows
        // "Scanning..." and the next tick wraps back to plain "Scanning".
        _dotPhase = (_dotPhase + 1) % 4;
        _scanningLabel.Text = _dotPhase switch
        {
            0 => "Scanning",
            1 => "Scanning.",
            2 => "Scanning..",
            _ => "Scanning..."
        };
        // At 30 degrees per 120 ms tick, the arc makes a full turn every 12 ticks, about 1.44
        // seconds.
        _spinnerAngle = (_spinnerAngle + 30) % 360;
        _spinner.Invalidate();
    }

    private void SpinnerPaint(object? sender, PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The 6 px inset on each side keeps the 6 px stroke inside the 64 px panel, leaving a 52
        // px circle.
        var rectangle = new Rectangle(6, 6, _spinner.Width - 12, _spinner.Height - 12);
        using var trackPen = new Pen(_theme.Colors.Border, 6);
        e.Graphics.DrawArc(trackPen, rectangle, 0, 360);
        using var spinnerPen = new Pen(_theme.Colors.AccentPrimary, 6)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round
        };
        // A 90-degree accent arc starting at the current angle is drawn over the full grey track
        // circle.
        e.Graphics.DrawArc(spinnerPen, rectangle, _spinnerAngle, 90);
    }

    /// <summary>
    /// The controls are stacked top to bottom and centred horizontally, each placed relative to the
    /// Bottom of the one above, so this assignment order matters.
    /// </summary>
    private void LayoutControls()
    {
        var centerX = Width / 2;
        _spinner.Location = new Point(centerX - _spinner.Width / 2, 24);
        _scanningLabel.Location = new Point(centerX - _scanningLabel.Width / 2, _spinner.Bottom + 12);
        _instructionLabel.Location = new Point(centerX - _instructionLabel.Width / 2, _scanningLabel.Bottom + 8);
        _cancelButton.Location = new Point(centerX - _cancelButton.Width / 2, _instructionLabel.Bottom + 24);
    }

    private static string DefaultText(ScanInstructionKind kind) => kind switch
    {
        ScanInstructionKind.PlaceDocument => "Place the document on the scanner",
        ScanInstructionKind.Wait => "Reading document...",
        ScanInstructionKind.TurnOver => "Flip the document to capture the back",
        ScanInstructionKind.Align => "Align the document within the scanner",
        _ => "Processing..."
    };

    /// <summary>
    /// The timers are not in Controls, so they are stopped and disposed here to end their Tick
    /// callbacks.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _animationTimer.Stop();
            _animationTimer.Dispose();
            _autoHideTimer.Stop();
            _autoHideTimer.Dispose();
        }
        base.Dispose(disposing);
    }
}

public sealed class ScanningOverlayForceStopEventArgs : EventArgs
{
    /// <summary>
    /// True when the auto-hide timeout raised the request, and false when the operator did.
    /// </summary>
    public required bool IsAutomatic { get; init; }
}
