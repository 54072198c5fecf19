/*
 * Small top-most window in the bottom-right corner of the working area that shows whether the
 * handheld scanner controller is enabled and toggles it. Both texts are read from the controller
 * at construction and kept in step through its EnabledChanged event, which may arrive on any
 * thread and is marshalled onto the UI thread. The toggle button awaits EnableAsync or
 * DisableAsync and stays disabled until the call finishes. The subscription is removed on close
 * and again on dispose.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Forms;

public sealed class HandheldStatusForm : Form
{
    private static readonly Color Backdrop      = Color.FromArgb(22, 27, 34);
    private static readonly Color BodyText      = Color.FromArgb(220, 225, 230);
    private static readonly Color ButtonBack    = Color.FromArgb(33, 38, 45);
    private static readonly Color ButtonBorder  = Color.FromArgb(60, 64, 67);

    private const int FormWidth = 290;
    private const int FormHeight = 120;
    /// <summary>
    /// Pixel gap kept from the right and bottom edges of the working area.
    /// </summary>
    private const int EdgeMargin = 16;

    private readonly ILogger<HandheldStatusForm> _logger;
    private readonly IHandheldScannerController _controller;
    private readonly Label _statusLabel;
    private readonly Button _toggleButton;

    public HandheldStatusForm(
        ILogger<HandheldStatusForm> logger,
        IHandheldScannerController controller)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));

        FormBorderStyle = FormBorderStyle.FixedSingle;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        ShowInTaskbar = true;
        Text = "Handheld Scanner";
        BackColor = Backdrop;
        ForeColor = BodyText;
        Font = new Font("Segoe UI", 9f);
        MinimizeBox = true;
        MaximizeBox = false;
        SizeGripStyle = SizeGripStyle.Hide;

        Width = FormWidth;
        Height = FormHeight;

        // Initial text reflects the controller state at construction; later changes arrive through
        // EnabledChanged.
        _statusLabel = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 56,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 6, 10, 6),
            Text = BuildStatusText(_controller.IsEnabled),
        };

        _toggleButton = new Button
        {
            Text = BuildButtonText(_controller.IsEnabled),
            Dock = DockStyle.Bottom,
            Height = 34,
            FlatStyle = FlatStyle.Flat,
            BackColor = ButtonBack,
            ForeColor = BodyText,
        };
        _toggleButton.FlatAppearance.BorderColor = ButtonBorder;
        _toggleButton.Click += OnToggleClicked;

        Controls.Add(_toggleButton);
        Controls.Add(_statusLabel);

        // Removed in both OnFormClosed and Dispose, so the controller stops calling back into a
        // closed form.
        _controller.EnabledChanged += OnControllerEnabledChanged;

        Shown += OnShown;
        FormClosed += OnFormClosed;
    }

    /// <summary>
    /// Internal read-only views of the current texts.
    /// </summary>
    internal string StatusTextForTesting => _statusLabel.Text;
    internal string ButtonTextForTesting => _toggleButton.Text;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                _controller.EnabledChanged -= OnControllerEnabledChanged;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "HandheldStatusForm unsubscribe EnabledChanged failed");
            }
        }
        base.Dispose(disposing);
    }

    private void OnShown(object? sender, EventArgs e)
    {
        try
        {
            // For a working area with Right 1920 and Bottom 1040, Left becomes 1920 - 290 - 16 =
            // 1614 and Top becomes 1040 - 120 - 16 = 904.
            var screen = Screen.FromControl(this) ?? Screen.PrimaryScreen;
            var work = screen?.WorkingArea ?? Screen.PrimaryScreen.WorkingArea;
            Left = work.Right - Width - EdgeMargin;
            Top = work.Bottom - Height - EdgeMargin;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "HandheldStatusForm positioning failed");
        }
    }

    private void OnFormClosed(object? sender, FormClosedEventArgs e)
    {
        try
        {
            _controller.EnabledChanged -= OnControllerEnabledChanged;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "HandheldStatusForm FormClosed unsubscribe failed");
        }
    }

    private void OnControllerEnabledChanged(object? sender, bool enabled)
    {
        try
        {
            // The controller can raise the event after the form is gone, when BeginInvoke would
            // throw.
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                // The event may come from a non-UI thread; posting runs the label and button
                // update on the form's own thread.
                BeginInvoke(new Action(() => ApplyEnabledState(enabled)));
            }
            else
            {
                ApplyEnabledState(enabled);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "HandheldStatusForm EnabledChanged dispatch failed");
        }
    }

    private void ApplyEnabledState(bool enabled)
    {
        _statusLabel.Text = BuildStatusText(enabled);
        _toggleButton.Text = BuildButtonText(enabled);
    }

    private async void OnToggleClicked(object? sender, EventArgs e)
    {
        // Blocks a second click from starting another enable or disable while this one is awaited.
        _toggleButton.Enabled = false;
        try
        {
            if (_controller.IsEnabled)
            {
                // ConfigureAwait(true) resumes on the UI thread so the catch and finally blocks
                // can touch controls; CancellationToken.None means the call cannot be cancelled
                // from here.
                await _controller.DisableAsync(System.Threading.CancellationToken.None)
                    .ConfigureAwait(true);
            }
            else
            {
                await _controller.EnableAsync(System.Threading.CancellationToken.None)
                    .ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "HandheldStatusForm toggle failed");
            // A failed call may not raise EnabledChanged, so the texts are re-read from the
            // controller's current state.
            ApplyEnabledState(_controller.IsEnabled);
        }
        finally
        {
            // The form may be closed and disposed while the await is pending.
            if (!IsDisposed)
            {
                _toggleButton.Enabled = true;
            }
        }
    }

    /// <summary>
    /// The newline splits the text into a title line and a status line inside the 56 px label.
    /// </summary>
    private static string BuildStatusText(bool enabled) =>
        enabled
            ? "Handheld Scanner\nStatus: Active"
            : "Handheld Scanner\nStatus: Stopped";

    private static string BuildButtonText(bool enabled) =>
        enabled
            ? "Stop Scanner"
            : "Start Scanner";
}
