using System.Drawing;
using System.Windows.Forms;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Views.Settings.Panes;

/// <summary>
/// Settings pane for the supervisor PIN and the serial key. It runs no dialogs itself. It raises
/// ChangePinRequested / ChangeSerialKeyRequested, and the main form reports the result back through
/// NotifyPinChanged / NotifySerialChanged.
/// </summary>
public sealed class SecurityPane : SettingsPane
{
    private readonly IThemeProvider _theme;
    private readonly IAdminPinService _adminPin;
    private readonly ILogger<SecurityPane> _logger;
    private readonly SettingRow _pinRow;
    private readonly SettingRow _serialKeyRow;
    private readonly CloudClientOptions? _cloudOptions;

    public override SettingsCategory Category => SettingsCategory.Security;
    public override string Title => "Security";
    public override string Icon => "⊚";
    public override bool IsSensitive => true;

    public event EventHandler? ChangePinRequested;
    public event EventHandler? ChangeSerialKeyRequested;

    /// <summary>
    /// cloudOptions is optional. Without it the serial row shows "—", because FormatSerialDisplay
    /// receives null.
    /// </summary>
    public SecurityPane(
        IThemeProvider theme,
        IAdminPinService adminPin,
        ILogger<SecurityPane> logger,
        IOptions<CloudClientOptions>? cloudOptions = null)
    {
        _theme = theme;
        _adminPin = adminPin;
        _logger = logger;
        _cloudOptions = cloudOptions?.Value;

        BackColor = theme.Colors.Background;
        Padding = new Padding(24);

        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = theme.Colors.Background,
        };

        panel.Controls.Add(BuildTitle("Security"));

        _pinRow = new SettingRow(theme, "Supervisor PIN",
            "Used to unlock admin settings and overrides. Hashed in transit; never stored in plaintext.",
            "Change PIN...", isDanger: false);
        _pinRow.ActionClicked += (_, _) =>
        {
            // Clear the old status — the form handler reports the real
            // outcome through NotifyPinChanged.
            _pinRow.SetStatus(string.Empty, isError: false);
            ChangePinRequested?.Invoke(this, EventArgs.Empty);
        };
        panel.Controls.Add(_pinRow);

        _serialKeyRow = new SettingRow(theme, "Serial key",
            "The tenant serial activated on this kiosk. Changing the serial wipes local credentials and re-runs activation on next launch.",
            "Change serial key...", isDanger: false);
        _serialKeyRow.SetValue(FormatSerialDisplay(_cloudOptions?.NormalizedSerial.Value));
        _serialKeyRow.ActionClicked += (_, _) =>
        {
            ChangeSerialKeyRequested?.Invoke(this, EventArgs.Empty);
        };
        panel.Controls.Add(_serialKeyRow);

        Controls.Add(panel);

        // Each Load clears the status left from an earlier visit and starts the PIN query without
        // awaiting it, so the UI thread is not held. The discarded task never faults because
        // RefreshPinStatusAsync catches everything.
        Load += (_, _) =>
        {
            _pinRow.SetStatus(string.Empty, isError: false);
            _ = RefreshPinStatusAsync();
        };
    }

    private Label BuildTitle(string text)
    {
        return new Label
        {
            Text = text,
            Font = new Font(_theme.FontFamily, _theme.FontSizeTitle, FontStyle.Bold),
            ForeColor = _theme.Colors.TextPrimary,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 16),
        };
    }

    /// <summary>
    /// The row shows "Checking..." until the PIN service answers. ConfigureAwait(false) lets the
    /// continuation run off the UI thread, so each later row update is marshalled back with
    /// BeginInvoke. A failure is logged and shown as "Unknown (cloud offline)".
    /// </summary>
    private async Task RefreshPinStatusAsync()
    {
        _pinRow.SetValue("Checking...");
        try
        {
            var hasPin = await _adminPin.HasPinAsync().ConfigureAwait(false);
            // The pane can be disposed while the query is pending, so stop before touching its
            // controls.
            if (IsDisposed) return;

            if (InvokeRequired)
            {
                BeginInvoke(new Action(() =>
                    _pinRow.SetValue(hasPin ? "Configured" : "Not configured — set one now")));
                return;
            }
            _pinRow.SetValue(hasPin ? "Configured" : "Not configured — set one now");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to query admin PIN status");
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => _pinRow.SetValue("Unknown (cloud offline)")));
                return;
            }
            _pinRow.SetValue("Unknown (cloud offline)");
        }
    }

    /// <summary>
    /// Null, empty or whitespace shows as "—". Anything else is trimmed, e.g. "  X  " shows as "X".
    /// </summary>
    internal static string FormatSerialDisplay(string? serial)
    {
        if (string.IsNullOrWhiteSpace(serial)) return "—";
        return serial.Trim();
    }

    /// <summary>
    /// Called by the main form after the serial change wizard completes.
    /// Writes the new value to the row immediately and shows a
    /// "restart to re-activate" status so the operator knows the change persisted.
    /// </summary>
    /// <param name="newSerial">
    /// The serial the wizard just persisted. Null falls back to
    /// <see cref="CloudClientOptions.NormalizedSerial"/>, which may still carry
    /// the old serial — pass the explicit value to show the new one.
    /// </param>
    public void NotifySerialChanged(string? newSerial = null)
    {
        // Callers may be on any thread; the row update is marshalled to the UI thread.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => NotifySerialChangedCore(newSerial)));
            return;
        }
        NotifySerialChangedCore(newSerial);
    }

    private void NotifySerialChangedCore(string? newSerial)
    {
        // A queued BeginInvoke can run after the pane was disposed.
        if (IsDisposed) return;
        // An explicit value wins because the options may still hold the serial from before the
        // change.
        var toRender = newSerial ?? _cloudOptions?.NormalizedSerial.Value;
        var display = FormatSerialDisplay(toRender);
        _serialKeyRow.SetValue(display);
        _serialKeyRow.SetStatus("Serial change pending — restart to re-activate", isError: false);
    }

    /// <summary>
    /// Called by the main form after a PIN change attempt and reflects the
    /// outcome on the Settings page (set status + re-read the
    /// "Configured / Not configured" indicator from the PIN service).
    /// </summary>
    public void NotifyPinChanged(bool success, string? statusMessage = null)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => NotifyPinChangedCore(success, statusMessage)));
            return;
        }
        NotifyPinChangedCore(success, statusMessage);
    }

    private void NotifyPinChangedCore(bool success, string? statusMessage)
    {
        if (IsDisposed) return;
        // Only success re-reads the PIN indicator. A failure leaves the last shown value.
        if (success)
        {
            _pinRow.SetStatus(statusMessage ?? "PIN updated", false);
            // Re-read the indicator so "Configured" / "Not configured"
            // stays current.
            _ = RefreshPinStatusAsync();
        }
        else
        {
            _pinRow.SetStatus(statusMessage ?? "PIN update failed", isError: true);
        }
    }
}
