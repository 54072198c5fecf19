/*
 * Shows a fixed-size borderless splash card with a logo loaded from disk, a title, a version, a
 * status line and a progress stripe over a fully custom-painted background. OnPaintBackground
 * draws six layers in a fixed order: gradient, dot grid, a pulsing glow behind the logo, a
 * sweeping scan line, the top accent stripe and the hairlines. The pulse and the sweep are both
 * derived from Environment.TickCount rather than stored state. Once the form is shown, a roughly
 * 30 fps timer invalidates it while it is visible, and each invalidation repaints the time-based
 * layers at their new positions. UpdateProgress can be called from any thread and marshals the
 * label change onto the UI thread.
 */
using QuaroTro.Bridge.Edge.Controls;
using QuaroTro.Bridge.Edge.Infrastructure;

namespace QuaroTro.Bridge.Edge.Forms;

/// <summary>Spec §9.2 borderless 560×460 splash with logo, version, animated progress stripe and gradient + capture-line animations.</summary>
public sealed class SplashScreen : Form
{
    /// <summary>
    /// Besides setting ClientSize, these serve as the reference size for scaling the glow radius.
    /// </summary>
    private const int FormWidth = 560;
    private const int FormHeight = 460;

    /// <summary>
    /// Also sets where the scan line starts its sweep and where the top hairline is drawn.
    /// </summary>
    private const int AccentStripeHeight = 6;

    /// <summary>
    /// The badge is centred horizontally: (560 − 240) / 2 = 160.
    /// </summary>
    private const int BadgeWidth = 240;
    private const int BadgeHeight = 194;
    private const int BadgeTop = 30;

    private const int TitleTop = 252;
    private const int TitleHeight = 44;

    private const int VersionTop = 300;
    private const int VersionHeight = 22;

    private const int StatusTop = 370;
    private const int StatusHeight = 22;

    private const int ProgressTop = 400;
    private const int ProgressHeight = 4;
    /// <summary>
    /// Centres the stripe: 140 + 280 = 420, which leaves 140 on the right.
    /// </summary>
    private const int ProgressX = 140;
    private const int ProgressWidth = 280;

    private const int GridSpacingPx = 16;
    private const int GlowRadiusPx = 180;
    /// <summary>
    /// One full sine cycle of glow alpha every 2.4 s.
    /// </summary>
    private const int GlowPulsePeriodMs = 2400;
    /// <summary>
    /// One top-to-bottom sweep every 3 s, after which the line restarts at the top.
    /// </summary>
    private const int ScanLinePeriodMs = 3000;
    private const int ScanLineBandHeightPx = 30;
    private const int AnimationTimerIntervalMs = 33; // ~30 fps
    /// <summary>
    /// Fractions of a sweep: the line fades in over the first 8% and fades out after 88%.
    /// </summary>
    private const double ScanLineFadeInEnd = 0.08;
    private const double ScanLineFadeOutStart = 0.88;

    private static readonly Color GradientTop = Color.FromArgb(46, 50, 68);
    private static readonly Color GradientBottom = Color.FromArgb(22, 24, 34);
    private static readonly Color AccentLeft = Color.FromArgb(0, 140, 235);
    private static readonly Color AccentRight = Color.FromArgb(60, 210, 255);
    private static readonly Color CyanGlow = Color.FromArgb(0, 180, 255);
    private static readonly Color CyanTrace = Color.FromArgb(80, 200, 255);
    /// <summary>
    /// These three colours carry an alpha as their first argument, so the dots and hairlines are
    /// drawn translucent.
    /// </summary>
    private static readonly Color GridDot = Color.FromArgb(25, 120, 160, 220);
    private static readonly Color HairlineStrong = Color.FromArgb(60, 60, 210, 255);
    private static readonly Color HairlineSoft = Color.FromArgb(40, 60, 210, 255);

    private readonly Label _progressLabel;
    private readonly IndeterminateProgressStripe _progressStripe;
    private readonly PictureBox _logoPicture;
    private readonly System.Windows.Forms.Timer _animationTimer;
    /// <summary>
    /// Phase origin for the glow pulse, so the pulse is measured from construction rather than from
    /// Shown.
    /// </summary>
    private readonly int _constructTick;

