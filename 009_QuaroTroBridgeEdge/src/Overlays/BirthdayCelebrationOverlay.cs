/*
 * Shows a celebration panel whose title and message come from BirthdayProximity for the given
 * proximity kind, then closes itself through a one-shot timer or the OK button. A second timer
 * cycles the sparkle icon's color between two theme accents unless reduce-motion is set. The OK
 * button, the auto-close tick and CancelPendingResult all go through RequestDismiss, which stops
 * both timers and raises DismissRequested. The overlay never removes itself; that event is its
 * only close signal. Dispose sets a flag that turns later RequestDismiss calls into no-ops.
 */
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Overlays;

/// <summary>
/// Auto-dismissing birthday/anniversary celebration with a decorative gentle icon animation.
/// Does not use <see cref="TaskCompletionSource{TResult}"/>.
/// </summary>
public sealed class BirthdayCelebrationOverlay : UserControl, IOverlayDismissible
{
    private const int PanelWidth = 480;
    private const int PanelMinHeight = 260;
    /// <summary>
    /// One pulse cycle lasts PulseSteps × PulseIntervalMs, here 12 × 90 = 1080 ms.
    /// </summary>
    private const int PulseIntervalMs = 90;
    private const int PulseSteps = 12;

    private readonly IThemeProvider _theme;
    private readonly Label _iconLabel;
    private readonly Label _titleLabel;
    private readonly Label _messageLabel;
    private readonly Button _dismissButton;
    private readonly System.Windows.Forms.Timer _autoCloseTimer;
    private readonly System.Windows.Forms.Timer _pulseTimer;
    /// <summary>
    /// When true, ShowCelebration never starts the pulse timer and leaves the icon on a fixed
    /// accent color instead.
    /// </summary>
    private readonly bool _reduceMotion;

    /// <summary>
    /// Position in the pulse cycle, kept in 0..PulseSteps-1 by the modulo in OnPulseTick and reset
    /// to 0 on each ShowCelebration.
    /// </summary>
    private int _pulseStep;
    /// <summary>
    /// Set only in Dispose, so no DismissRequested is raised by a control that has already been
    /// torn down.
    /// </summary>
    private bool _disposed;

    public BirthdayCelebrationOverlay(IThemeProvider theme, bool reduceMotion = false)
    {
        ArgumentNullException.ThrowIfNull(theme);

        _theme = theme;
        _reduceMotion = reduceMotion;

        BackColor = theme.Colors.SurfaceElevated;
        MinimumSize = new Size(PanelWidth, PanelMinHeight);

        _iconLabel = new Label
        {
            Text = "\u2728",
            Font = new Font(theme.FontFamily, 40f),
            ForeColor = theme.Colors.AccentSecondary,
            AutoSize = true,
            TextAlign = ContentAlignment.MiddleCenter
        };

        _titleLabel = new Label
        {
            Font = new Font(theme.FontFamily, theme.FontSizeTitle, FontStyle.Bold),
            ForeColor = theme.Colors.TextPrimary,
            AutoSize = true,
            MaximumSize = new Size(PanelWidth - 48, 0),
            TextAlign = ContentAlignment.MiddleCenter
        };

        _messageLabel = new Label
        {
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            ForeColor = theme.Colors.TextSecondary,
            AutoSize = true,
            MaximumSize = new Size(PanelWidth - 48, 0),
            TextAlign = ContentAlignment.MiddleCenter
        };

        _dismissButton = new Button
        {
            Text = "OK",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold),
            ForeColor = theme.Colors.TextPrimary,
            BackColor = theme.Colors.AccentPrimary,
            FlatStyle = FlatStyle.Flat,
            Size = new Size(120, 40),
            Cursor = Cursors.Hand
        };
        _dismissButton.FlatAppearance.BorderSize = 0;
        _dismissButton.Click += (_, _) => RequestDismiss();

        // Left disabled with no interval here; ShowCelebration sets the interval and starts it for
        // each showing.
        _autoCloseTimer = new System.Windows.Forms.Timer { Enabled = false };
        _autoCloseTimer.Tick += OnAutoCloseTick;

        _pulseTimer = new System.Windows.Forms.Timer { Enabled = false, Interval = PulseIntervalMs };
        _pulseTimer.Tick += OnPulseTick;

