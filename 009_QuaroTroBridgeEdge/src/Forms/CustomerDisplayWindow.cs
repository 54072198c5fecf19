using System.Drawing;
using System.Windows.Forms;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Forms;

/// <summary>
/// Secondary-monitor window showing large-format scan results.
///
/// Per Spec 02 §6.7: displays the same verdict outcome as the operator
/// UI, but without operator controls or ID-detail panels.
///
/// Subscribes to PipelineEvents.SessionCompleted and projects each session's
/// decision verdict into a full-width banner.
///
/// Monitor positioning generalises spec 02 §6.7's "first non-main monitor"
/// rule: ui.customerDisplayMonitorIndex (default -1 = auto) lets deployers
/// pin the customer view to a specific monitor when the auto-pick lands on
/// the wrong screen. CustomerDisplayPresenter drives open/close from that
/// setting and from runtime user-settings edits.
/// </summary>
public sealed class CustomerDisplayWindow : System.Windows.Forms.Form
{
    private readonly IThemeProvider _theme;
    private readonly PipelineEvents _events;
    private readonly IUiScale? _uiScale;
    private readonly System.Windows.Forms.Panel _verdictPanel;
    private readonly System.Windows.Forms.Label _statusLabel;
    private readonly System.Windows.Forms.Label _welcomeLabel;
    private readonly PictureBox _logoPicture;

    /// <summary>
    /// UiScaleHost: scale spec-px layout against current monitor DPI.
    /// Defaults keep behaviour identical when no IUiScale is provided (tests, fallback wiring).
    /// </summary>
    private int S(int px) => _uiScale?.Scale(px) ?? px;

    /// <summary>
    /// Example: a factor of 1.5 turns 48 pt into 72 pt. The result is never below 1 pt.
    /// </summary>
    private float SPt(float pt) => _uiScale is not null ? System.Math.Max(1f, pt * _uiScale.Factor) : pt;

    public CustomerDisplayWindow(IThemeProvider theme, PipelineEvents events, IUiScale? uiScale = null)
    {
        _theme = theme;
        _events = events;
        _uiScale = uiScale;
        Text = "QuaroTro - Customer Display";
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
        WindowState = System.Windows.Forms.FormWindowState.Maximized;
        BackColor = theme.Colors.Background;
        ShowInTaskbar = false;

        _logoPicture = new PictureBox
        {
            Dock = System.Windows.Forms.DockStyle.Top,
            Height = S(200),
            SizeMode = PictureBoxSizeMode.CenterImage,
            BackColor = System.Drawing.Color.Transparent,
        };
        _welcomeLabel = new System.Windows.Forms.Label
        {
            Text = "WELCOME",
            ForeColor = theme.Colors.TextPrimary,
            Font = new System.Drawing.Font(theme.FontFamily, SPt(48), System.Drawing.FontStyle.Bold),
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Dock = System.Windows.Forms.DockStyle.Fill,
            AutoSize = false,
        };
        _verdictPanel = new System.Windows.Forms.Panel
        {
            Dock = System.Windows.Forms.DockStyle.Bottom,
            // Tall enough that the verdict word reads at the same visual
            // weight as the logo on a customer-facing monitor.
            Height = S(120),
            BackColor = theme.Colors.Surface,
        };
        _statusLabel = new System.Windows.Forms.Label
        {
            Text = string.Empty,
            ForeColor = theme.Colors.TextPrimary,
            Font = new System.Drawing.Font(theme.FontFamily, SPt(36), System.Drawing.FontStyle.Bold),
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Dock = System.Windows.Forms.DockStyle.Fill,
            AutoSize = false,
        };

        _verdictPanel.Controls.Add(_statusLabel);
        // Docking lays out from the last-added control. The logo takes the top and the panel the
        // bottom, then the Fill label takes what remains, so this add order matters.
        Controls.Add(_welcomeLabel);
        Controls.Add(_verdictPanel);
        Controls.Add(_logoPicture);

        // Unsubscribed in Dispose so PipelineEvents holds no reference to a disposed window.
        _events.SessionCompleted += OnSessionCompleted;
    }

    private void OnSessionCompleted(object? sender, ScanSession session)
    {
        if (InvokeRequired)
        {
            // Invoke is synchronous: the raising thread waits until the banner is updated.
            Invoke(new System.Action(() => OnSessionCompleted(sender, session)));
            return;
        }

        // A session with no decision shows the error colour and "PLEASE SEE STAFF".
        DecisionVerdict verdict = session.Decision?.Verdict ?? DecisionVerdict.Error;
        _verdictPanel.BackColor = verdict switch
        {
            DecisionVerdict.Allow => _theme.Colors.VerdictAllow,
            DecisionVerdict.Deny => _theme.Colors.VerdictDeny,
            DecisionVerdict.ManualReview => _theme.Colors.VerdictReview,
            _ => _theme.Colors.VerdictError,
        };

        _statusLabel.Text = verdict switch
        {
            DecisionVerdict.Allow => "APPROVED",
            DecisionVerdict.Deny => "SEE STAFF",
            DecisionVerdict.ManualReview => "PLEASE WAIT",
            _ => "PLEASE SEE STAFF",
        };
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _events.SessionCompleted -= OnSessionCompleted;
        }
        base.Dispose(disposing);
    }
}
