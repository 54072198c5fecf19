/*
 * Renders the idle screen as a WinForms control: a health banner, an optional instruction banner,
 * a pulsing "Ready to Scan" label with an age cutoff date, four counter tiles, and a list of
 * recent sessions. The constructor builds every child control and subscribes to health,
 * instruction and session-completed events. OnHandleCreated then runs a first health check, fills
 * the banner, tiles and feed, and starts the pulse timer and the 5-second refresh timer. Event
 * handlers marshal onto the UI thread with BeginInvoke, and the methods they call return early
 * once the control is disposed. LayoutChildren places every child by hand on resize and whenever
 * the instruction banner or cutoff text changes, scaling pixel values through S when an IUiScale
 * is supplied.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Views
{
    /// <summary>
    /// Ready-to-scan idle state: "Ready to Scan" pulse label, today's stats tiles,
    /// recent activity feed, and a 36px health banner. Queries
    /// <see cref="ISessionQueryService"/> on a periodic timer and refreshes from
    /// <see cref="ServiceHealthMonitor.Transition"/> events.
    /// </summary>
    public sealed class IdleView : UserControl, ISelfScalingControl
    {
        private readonly IThemeProvider _theme;
        private readonly UiOptions _uiOptions;
        private readonly AgeVerificationOptions _ageOptions;
        /// <summary>
        /// Optional; when null, ResolveMinAge always uses the locally configured minimum age.
        /// </summary>
        private readonly SettingsSyncService? _settingsSync;
        private readonly ISessionQueryService _sessions;
        private readonly ServiceHealthMonitor _health;
        private readonly PipelineEvents _events;
        private readonly ILogger<IdleView> _logger;
        private readonly IUiScale? _uiScale;

        // Idle header
        private readonly Label _readyLabel;
        /// <summary>
        /// Its text is rebuilt on every stats refresh, so a change of day or of the resolved
        /// minimum age shows up without recreating the view.
        /// </summary>
        private readonly Label _cutoffLabel;

        // Health banner
        private readonly Panel _healthBanner;
        private readonly Label _healthText;

        // Instruction banner (coaching text during human-action waits).
        private readonly Panel _instructionBanner;
        private readonly Label _instructionText;

        // Stats row
        private readonly Panel _statsRow;
        /// <summary>
        /// Each tile keeps its caption in Tag, so SetTileValue can rebuild the two-line
        /// "value\ncaption" text from the number alone.
        /// </summary>
        private readonly Label _totalTile;
        private readonly Label _allowedTile;
        private readonly Label _deniedTile;
        private readonly Label _flaggedTile;

        // Recent activity feed
        private readonly FlowLayoutPanel _feedPanel;
        private readonly Label _feedHeading;

        // Pulse timer drives the ready-label color lerp
        // between theme.TextPrimary and theme.AccentPrimary.
        private readonly System.Windows.Forms.Timer _pulseTimer;
        private readonly System.Windows.Forms.Timer _refreshTimer;
        /// <summary>
        /// Angle in radians, kept within [0, 2π) and advanced by π/12 per pulse tick.
        /// </summary>
        private float _pulsePhase;

        /// <summary>
        /// Scales a pixel length through the optional IUiScale; without one the value passes
        /// through unchanged, so layout uses raw pixels.
        /// </summary>
        private int S(int px) => _uiScale?.Scale(px) ?? px;

        /// <summary>
        /// Font counterpart of S: it returns the font unchanged when no IUiScale was supplied.
        /// </summary>
        private Font SF(Font font) => _uiScale?.Scale(font) ?? font;

        public IdleView(
            IThemeProvider theme,
            IOptions<AgeVerificationOptions> ageOptions,
            IOptions<UiOptions> uiOptions,
            ISessionQueryService sessions,
            ServiceHealthMonitor health,
            PipelineEvents events,
            ILogger<IdleView> logger,
            IUiScale? uiScale = null,
            SettingsSyncService? settingsSync = null)
        {
            _theme = theme;
            // Option values are read once here, so the feed size, pulse interval and local minimum
            // age stay fixed for the life of this view.
            _uiOptions = uiOptions.Value;
            _ageOptions = ageOptions.Value;
            _settingsSync = settingsSync;
            _sessions = sessions;
            _health = health;
            _events = events;
            _logger = logger;
            _uiScale = uiScale;

            BackColor = theme.Colors.Background;
            Dock = DockStyle.Fill;

            // Health banner (36px tall, top of client area)
            _healthBanner = CreateBanner(theme.Colors.HealthGreen);
            _healthText = CreateBannerLabel();
            _healthBanner.Controls.Add(_healthText);

            // Instruction banner — hidden by default; shows only when a
            // scanner emits human-action prompts.
            _instructionBanner = CreateBanner(theme.Colors.AccentPrimary);
            _instructionBanner.Visible = false;
            _instructionText = CreateBannerLabel();
            _instructionBanner.Controls.Add(_instructionText);

            // Ready-to-scan idle header
            _readyLabel = new Label
            {
                Text = "Ready to Scan",
                Font = SF(new Font(theme.FontFamily, theme.FontSizeVerdict, FontStyle.Bold)),
                ForeColor = theme.Colors.TextPrimary,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleCenter,
            };

            // The cutoff is today's date moved back minAge years. With minAge 21 it shows the same
            // day and month 21 years earlier; DateOnly.AddYears clamps a leap-day date to February
            // 28 when the target year has no February 29.
            int minAge = ResolveMinAge();
            DateOnly cutoff = DateOnly.FromDateTime(DateTime.Today).AddYears(-minAge);
            _cutoffLabel = new Label
            {
                Text = $"Under-{minAge} cutoff: {cutoff:MMM dd, yyyy}",
                Font = SF(new Font(theme.FontFamily, theme.FontSizeLarge)),
                ForeColor = theme.Colors.TextSecondary,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleCenter,
            };

            // Stats row
            _statsRow = new Panel
            {
                Height = S(88),
                Dock = DockStyle.None,
                BackColor = theme.Colors.Background,
            };
            // Tiles show "0" until the first RefreshStatsAndFeed replaces the values.
            _totalTile = CreateStatTile("Total", "0", theme.Colors.AccentPrimary);
            _allowedTile = CreateStatTile("Allowed", "0", theme.Colors.VerdictAllow);
            _deniedTile = CreateStatTile("Denied", "0", theme.Colors.VerdictDeny);
            _flaggedTile = CreateStatTile("Flagged", "0", theme.Colors.VerdictReview);
            _statsRow.Controls.AddRange(new Control[]
            {
                _totalTile, _allowedTile, _deniedTile, _flaggedTile,
            });

            // Feed
            _feedHeading = new Label
            {
                Text = "Recent Activity",
                Font = SF(new Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold)),
                ForeColor = theme.Colors.TextSecondary,
                AutoSize = true,
            };
            // Sized for RecentFeedSize slots of S(64), with at least one slot, plus S(8). For
            // example, 5 entries at unit scale give 5 × 64 + 8 = 328 px, enough for five 56 px
            // cards with 2 px margins above and below each. With AutoScroll off, anything taller
            // is clipped.
            _feedPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoScroll = false,
                WrapContents = false,
                BackColor = theme.Colors.Background,
                Height = S(64) * Math.Max(1, _uiOptions.RecentFeedSize) + S(8),
            };

            Controls.Add(_healthBanner);
            Controls.Add(_instructionBanner);
            Controls.Add(_readyLabel);
            Controls.Add(_cutoffLabel);
            Controls.Add(_statsRow);
            Controls.Add(_feedHeading);
            Controls.Add(_feedPanel);

            // Children are positioned by hand rather than docked, so every resize re-runs the full
            // layout.
            Resize += (_, _) => LayoutChildren();

            // The configured interval is divided by 20, with a floor of 100 ms. A full colour
            // cycle takes 24 ticks, so 2000 ms gives 100 ms ticks and a 2.4 s pulse.
            _pulseTimer = new System.Windows.Forms.Timer
            {
                Interval = Math.Max(100, _uiOptions.IdlePulseIntervalMs / 20),
            };
            _pulseTimer.Tick += OnPulseTick;

            // The periodic refresh picks up sessions that raised no SessionCompleted event, and
            // lets the cutoff label follow a change of day.
            _refreshTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            _refreshTimer.Tick += (_, _) => RefreshStatsAndFeed();

            // These subscriptions are removed both in OnHandleDestroyed and in Dispose.
            _health.Transition += OnHealthTransition;
            _events.ScanInstructionChanged += OnScanInstructionChanged;
            _events.SessionCompleted += OnSessionCompletedEvent;
        }

        /// <summary>
        /// Data loading and the timers start only once a window handle exists, which BeginInvoke
        /// and the layout both depend on.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            // Ensure the health banner has real data on arrival rather than
            // waiting for the next scheduled check. On failure the banner
            // reflects whatever LastReport holds.
            try { _health.CheckAll(); }
#pragma warning disable CA1031 // any checker failure falls through to LastReport rendering
            catch (Exception ex) { _logger.LogDebug(ex, "IdleView initial CheckAll threw; falling back to LastReport"); }
#pragma warning restore CA1031

            // This runs whether or not CheckAll threw, so the banner always gets a state, gray
            // when no report exists yet.
            RefreshHealth();
            RefreshStatsAndFeed();
            _pulseTimer.Start();
            _refreshTimer.Start();
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // The timers are stopped first so no tick touches controls whose handle is being torn
            // down.
            _pulseTimer.Stop();
            _refreshTimer.Stop();
            _health.Transition -= OnHealthTransition;
            _events.ScanInstructionChanged -= OnScanInstructionChanged;
            _events.SessionCompleted -= OnSessionCompletedEvent;
            base.OnHandleDestroyed(e);
        }

        private void OnPulseTick(object? sender, EventArgs e)
        {
            // Advance the phase around the circle; the sine maps it to 0..1 for the colour lerp.
            _pulsePhase = (_pulsePhase + (float)(2 * Math.PI / 24)) % (float)(2 * Math.PI);
            float t = 0.5f + 0.5f * (float)Math.Sin(_pulsePhase);
            var from = _theme.Colors.TextPrimary;
            var to = _theme.Colors.AccentPrimary;
            _readyLabel.ForeColor = Lerp(from, to, t);
        }

        private void OnHealthTransition(object? sender, HealthTransitionEventArgs e)
        {
            // Pipeline events may fire on a worker thread — marshal onto the UI.
            if (InvokeRequired)
            {
                // BeginInvoke only queues the call, so the view may be disposed by the time it
                // runs; RefreshHealth checks IsDisposed for that reason.
                BeginInvoke(new Action(RefreshHealth));
                return;
            }
            RefreshHealth();
        }

        private void OnScanInstructionChanged(object? sender, ScanInstructionEventArgs e)
        {
            if (InvokeRequired)
            {
                // The event args are captured by the lambda, so the queued call applies exactly
                // the instruction that was raised.
                BeginInvoke(new Action(() => ApplyInstruction(e)));
                return;
            }
            ApplyInstruction(e);
        }

        private void ApplyInstruction(ScanInstructionEventArgs e)
        {
            // A call marshalled before the shell swapped this view out finds it disposed.
            if (IsDisposed) return;
            // Either a Clear instruction or blank display text hides the banner, so an empty
            // prompt never shows an empty coloured bar.
            if (e.Kind == ScanInstructionKind.Clear || string.IsNullOrWhiteSpace(e.DisplayText))
            {
                // Operator-visible clear: session ended or instruction resolved.
                _instructionBanner.Visible = false;
                return;
            }

            _instructionText.Text = e.DisplayText;
            _instructionBanner.Visible = true;
            // A re-layout is needed because a visible instruction banner pushes the ready label,
            // tiles and feed down by S(44).
            LayoutChildren();
        }

        private void OnSessionCompletedEvent(object? sender, ScanSession session)
        {
            if (InvokeRequired)
            {
                // The completed session itself is ignored; stats and feed are re-queried from the
                // session service instead.
                BeginInvoke(new Action(RefreshStatsAndFeed));
                return;
            }
            RefreshStatsAndFeed();
        }

        private void RefreshHealth()
        {
            // Guards queued BeginInvoke calls that arrive after disposal.
            if (IsDisposed) return;
            AggregateHealthReport? report = _health.LastReport;
            if (report is null)
            {
                _healthBanner.BackColor = _theme.Colors.HealthGray;
                _healthText.Text = "Initializing health checks...";
                return;
            }

            // Any state other than the three named ones, including future enum values, falls back
            // to gray and "Status unknown".
            _healthBanner.BackColor = report.OverallState switch
            {
                HealthState.Healthy => _theme.Colors.HealthGreen,
                HealthState.Degraded => _theme.Colors.HealthAmber,
                HealthState.Unhealthy => _theme.Colors.HealthRed,
                _ => _theme.Colors.HealthGray,
            };

            // Entries are counted by state, but the text only reports the count matching the
            // overall state. For example, two degraded entries under a Degraded overall state give
            // "2 systems degraded", and one gives "1 system degraded".
            int amberCount = report.Entries.Values.Count(r => r.State == HealthState.Degraded);
            int redCount = report.Entries.Values.Count(r => r.State == HealthState.Unhealthy);

            _healthText.Text = report.OverallState switch
            {
                HealthState.Healthy => "All systems healthy",
                HealthState.Degraded => $"{amberCount} system{(amberCount == 1 ? string.Empty : "s")} degraded",
                HealthState.Unhealthy => $"{redCount} system{(redCount == 1 ? string.Empty : "s")} unhealthy",
                _ => "Status unknown",
            };
        }

        /// <summary>
        /// Prefer the cloud-synced minimum age over the local configured
        /// default. When no sync service is available or it holds no cloud
        /// value, the local default is used.
        /// </summary>
        private int ResolveMinAge()
        {
            var sync = _settingsSync;
            return sync is not null && sync.HasMinAgeFromCloud
                ? sync.EffectiveMinAge
                : _ageOptions.MinimumAge;
        }

        /// <summary>
        /// Called on every stats refresh. Re-reads the resolved min age and —
        /// if the date has rolled past midnight, or the configured value
        /// changed — re-renders the cutoff label. Only touches the label when
        /// the text actually differs.
        /// </summary>
        private void UpdateCutoffLabel()
        {
            int minAge = ResolveMinAge();
            // Same calculation as in the constructor, repeated so the label follows the current
            // day and the current resolved age.
            DateOnly cutoff = DateOnly.FromDateTime(DateTime.Today).AddYears(-minAge);
            string next = $"Under-{minAge} cutoff: {cutoff:MMM dd, yyyy}";
            // The ordinal comparison skips the text assignment and the re-layout when nothing
            // changed, which holds on most 5-second refreshes.
            if (string.Equals(_cutoffLabel.Text, next, StringComparison.Ordinal)) return;

            _cutoffLabel.Text = next;
            // Layout runs only once a handle exists, since the label has no measured size to
            // centre before that.
            if (IsHandleCreated) LayoutChildren();
        }

        private void RefreshStatsAndFeed()
        {
            if (IsDisposed) return;
            try
            {
                // The cutoff label is updated first, so it still refreshes if the session queries
                // below throw.
                UpdateCutoffLabel();
                TodayStats stats = _sessions.GetTodayStats();
                SetTileValue(_totalTile, stats.Total.ToString());
                SetTileValue(_allowedTile, stats.Allowed.ToString());
                SetTileValue(_deniedTile, stats.Denied.ToString());
                SetTileValue(_flaggedTile, stats.Flagged.ToString());

                IReadOnlyList<SessionSummary> sessions = _sessions.GetRecent(_uiOptions.RecentFeedSize);
                RenderFeed(sessions);
            }
#pragma warning disable CA1031 // any DB error falls through to defaults rendering
            catch (Exception ex)
            {
                // On failure the tiles and feed keep their previous contents, or a partial update
                // if the failure happens midway through.
                _logger.LogWarning(ex, "IdleView stats/feed refresh failed");
            }
#pragma warning restore CA1031
        }

        private void RenderFeed(IReadOnlyList<SessionSummary> sessions)
        {
            _feedPanel.SuspendLayout();
            // The children are copied to a list before disposal, because disposing a control
            // removes it from the collection being enumerated. Controls.Clear alone would only
            // detach them without releasing them.
            foreach (Control child in _feedPanel.Controls.Cast<Control>().ToList()) child.Dispose();
            _feedPanel.Controls.Clear();

            // Take enforces the configured cap even if the service returns more rows than
            // requested.
            foreach (SessionSummary? session in sessions.Take(_uiOptions.RecentFeedSize))
            {
                _feedPanel.Controls.Add(CreateFeedCard(session));
            }
            _feedPanel.ResumeLayout();
        }

        private Control CreateFeedCard(SessionSummary session)
        {
            string verdictKey = session.Verdict ?? "Unknown";
            // Matching is case-insensitive through ToUpperInvariant, so "ManualReview" becomes
            // "MANUALREVIEW" and gets the review colour. A null verdict becomes "Unknown" and,
            // like any unmatched value, gets the Border colour.
            Color verdictColor = verdictKey.ToUpperInvariant() switch
            {
                "ALLOW" => _theme.Colors.VerdictAllow,
                "DENY" => _theme.Colors.VerdictDeny,
                "MANUALREVIEW" or "MANUAL REVIEW" or "REVIEW" => _theme.Colors.VerdictReview,
                "ERROR" => _theme.Colors.VerdictError,
                _ => _theme.Colors.Border,
            };

            // The width comes from the feed's current client width; LayoutChildren resets it later
            // when the view is resized.
            var row = new Panel
            {
                Height = S(56),
                Width = _feedPanel.ClientSize.Width - S(8),
                Margin = new Padding(0, S(2), 0, S(2)),
                BackColor = _theme.Colors.Surface,
                Padding = new Padding(S(12), S(8), S(12), S(8)),
            };

            var stripe = new Panel
            {
                Width = S(6),
                Dock = DockStyle.Left,
                BackColor = verdictColor,
            };

            // A missing capture time shows as "--:--"; otherwise the UTC time is converted to
            // local time and shown as hours and minutes.
            string ts = session.CapturedAtUtc?.ToLocalTime().ToString("HH:mm") ?? "--:--";
            string verdict = verdictKey.ToUpperInvariant();
            var primary = new Label
            {
                Text = $"{ts}  •  {verdict}",
                Dock = DockStyle.Top,
                Font = SF(new Font(_theme.FontFamily, _theme.FontSizeNormal, FontStyle.Bold)),
                ForeColor = _theme.Colors.TextPrimary,
                AutoSize = false,
                Height = S(22),
            };

            string familyText = session.ScannerFamily ?? "Scanner";
            var secondary = new Label
            {
                Text = familyText,
                Dock = DockStyle.Bottom,
                Font = SF(new Font(_theme.FontFamily, _theme.FontSizeSmall)),
                ForeColor = _theme.Colors.TextSecondary,
                AutoSize = false,
                Height = S(18),
            };

            // WinForms docks controls from the last one added back to the first. The stripe
            // therefore claims the full-height left edge first, and the two labels dock top and
            // bottom in the remaining space.
            row.Controls.Add(secondary);
            row.Controls.Add(primary);
            row.Controls.Add(stripe);

            return row;
        }

        private Label CreateStatTile(string caption, string value, Color accent)
        {
            // Tag holds the caption so that later value updates can rebuild the text.
            return new Label
            {
                Text = $"{value}\n{caption}",
                Font = SF(new Font(_theme.FontFamily, _theme.FontSizeLarge, FontStyle.Bold)),
                ForeColor = accent,
                BackColor = _theme.Colors.Surface,
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(S(120), S(80)),
                Padding = new Padding(S(8)),
                Tag = caption,
            };
        }

        private void SetTileValue(Label tile, string value)
        {
            // Relies on Tag having been set to the caption by CreateStatTile.
            tile.Text = $"{value}\n{tile.Tag}";
        }

        private Panel CreateBanner(Color background)
        {
            return new Panel
            {
                Height = S(36),
                Dock = DockStyle.None,
                BackColor = background,
                Padding = new Padding(S(16), S(4), S(16), S(4)),
            };
        }

        private Label CreateBannerLabel()
        {
            return new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.White,
                Font = SF(new Font(_theme.FontFamily, _theme.FontSizeNormal, FontStyle.Bold)),
                TextAlign = ContentAlignment.MiddleLeft,
            };
        }

        /// <summary>
        /// Stacks from the top with a margin of S(24): the health banner, the optional instruction
        /// banner, then the ready and cutoff labels centred in the remaining height, the tiles, the
        /// feed heading and the feed.
        /// </summary>
        private void LayoutChildren()
        {
            int margin = S(24);
            int y = margin;

            _healthBanner.Location = new Point(margin, y);
            _healthBanner.Size = new Size(Math.Max(S(200), Width - margin * 2), S(36));
            y = _healthBanner.Bottom + S(8);

            // Instruction banner sits directly under the health banner when
            // visible and pushes the primary content down so the operator's
            // eye lands on the prompt before the ready label.
            if (_instructionBanner.Visible)
            {
                _instructionBanner.Location = new Point(margin, y);
                _instructionBanner.Size = new Size(Math.Max(S(200), Width - margin * 2), S(36));
                y = _instructionBanner.Bottom + S(8);
            }

            // centerY is the midpoint between the bottom of the banners and the bottom of the
            // view. At unit scale with Height 800 and only the health banner, y = 24 + 36 + 8 =
            // 68, so centerY = 434; the ready label ends 8 px above that point and the cutoff
            // label starts 8 px below it.
            int centerY = (Height + y) / 2;
            _readyLabel.Location = new Point(
                (Width - _readyLabel.Width) / 2,
                centerY - _readyLabel.Height - S(8));
            _cutoffLabel.Location = new Point(
                (Width - _cutoffLabel.Width) / 2,
                centerY + S(8));

            // Stats row — four tiles, centred
            int tileWidth = S(120);
            int tileGap = S(16);
            // The row width assumes exactly four tiles: 4 × 120 + 3 × 16 = 528 px at unit scale.
            int totalRow = tileWidth * 4 + tileGap * 3;
            _statsRow.Size = new Size(totalRow, S(88));
            _statsRow.Location = new Point(
                (Width - totalRow) / 2,
                _cutoffLabel.Bottom + S(24));
            int tx = 0;
            // Tiles are placed in the order they were added, giving Total, Allowed, Denied,
            // Flagged from left to right.
            foreach (Control? tile in _statsRow.Controls)
            {
                tile.Location = new Point(tx, 0);
                tx += tile.Width + tileGap;
            }

            // Recent feed
            _feedHeading.Location = new Point(margin, _statsRow.Bottom + S(24));
            // The height formula matches the constructor's, so only the width tracks the resize;
            // both widths have a floor of S(200).
            _feedPanel.Size = new Size(Math.Max(S(200), Width - margin * 2),
                                       S(64) * Math.Max(1, _uiOptions.RecentFeedSize) + S(8));
            _feedPanel.Location = new Point(margin, _feedHeading.Bottom + S(8));

            // Resize feed entries to the new width
            foreach (Control? row in _feedPanel.Controls)
            {
                // Cards built before a resize keep their old width unless adjusted here.
                row.Width = _feedPanel.ClientSize.Width - S(8);
            }
        }

        /// <summary>
        /// Interpolates each channel linearly and truncates toward zero. For example, R of 0 and
        /// 200 at t = 0.5 gives 100. Alpha is not carried over, so the result is always opaque.
        /// </summary>
        private static Color Lerp(Color a, Color b, float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            int r = (int)(a.R + (b.R - a.R) * t);
            int g = (int)(a.G + (b.G - a.G) * t);
            int bl = (int)(a.B + (b.B - a.B) * t);
            return Color.FromArgb(r, g, bl);
        }

        /// <summary>
        /// Repeats the timer and event teardown from OnHandleDestroyed, so the timers and
        /// subscriptions are released whichever path runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _pulseTimer.Stop();
                _pulseTimer.Dispose();
                _refreshTimer.Stop();
                _refreshTimer.Dispose();
                _health.Transition -= OnHealthTransition;
                _events.ScanInstructionChanged -= OnScanInstructionChanged;
                _events.SessionCompleted -= OnSessionCompletedEvent;
            }
            base.Dispose(disposing);
        }
    }
}
