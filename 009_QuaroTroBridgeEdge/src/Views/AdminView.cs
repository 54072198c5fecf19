/*
 * A WinForms admin panel that keeps its tabs hidden until a PIN check succeeds. When the view
 * loads it shows a PIN overlay through the hosting shell window. It then asks the admin PIN
 * service whether a PIN exists and, if so, verifies the entered one, reducing the result to one of
 * four outcomes. Only a verified outcome hides the lock label and reveals the tab control; every
 * other outcome shows an error alert and leaves the view locked. A tab requested before unlock is
 * held and applied once the view unlocks.
 */
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Theme;
using QuaroTro.Bridge.Edge.Views.Admin;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Views;

public sealed class AdminView : UserControl
{
    private readonly IThemeProvider _theme;
    private readonly ILogger<AdminView> _logger;
    private readonly IAdminPinService _adminPin;
    private readonly ChargebackTabView _chargebackTab;
    private readonly TabControl _tabControl;
    private readonly Label _lockLabel;
    /// <summary>
    /// Set to true only on a verified PIN and never cleared here, so once unlocked, later calls to
    /// RequestPinAsync return at once and SelectTab applies immediately.
    /// </summary>
    private bool _unlocked;
    /// <summary>
    /// Holds only the latest request made while locked; each SelectTab call before unlock
    /// overwrites the previous value.
    /// </summary>
    private AdminTab? _pendingTab;

    #region Constructor

    public AdminView(
        IThemeProvider theme,
        ILogger<AdminView> logger,
        IAdminPinService adminPin,
        ChargebackTabView chargebackTab)
    {
        _theme = theme;
        _logger = logger;
        // Only the PIN service is null-checked; the other dependencies are stored as given.
        _adminPin = adminPin ?? throw new ArgumentNullException(nameof(adminPin));
        _chargebackTab = chargebackTab;

        BackColor = theme.Colors.Background;
        Dock = DockStyle.Fill;

        _lockLabel = new Label
        {
            Text = "Admin access requires PIN verification",
            Font = new Font(theme.FontFamily, theme.FontSizeLarge),
            ForeColor = theme.Colors.TextSecondary,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
        };

        _tabControl = new TabControl
        {
            Dock = DockStyle.Fill,
            Font = new Font(theme.FontFamily, theme.FontSizeNormal),
            Visible = false,
        };

        _tabControl.TabPages.AddRange(new[]
        {
            WrapTab("Chargeback", _chargebackTab),
        });

        // Both controls fill the view, and the tab control starts hidden, so the lock label is
        // what shows until unlock flips the two visibilities.
        Controls.Add(_tabControl);
        Controls.Add(_lockLabel);

        // The prompt starts on Load rather than in the constructor because FindForm needs the
        // control to be placed on a form first.
        Load += async (_, _) => await RequestPinAsync();
    }

    #endregion

    #region Tab content

    private TabPage WrapTab(string caption, UserControl content)
    {
        var page = new TabPage(caption)
        {
            BackColor = _theme.Colors.Background,
            Padding = new Padding(0),
        };
        // Docking the content to fill makes it resize with its tab page.
        content.Dock = DockStyle.Fill;
        page.Controls.Add(content);
        return page;
    }

    #endregion

    #region PIN unlock


    /// <summary>
    /// Shows the PIN overlay, verifies the entered PIN and unlocks the tabs
    /// on success. A tab requested before unlock is selected then.
    /// </summary>
    private async Task RequestPinAsync()
    {
        if (_unlocked)
        {
            return;
        }

        var form = FindForm();
        // Outside a ShellWindow there is nowhere to show the overlay, so the method returns
        // quietly and the view stays locked.
        if (form is not QuaroTro.Bridge.Edge.Forms.ShellWindow shell)
        {
            return;
        }

        var overlay = new QuaroTro.Bridge.Edge.Overlays.PinOverlay(_theme);
        shell.ShowOverlay(overlay);
        var pin = await overlay.GetPinAsync();
        // The PIN overlay is removed before verification, so any alert shown afterwards is not
        // stacked on top of it.
        shell.HideOverlay();

        // A null or empty PIN counts as a cancel, and the service is not called.
        if (string.IsNullOrEmpty(pin))
        {
            _logger.LogInformation("Admin view PIN prompt cancelled");
            return;
        }

        var outcome = await VerifyPinAsync(pin);

        switch (outcome)
        {
            case AdminUnlockOutcome.ServiceUnavailable:
                _logger.LogWarning("Admin view PIN verification unavailable");
                ShowAlert(
                    shell,
                    title: "Server Unavailable",
                    body: "Could not reach the server to verify your PIN. Please check your internet connection and try again.");
                return;

            case AdminUnlockOutcome.NoPinConfigured:
                _logger.LogWarning("Admin view unlock denied: no admin PIN configured for this tenant");
                ShowAlert(
                    shell,
                    title: "No PIN Configured",
                    body: "This venue has no admin PIN set, so Admin cannot be unlocked. Set an admin PIN in the Cloud Portal, then try again.");
                return;

            case AdminUnlockOutcome.Rejected:
            // Any outcome not listed explicitly is handled like a wrong PIN.
            default:
                _logger.LogWarning("Admin view PIN rejected");
                ShowAlert(
                    shell,
                    title: "Access Denied",
                    body: "The PIN you entered is not correct.");
                return;

            case AdminUnlockOutcome.Verified:
                _unlocked = true;
                _lockLabel.Visible = false;
                _tabControl.Visible = true;

                // The pending tab is cleared before it is applied, so a later unlock path cannot
                // reapply a stale request.
                if (_pendingTab is { } pending)
                {
                    _pendingTab = null;
                    ApplyTabSelection(pending);
                }

                _logger.LogInformation("Admin view unlocked");
                return;
        }
    }