    // _scanStartTick is reset on Shown so the very first PaintBackground (which fires before
    // Shown) can never observe a negative scan position via unchecked integer underflow.
    private int _scanStartTick;
    /// <summary>
    /// Gates the glow pulse and the scan line; before Shown the glow uses a fixed alpha and no line
    /// is drawn.
    /// </summary>
    private bool _isShown;

    public SplashScreen()
    {
        _constructTick = Environment.TickCount;
        _scanStartTick = _constructTick;
        Text = string.Empty;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(FormWidth, FormHeight);
        BackColor = GradientTop; // first paint frame: no white flash before PaintBackground.
        ShowInTaskbar = false;
        DoubleBuffered = true;
        // With UserPaint and AllPaintingInWmPaint the background erase happens inside WM_PAINT,
        // and OptimizedDoubleBuffer composes the layers off-screen before they are shown.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);

        _logoPicture = BuildLogoPicture();
        TrackedCapsLabel title = new()
        {
            Text = "QuaroTro Bridge",
            ForeColor = Color.FromArgb(240, 240, 245),
            Font = new Font("Segoe UI Semibold", 20, FontStyle.Bold),
            Tracking = 4,
            Location = new Point(0, TitleTop),
            Size = new Size(FormWidth, TitleHeight)
        };

        Label version = new()
        {
            Text = "v" + (typeof(SplashScreen).Assembly.GetName().Version?.ToString(2) ?? "0.0"),
            ForeColor = Color.FromArgb(180, 180, 195),
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 11, FontStyle.Regular),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(0, VersionTop),
            Size = new Size(FormWidth, VersionHeight),
            AutoSize = false
        };

        _progressLabel = new Label
        {
            Text = "Starting…",
            ForeColor = Color.FromArgb(230, 234, 245),
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI Semibold", 11, FontStyle.Regular),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(0, StatusTop),
            Size = new Size(FormWidth, StatusHeight),
            AutoSize = false
        };

        _progressStripe = new IndeterminateProgressStripe
        {
            Location = new Point(ProgressX, ProgressTop),
            Size = new Size(ProgressWidth, ProgressHeight)
        };

        Controls.Add(_logoPicture);
        Controls.Add(title);
        Controls.Add(version);
        Controls.Add(_progressLabel);
        Controls.Add(_progressStripe);