        Controls.AddRange([_iconLabel, _titleLabel, _messageLabel, _dismissButton]);
        Resize += (_, _) => LayoutControls();
    }

    internal bool AutoCloseEnabledForTesting => _autoCloseTimer.Enabled;

    internal int AutoCloseIntervalForTesting => _autoCloseTimer.Interval;

    internal bool PulseEnabledForTesting => _pulseTimer.Enabled;

    internal string TitleForTesting => _titleLabel.Text;

    internal string MessageForTesting => _messageLabel.Text;

    internal string IconGlyphForTesting => _iconLabel.Text;

    public event EventHandler? DismissRequested;

    /// <summary>
    /// May be called again on the same instance, since both timers are stopped and restarted. An
    /// autoCloseMs of zero or less leaves the panel open until dismissed, and positive values are
    /// raised to at least 250 ms, so 100 becomes 250 while 5000 stays 5000.
    /// </summary>
    public void ShowCelebration(BirthdayProximityKind kind, string firstName, int autoCloseMs)
    {
        if (kind == BirthdayProximityKind.None)
        {
            throw new ArgumentOutOfRangeException(nameof(kind), "Celebration requires a non-None proximity kind.");
        }

        _titleLabel.Text = BirthdayProximity.FormatTitle(kind);
        _messageLabel.Text = BirthdayProximity.FormatMessage(kind, firstName);

        // Stopping before reconfiguring makes a repeat call restart the countdown instead of
        // keeping the earlier deadline.
        _autoCloseTimer.Stop();
        if (autoCloseMs > 0)
        {
            _autoCloseTimer.Interval = Math.Max(250, autoCloseMs);
            _autoCloseTimer.Start();
        }

        // Restarting from step 0 makes each showing begin at the base accent color.
        _pulseTimer.Stop();
        _pulseStep = 0;
        if (!_reduceMotion)
        {
            _pulseTimer.Start();
        }
        else
        {
            // Static "festive" color when reduce-motion is active.
            _iconLabel.ForeColor = _theme.Colors.AccentSecondary;
        }

        // The labels are AutoSize, so new text changes their sizes and the positions must be
        // recomputed.
        LayoutControls();
    }

    public void RequestDismiss()
    {
        if (_disposed)
        {
            return;
        }

        _autoCloseTimer.Stop();
        _pulseTimer.Stop();
        DismissRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// There is no pending result to cancel, so cancelling means the same as dismissing.
    /// </summary>
    public void CancelPendingResult() => RequestDismiss();

    public bool AllowBackdropDismiss => true;

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            _disposed = true;
            _autoCloseTimer.Stop();
            // The Tick handlers are unhooked before the timers are disposed, so a queued tick
            // cannot reach this disposed control.
            _autoCloseTimer.Tick -= OnAutoCloseTick;
            _autoCloseTimer.Dispose();
            _pulseTimer.Stop();
            _pulseTimer.Tick -= OnPulseTick;
            _pulseTimer.Dispose();
        }

        base.Dispose(disposing);
    }

    private void OnAutoCloseTick(object? sender, EventArgs e)
    {
        // Makes the auto-close timer one-shot; RequestDismiss stops it as well, but only while the
        // control is not disposed.
        _autoCloseTimer.Stop();
        RequestDismiss();
    }

    private void OnPulseTick(object? sender, EventArgs e)
    {
        // wave is a triangle over the cycle: steps 1–5 give t × 2, that is 0.17 to 0.83; step 6
        // peaks at (12 − 6) / 6 = 1.0; step 11 falls to 1/6; step 0 gives 0. Scaling by 0.55 means
        // the icon moves at most 55% of the way toward AccentPrimary.
        _pulseStep = (_pulseStep + 1) % PulseSteps;
        var t = (float)_pulseStep / PulseSteps;
        var wave = _pulseStep < PulseSteps / 2
            ? t * 2f
            : (PulseSteps - _pulseStep) / (float)(PulseSteps / 2);
        _iconLabel.ForeColor = LerpColor(
            _theme.Colors.AccentSecondary,
            _theme.Colors.AccentPrimary,
            wave * 0.55f);
    }

    private static Color LerpColor(Color a, Color b, float t)
    {
        // Each channel moves linearly from a toward b. Alpha is always taken from a, and the clamp
        // keeps the result within the two colors' range.
        t = Math.Clamp(t, 0f, 1f);
        return Color.FromArgb(
            a.A,
            (int)(a.R + ((b.R - a.R) * t)),
            (int)(a.G + ((b.G - a.G) * t)),
            (int)(a.B + ((b.B - a.B) * t)));
    }

    private void LayoutControls()
    {
        // Using at least PanelWidth keeps the content centered at 240 or more even before the
        // control has been sized, for example when Width is still 0.
        var centerX = Math.Max(Width, PanelWidth) / 2;
        var y = 24;

        _iconLabel.Location = new Point(centerX - (_iconLabel.Width / 2), y);
        y += _iconLabel.Height + 12;

        _titleLabel.Location = new Point(centerX - (_titleLabel.Width / 2), y);
        y += _titleLabel.Height + 10;

        _messageLabel.Location = new Point(centerX - (_messageLabel.Width / 2), y);
        y += _messageLabel.Height + 20;

        _dismissButton.Location = new Point(centerX - (_dismissButton.Width / 2), y);
        var contentBottom = y + _dismissButton.Height + 20;

        // The minimum height grows to fit the stacked content but never drops below 260; a
        // contentBottom of 310 yields a 480 × 310 minimum.
        MinimumSize = new Size(PanelWidth, Math.Max(PanelMinHeight, contentBottom));
    }
}