    /// <summary>
    /// Asks nav to land here on a specific tab. Safe to call before
    /// unlock — the value is stored and applied after PIN verification.
    /// Safe to call after unlock — applied immediately.
    ///
    /// Out-of-range indexes are logged and ignored.
    /// </summary>
    public void SelectTab(AdminTab tab)
    {
        if (_unlocked)
        {
            ApplyTabSelection(tab);
            return;
        }

        _pendingTab = tab;
    }

    private void ApplyTabSelection(AdminTab tab)
    {
        int index = (int)tab;
        // With a single Chargeback page the only valid index is 0; an AdminTab value that casts to
        // 1 logs a warning and leaves the current selection unchanged.
        if (index < 0 || index >= _tabControl.TabPages.Count)
        {
            _logger.LogWarning(
                "AdminView.SelectTab: tab index {Index} ({Tab}) out of range [0..{Count})",
                index, tab, _tabControl.TabPages.Count);
            return;
        }

        _tabControl.SelectedIndex = index;
    }

    /// <summary>
    /// Read-only hooks that expose the selected index and unlock visibility to tests.
    /// </summary>
    internal int SelectedTabIndexForTesting => _tabControl.SelectedIndex;

    internal bool TabControlVisibleForTesting => _tabControl.Visible;


    /// <summary>
    /// Three-way verify against the admin PIN: no PIN configured → NoPinConfigured;
    /// verification unavailable or failing → ServiceUnavailable; wrong PIN → Rejected.
    /// </summary>
    private async Task<AdminUnlockOutcome> VerifyPinAsync(string pin)
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured UI context, which RequestPinAsync
            // relies on when it updates controls after this method returns.
            var hasPin = await _adminPin.HasPinAsync().ConfigureAwait(true);
            // Presence is checked first, so a tenant without a PIN gets its own message and no
            // verify call is made.
            if (!hasPin)
            {
                return AdminUnlockOutcome.NoPinConfigured;
            }

            var result = await _adminPin.VerifyPinAsync(pin).ConfigureAwait(true);
            // Any verification result other than Verified or ServiceUnavailable maps to Rejected.
            return result switch
            {
                PinVerificationResult.Verified => AdminUnlockOutcome.Verified,
                PinVerificationResult.ServiceUnavailable => AdminUnlockOutcome.ServiceUnavailable,
                _ => AdminUnlockOutcome.Rejected,
            };
        }
        catch (Exception ex)
        {
            // An exception from either service call becomes ServiceUnavailable, so the user sees
            // the server-unavailable alert rather than a crash.
            _logger.LogWarning(
                ex,
                "Admin view PIN verification threw; treating as service unavailable");
            return AdminUnlockOutcome.ServiceUnavailable;
        }
    }

    /// <summary>
    /// Shows a themed error alert over the admin view. Non-fatal: a UI show
    /// failure must not crash the lock flow.
    /// </summary>
    private void ShowAlert(
        QuaroTro.Bridge.Edge.Forms.ShellWindow shell,
        string title,
        string body)
    {
        try
        {
            // The alert is filled in before it is handed to the shell; failures in either step are
            // only logged, so the view simply stays locked.
            var alert = new QuaroTro.Bridge.Edge.Overlays.AlertOverlay(_theme);
            alert.ShowAlert(
                title,
                body,
                QuaroTro.Bridge.Edge.Overlays.AlertOverlay.AlertIcon.Error);
            shell.ShowOverlay(alert);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Admin view could not show alert title={Title}",
                title);
        }
    }

    // Internal outcome of the admin-PIN presence+verify path.
    private enum AdminUnlockOutcome
    {
        /// <summary>
        /// Only Verified unlocks the view; the other three values each select a different alert in
        /// RequestPinAsync.
        /// </summary>
        Verified,
        Rejected,
        ServiceUnavailable,
        NoPinConfigured,
    }

    #endregion
}