        // Created stopped; OnShown starts it.
        _animationTimer = new System.Windows.Forms.Timer { Interval = AnimationTimerIntervalMs };
        _animationTimer.Tick += OnAnimationTick;
    }

    /// <summary>
    /// The PictureBox is always returned, and it stays empty when no file is found or decoding
    /// fails.
    /// </summary>
    private static PictureBox BuildLogoPicture()
    {
        string? logoPath = ResolveLogoPath();
        PictureBox pb = new()
        {
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Location = new Point((FormWidth - BadgeWidth) / 2, BadgeTop),
            Size = new Size(BadgeWidth, BadgeHeight)
        };

        if (logoPath is not null)
        {
            try
            {
                using FileStream stream = File.OpenRead(logoPath);
                using Image loaded = Image.FromStream(stream);
                // Copying into a new Bitmap detaches the image from the stream, so both the stream
                // and the decoded image can be disposed at the end of this block.
                pb.Image = new Bitmap(loaded);
            }
            catch (Exception)
            {
                // If decoding fails the badge stays blank; the gradient + title still render correctly.
            }
        }

        return pb;
    }

    private static string? ResolveLogoPath()
    {
        // The logo is copied beside the EXE by the post-build target as Resources\splashScreen.png
        // plus a legacy root splashScreen.png fallback.
        string[] candidates =
        [
            Path.Combine(AppContext.BaseDirectory, "Resources", "splashScreen.png"),
            Path.Combine(AppContext.BaseDirectory, "splashScreen.png")
        ];

        // The first existing candidate wins, so Resources\splashScreen.png takes priority over the
        // root copy. If neither exists the result is null.
        foreach (string candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        ScreenFit.Apply(this, 0.9f);
        // The flag and the sweep origin are set before the timer starts, so the first animated
        // frame begins the sweep at the top.
        _isShown = true;
        _scanStartTick = Environment.TickCount; // B3: gate scanLineY on the form being visible.
        _animationTimer.Start();
    }

    private void OnAnimationTick(object? sender, EventArgs e)
    {
        // B3: never invalidate (or pulse) while the form is hidden / its handle is destroyed —
        // the CPU drain would never release during download/extract/cert phases.
        if (!IsHandleCreated || !Visible)
        {
            return;
        }

        // Invalidate with erase so PaintBackground runs and the gradient/grid/glow/scanline
        // animate. Callers must NOT follow UpdateProgress() with Update() — that repaints
        // synchronously and freezes the animation for up to ~66 ms per progress tick.
        Invalidate(true);
    }

    /// <summary>Predefined progress-step update from the orchestrator.</summary>
    public void UpdateProgress(string message)
    {
        // An off-thread call re-posts itself and returns at once, which means the label changes
        // only once the UI thread handles the post.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => UpdateProgress(message)));
            return;
        }

        _progressLabel.Text = message;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

        // Each layer paints over the previous one, so the gradient must come first. The stripe and
        // hairlines are drawn last so the scan line passes beneath them.
        PaintGradient(g);
        PaintGrid(g);
        PaintBadgeGlow(g);
        PaintScanLine(g);
        PaintAccentStripe(g);
        PaintHairlines(g);
    }

    private void PaintGradient(Graphics g)
    {
        // 160° vertical gradient — close enough to diagonal at this card size that no seam shows.
        using System.Drawing.Drawing2D.LinearGradientBrush brush = new(
            ClientRectangle,
            GradientTop,
            GradientBottom,
            System.Drawing.Drawing2D.LinearGradientMode.Vertical);
        g.FillRectangle(brush, ClientRectangle);
    }

    private void PaintGrid(Graphics g)
    {
        int width = ClientSize.Width;
        int height = ClientSize.Height;
        using SolidBrush brush = new(GridDot);
        // At the 560×460 default, rows start at y = 16 and run to 448 (28 rows), and columns run
        // from 0 to 544 (35 columns), giving 980 one-pixel dots per paint.
        for (int y = GridSpacingPx; y < height; y += GridSpacingPx)
        {
            for (int x = 0; x < width; x += GridSpacingPx)
            {
                g.FillRectangle(brush, x, y, 1, 1);
            }
        }
    }

    private void PaintBadgeGlow(Graphics g)
    {
        Rectangle badge = _logoPicture.Bounds;
        int centerX = badge.X + badge.Width / 2;
        int centerY = badge.Y + badge.Height / 2;
        // The smaller of the two axis ratios is used. For example, a client area of 448×368 gives
        // 0.8 and a radius of 144.
        float scale = MathF.Min(ClientSize.Width / (float)FormWidth, ClientSize.Height / (float)FormHeight);
        int radius = Math.Max(1, (int)(GlowRadiusPx * scale));

        // The heartbeat pulse runs once the form is shown; before that a constant alpha is used.
        int alpha;
        if (_isShown)
        {
            double phase = ((Environment.TickCount - _constructTick) / (double)GlowPulsePeriodMs) * Math.PI * 2.0;
            // The sine term ranges from 0 to 1, so alpha runs from 50 to 140. At a quarter period
            // (600 ms) it peaks at 140.
            alpha = 50 + (int)(90.0 * (0.5 + 0.5 * Math.Sin(phase)));
        }
        else
        {
            alpha = 80;
        }

        using System.Drawing.Drawing2D.GraphicsPath glowPath = new();
        glowPath.AddEllipse(centerX - radius, centerY - radius, radius * 2, radius * 2);
        using System.Drawing.Drawing2D.PathGradientBrush glow = new(glowPath)
        {
            CenterColor = Color.FromArgb(alpha, CyanGlow),
            SurroundColors = [Color.FromArgb(0, CyanGlow)],
            FocusScales = new PointF(0f, 0f)
        };
        g.FillPath(glow, glowPath);
    }

    private void PaintScanLine(Graphics g)
    {
        if (!_isShown)
        {
            return;
        }

        // The extra + period and % keep the result in [0, period) even when the difference is
        // negative. For example, 4500 ms gives phase 0.5 and −200 ms gives 2800 / 3000 ≈ 0.933.
        double phase = ((Environment.TickCount - _scanStartTick) % ScanLinePeriodMs + ScanLinePeriodMs) % ScanLinePeriodMs / (double)ScanLinePeriodMs;

        double fade;
        // A phase of 0.04 gives a fade of 0.5. The fade-out branch divides by 0.12, which is 1 −
        // 0.88, so a phase of 0.94 also gives 0.5 and a phase of 1 reaches 0.
        if (phase < ScanLineFadeInEnd)
        {
            fade = phase / ScanLineFadeInEnd;
        }
        else if (phase > ScanLineFadeOutStart)
        {
            fade = (1.0 - phase) / 0.12;
        }
        else
        {
            fade = 1.0;
        }

        int width = ClientSize.Width;
        int height = ClientSize.Height;
        int bandHeight = ScanLineBandHeightPx;
        // The sweep runs from the stripe's bottom edge to the bottom of the card. At a height of
        // 460 and phase 0.5, y = 6 + 227 = 233.
        int y = AccentStripeHeight + (int)(phase * (height - AccentStripeHeight));
        // The band is centred on the line, so at y = 233 it spans 218 to 248.
        int bandTop = y - bandHeight / 2;
        Rectangle bandRect = new(0, bandTop, width, bandHeight);

        int midAlpha = (int)(180.0 * fade);
        int coreAlpha = (int)(230.0 * fade);

        using (System.Drawing.Drawing2D.LinearGradientBrush band = new(
                   bandRect,
                   Color.FromArgb(0, CyanTrace),
                   Color.FromArgb(0, CyanTrace),
                   System.Drawing.Drawing2D.LinearGradientMode.Vertical))
        {
            // The blend replaces the brush's two transparent end colours, so the band peaks at
            // midAlpha in its middle and is clear at both edges.
            System.Drawing.Drawing2D.ColorBlend blend = new(3)
            {
                Positions = [0f, 0.5f, 1f],
                Colors =
                [
                    Color.FromArgb(0, CyanTrace),
                    Color.FromArgb(midAlpha, CyanTrace),
                    Color.FromArgb(0, CyanTrace)
                ]
            };
            band.InterpolationColors = blend;
            g.FillRectangle(band, bandRect);
        }

        using Pen core = new(Color.FromArgb(coreAlpha, CyanTrace), 1f);
        // A one-pixel core line is drawn over the band at the same y, at a stronger alpha of up to
        // 230.
        g.DrawLine(core, 0, y, width, y);
    }

    private void PaintAccentStripe(Graphics g)
    {
        int width = ClientSize.Width;
        Rectangle stripeRect = new(0, 0, width, AccentStripeHeight);
        using System.Drawing.Drawing2D.LinearGradientBrush brush = new(
            stripeRect,
            AccentLeft,
            AccentRight,
            System.Drawing.Drawing2D.LinearGradientMode.Horizontal);
        g.FillRectangle(brush, 0, 0, width, AccentStripeHeight);
    }

    private void PaintHairlines(Graphics g)
    {
        int width = ClientSize.Width;
        int height = ClientSize.Height;

        using Pen topHairline = new(HairlineStrong, 1f);
        g.DrawLine(topHairline, 0, AccentStripeHeight, width, AccentStripeHeight);

        using Pen bottomHairline = new(HairlineSoft, 1f);
        // Drawing at height − 1 keeps the bottom hairline inside the client area.
        g.DrawLine(bottomHairline, 0, height - 1, width, height - 1);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is stopped and unhooked before disposal, so no tick can invalidate a form
            // that is being torn down.
            _animationTimer.Stop();
            _animationTimer.Tick -= OnAnimationTick;
            _animationTimer.Dispose();
        }

        base.Dispose(disposing);
    }
}
