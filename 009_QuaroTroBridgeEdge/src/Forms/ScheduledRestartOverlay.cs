/*
 * A themed, borderless modal card lets an operator pick a daily restart time, with hour and minute
 * spinners, a live preview line and OK/Cancel buttons. Both spinners feed one ValueChanged handler
 * that rebuilds the preview through TimeDescriptionFormatter. The constructor and Configure also
 * refresh the preview directly, because setting a spinner to the value it already holds raises no
 * event. A caller builds the dialog, may call Configure with the current time, shows it, and reads
 * SelectedHour and SelectedMinute once it closes with OK. On Shown the card is fitted to the
 * screen, raised above other windows and given keyboard focus on the hour field.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using QuaroTro.Bridge.Edge.Core.Infrastructure;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Forms
{
    /// <summary>
    /// Modal picker for the daily scheduled-restart time.
    /// Hour (0-23) and minute (0-59) default to 06:30 and can be changed on-site.
    ///
    /// Pure logic lives in <see cref="TimeDescriptionFormatter.DescribeHourMinute"/>
    /// in Core so it can be unit-tested without spinning up WinForms.
    /// </summary>
    public sealed class ScheduledRestartOverlay : Form
    {
        // P/Invoke for SetWindowPos(HWND_TOPMOST) so the dialog floats above the
        // kiosk WebView instead of being painted under it.
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(
            IntPtr hWnd,
            IntPtr hWndInsertAfter,
            int X, int Y, int cx, int cy,
            uint uFlags);

        /// <summary>
        /// In Win32, HWND_TOPMOST (-1) as the insert-after handle places the window above all
        /// non-topmost windows and keeps it there.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        /// <summary>
        /// SWP_NOSIZE and SWP_NOMOVE make SetWindowPos ignore the zero position and size passed in
        /// OnShown, so only the z-order changes. SWP_SHOWWINDOW also shows the window.
        /// </summary>
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_SHOWWINDOW = 0x0040;

        /// <summary>
        /// Child coordinates below assume this size. The Cancel button ends at x 350 + 110 = 460,
        /// which leaves the same 20 px right margin as the labels' left inset.
        /// </summary>
        private const int DialogWidth = 480;
        private const int DialogHeight = 280;

        private readonly ILogger<ScheduledRestartOverlay> _logger;
        private readonly IThemeProvider _theme;

        private readonly Label _titleLabel;
        private readonly Label _descriptionLabel;
        private readonly NumericUpDown _hourSpinner;
        private readonly NumericUpDown _minuteSpinner;
        private readonly Label _previewLabel;
        private readonly Button _okButton;
        private readonly Button _cancelButton;

        public ScheduledRestartOverlay(ILogger<ScheduledRestartOverlay> logger, IThemeProvider theme)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _theme = theme ?? throw new ArgumentNullException(nameof(theme));

            // The colour set is read once here and used for every label. Later theme changes are
            // not picked up by this dialog.
            var colors = _theme.Colors;

            Size = new System.Drawing.Size(DialogWidth, DialogHeight);
            ThemedDialogChrome.ApplyBorderlessCard(this, _theme, "Scheduled Restart Settings");
            DoubleBuffered = true;

            _titleLabel = new Label
            {
                AutoSize = true,
                Location = new System.Drawing.Point(20, 18),
                Font = new System.Drawing.Font(_theme.FontFamily, _theme.FontSizeLarge, System.Drawing.FontStyle.Bold),
                ForeColor = colors.TextPrimary,
                BackColor = System.Drawing.Color.Transparent,
                Text = "Set Scheduled Daily Restart Time"
            };
            Controls.Add(_titleLabel);

            _descriptionLabel = new Label
            {
                AutoSize = false,
                Location = new System.Drawing.Point(20, 52),
                Size = new System.Drawing.Size(440, 40),
                Font = new System.Drawing.Font(_theme.FontFamily, _theme.FontSizeSmall),
                ForeColor = colors.TextSecondary,
                BackColor = System.Drawing.Color.Transparent,
                Text = "The kiosk fully closes and restarts at this time each day\nto release scanner SDK handles and prevent stagnation."
            };
            Controls.Add(_descriptionLabel);

            // Hour row
            var hourLabel = new Label
            {
                AutoSize = true,
                Location = new System.Drawing.Point(20, 112),
                Font = new System.Drawing.Font(_theme.FontFamily, _theme.FontSizeNormal),
                ForeColor = colors.TextPrimary,
                BackColor = System.Drawing.Color.Transparent,
                Text = "Hour:"
            };
            Controls.Add(hourLabel);

            // Minimum and Maximum are assigned before Value because the initializer runs in order.
            // NumericUpDown throws if Value is set outside its range.
            _hourSpinner = new NumericUpDown
            {
                Minimum = 0,
                Maximum = 23,
                Value = 6,
                Location = new System.Drawing.Point(70, 110),
                Width = 80,
                TextAlign = HorizontalAlignment.Center,
                AccessibleName = "Restart hour",
                AccessibleDescription = "Hour of day (0-23) to schedule the daily restart."
            };
            ThemedDialogChrome.StyleNumericInput(_hourSpinner, _theme);
            // The handler is attached after the initial Value is set, so construction raises no
            // event. The event must not fire before _previewLabel exists, or UpdatePreview would
            // dereference a null label.
            _hourSpinner.ValueChanged += OnTimeChanged;
            Controls.Add(_hourSpinner);

            // Minute row
            var minuteLabel = new Label
            {
                AutoSize = true,
                Location = new System.Drawing.Point(20, 152),
                Font = new System.Drawing.Font(_theme.FontFamily, _theme.FontSizeNormal),
                ForeColor = colors.TextPrimary,
                BackColor = System.Drawing.Color.Transparent,
                Text = "Minute:"
            };
            Controls.Add(minuteLabel);

            // The minute range 0-59 matches the clamp in Configure. Widening one without the other
            // would let Configure pass values the spinner rejects.
            _minuteSpinner = new NumericUpDown
            {
                Minimum = 0,
                Maximum = 59,
                Value = 30,
                Location = new System.Drawing.Point(70, 150),
                Width = 80,
                TextAlign = HorizontalAlignment.Center,
                AccessibleName = "Restart minute",
                AccessibleDescription = "Minute past the hour (0-59) to schedule the daily restart."
            };
            ThemedDialogChrome.StyleNumericInput(_minuteSpinner, _theme);
            _minuteSpinner.ValueChanged += OnTimeChanged;
            Controls.Add(_minuteSpinner);

            // Preview line: shows what the spinners compose into.
            _previewLabel = new Label
            {
                AutoSize = true,
                Location = new System.Drawing.Point(180, 128),
                Font = new System.Drawing.Font(_theme.FontFamily, _theme.FontSizeNormal, System.Drawing.FontStyle.Bold),
                ForeColor = colors.AccentPrimary,
                BackColor = System.Drawing.Color.Transparent,
                Text = string.Empty
            };
            Controls.Add(_previewLabel);

            // OK + Cancel buttons.
            _okButton = new Button
            {
                Text = "OK",
                Size = new System.Drawing.Size(110, 36),
                Location = new System.Drawing.Point(230, 198),
                DialogResult = DialogResult.OK
            };
            ThemedDialogChrome.StylePrimaryButton(_okButton, _theme);
            Controls.Add(_okButton);
            // Pressing Enter activates OK.
            AcceptButton = _okButton;

            _cancelButton = new Button
            {
                Text = "Cancel",
                Size = new System.Drawing.Size(110, 36),
                Location = new System.Drawing.Point(350, 198),
                DialogResult = DialogResult.Cancel
            };
            ThemedDialogChrome.StyleSecondaryButton(_cancelButton, _theme);
            Controls.Add(_cancelButton);
            // Pressing Escape activates Cancel, which closes the dialog with DialogResult.Cancel.
            CancelButton = _cancelButton;

            Shown += OnShown;
            // The 06:30 defaults were set before the handlers were attached, so the preview is
            // filled in explicitly. Without this call it would stay empty until a spinner changes.
            UpdatePreview();
        }

        /// <summary>
        /// Hour the operator picked (0-23). Valid only after this dialog returns
        /// with <see cref="DialogResult.OK"/>.
        /// </summary>
        public int SelectedHour => (int)_hourSpinner.Value;

        /// <summary>
        /// Minute the operator picked (0-59). Same OK-only validity contract as
        /// <see cref="SelectedHour"/>.
        /// </summary>
        public int SelectedMinute => (int)_minuteSpinner.Value;

        /// <summary>
        /// Pre-populates the spinners with the current effective time, clamping
        /// out-of-range values. Returns this overlay so the caller can chain.
        /// </summary>
        public ScheduledRestartOverlay Configure(int initialHour, int initialMinute)
        {
            // The range is clamped before assignment because NumericUpDown.Value throws outside
            // Minimum and Maximum. For example, hour 25 becomes 23 and hour -3 becomes 0.
            int clampedHour = initialHour switch
            {
                < 0 => 0,
                > 23 => 23,
                _ => initialHour
            };
            // Minutes are clamped the same way, so 75 becomes 59.
            int clampedMinute = initialMinute switch
            {
                < 0 => 0,
                > 59 => 59,
                _ => initialMinute
            };
            // Each assignment raises ValueChanged only if the value differs. After the hour is
            // set, the preview briefly pairs the new hour with the old minute until the next line
            // runs.
            _hourSpinner.Value = clampedHour;
            _minuteSpinner.Value = clampedMinute;
            // This covers the case where both values already matched, so no ValueChanged fired.
            UpdatePreview();
            return this;
        }

        /// <summary>
        /// Preview-line text. Exposed for tests.
        /// </summary>
        public string PreviewTextForTesting => _previewLabel.Text;

        /// <summary>
        /// Hour spinner current value. Exposed for tests.
        /// </summary>
        public decimal HourSpinnerValueForTesting => _hourSpinner.Value;

        /// <summary>
        /// Minute spinner current value. Exposed for tests.
        /// </summary>
        public decimal MinuteSpinnerValueForTesting => _minuteSpinner.Value;

        // Fits the dialog to the screen, then pushes it TOPMOST and focuses the
        // hour spinner. Failures are logged only: window placement must never
        // crash the restart-time picker.
        private void OnShown(object? sender, EventArgs e)
        {
            // ScreenFit.Apply runs before and outside the try block. Only the z-order and focus
            // steps below are covered by the logging catch.
            ScreenFit.Apply(this, 0.9f);

            try
            {
                // By the time Shown fires, the form's Handle has been created, so it can be passed
                // directly.
                SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0,
                    SWP_SHOWWINDOW | SWP_NOMOVE | SWP_NOSIZE);
                Activate();
                _hourSpinner.Focus();
                // Selecting the whole spinner text means the first keystroke replaces the value
                // instead of appending to it.
                _hourSpinner.Select(0, _hourSpinner.Text.Length);
            }
            catch (Exception ex)
            {
                // After a failure the dialog stays open and usable, though it may sit beneath the
                // kiosk window.
                _logger.LogWarning(ex, "ScheduledRestartOverlay SetWindowPos(HWND_TOPMOST) failed");
            }
        }

        // ----- Internals -----

        private void OnTimeChanged(object? sender, EventArgs e)
        {
            // Both spinners share this handler, so a change to either one recomputes the whole
            // preview from both current values.
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            // The values are read through SelectedHour and SelectedMinute, so the preview always
            // shows exactly what a caller would receive on OK.
            _previewLabel.Text = "Restart at: " + TimeDescriptionFormatter.DescribeHourMinute(SelectedHour, SelectedMinute);
        }
    }
}
