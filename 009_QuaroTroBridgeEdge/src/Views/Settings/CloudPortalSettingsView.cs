/*
 * Provides a settings panel for viewing and changing the cloud portal login (email, phone,
 * password) through an injected cloud settings service. On each return to visibility it fetches
 * the current values, fills both the read-only "current" card and the editable form, and routes
 * the service result back to the UI thread with BeginInvoke when needed. Saving checks the form
 * locally first, sends only the non-empty fields, and on success keeps the newly entered password
 * in memory so it can be shown. Revealing that password is gated by subscribers of
 * RevealPasswordRequested, who answer through the event args. A lifetime cancellation token,
 * cancelled on dispose, ends pending service calls.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Windows.Forms;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Views.Settings;

/// <summary>
/// Cloud portal login settings view.
/// </summary>
public sealed class CloudPortalSettingsView : UserControl
{
    /// <summary>
    /// The pattern matches every non-digit character, so Replace with "" keeps only the digits:
    /// "(555) 123-4567" becomes "5551234567".
    /// </summary>
    private static readonly Regex DigitsOnly = new(@"[^0-9]", RegexOptions.Compiled);

    /// <summary>
    /// Passed to every service call and cancelled in Dispose, so pending loads and saves end with
    /// OperationCanceledException, which both callers swallow.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    private readonly IThemeProvider _theme;
    private readonly ICloudSettingsService _cloud;
    private readonly ILogger<CloudPortalSettingsView> _logger;
    
    /// <summary>
    /// Hides the success message 2500 ms after ShowInfo starts it. Errors are never timed out.
    /// </summary>
    private readonly System.Windows.Forms.Timer _flashTimer;
    private readonly TextBox _currentEmailBox;
    private readonly TextBox _currentPhoneBox;
    private readonly TextBox _currentPasswordBox;
    private readonly Button _revealButton;
    private readonly TextBox _emailBox;
    private readonly TextBox _phoneBox;
    private readonly TextBox _passwordBox;
    private readonly TextBox _confirmBox;
    private readonly Button _saveButton;
    private readonly Label _errorLabel;
    private readonly Label _infoLabel;

    /// <summary>
    /// Holds the last password this view saved successfully. The service result only reports
    /// whether a password exists, so this is the only value Reveal can display.
    /// </summary>
    private string? _lastSavedPassword;
    /// <summary>
    /// True while the current-password box shows plain text. ApplyGet reads it so a reload does not
    /// re-mask a revealed password.
    /// </summary>
    private bool _passwordRevealed;
    /// <summary>
    /// Stops Dispose from cancelling and disposing the token source and timer a second time.
    /// </summary>
    private bool _lifetimeDisposed;

    /// <summary>
    /// Handlers must call Grant or Deny on the args before returning. Otherwise GateInvoked is
    /// still false when OnRevealClicked checks it, and the reveal is refused.
    /// </summary>
    public event EventHandler<RevealPasswordEventArgs>? RevealPasswordRequested;

    public CloudPortalSettingsView(
        IThemeProvider theme,
        ICloudSettingsService cloud,
        ILogger<CloudPortalSettingsView> logger)
    {
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(cloud);
        ArgumentNullException.ThrowIfNull(logger);

        _theme = theme;
        _cloud = cloud;
        _logger = logger;

        // The view fills its host and scrolls, with a fixed 24-pixel inset around all content.
        BackColor = theme.Colors.Background;
        Dock = DockStyle.Fill;
        AutoScroll = true;
        Padding = new Padding(24);

        // -------------------------------------------------------------------
        // Title block
        // -------------------------------------------------------------------
        var titleLabel = new Label
        {
            Text = "Cloud Portal Login",
            Font = new Font(theme.FontFamily, theme.FontSizeTitle, FontStyle.Bold),
            ForeColor = theme.Colors.TextPrimary,
            Dock = DockStyle.Top,
            Height = 40
        };

        var descLabel = new Label
        {
            Text = "Configure the email, phone number, and password used to sign in to the cloud portal.",
            Font = new Font(theme.FontFamily, theme.FontSizeSmall),
            ForeColor = theme.Colors.TextSecondary,
            Dock = DockStyle.Top,
            Height = 24
        };

        var contentPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            AutoScroll = true,
            WrapContents = false,
            BackColor = theme.Colors.Background,
            Padding = new Padding(0, 8, 0, 0)
        };

        // -------------------------------------------------------------------
        // 1. Current Settings
        // -------------------------------------------------------------------
        var currentCard = CreateSectionPanel("Current Settings", 210);
        
        // Each read-only box sits 18 pixels below its caption label. The rows are spaced 56 pixels
        // apart (38, 94, 150).
        _currentEmailBox = CreateReadOnlyBox(new Point(12, 38), 440);
        AddLabel(currentCard, "Email:", new Point(12, 20));

        _currentPhoneBox = CreateReadOnlyBox(new Point(12, 94), 440);
        AddLabel(currentCard, "Phone:", new Point(12, 76));

        _currentPasswordBox = CreateReadOnlyBox(new Point(12, 150), 350);
        _currentPasswordBox.UseSystemPasswordChar = true;
        // Starts masked as a placeholder. ApplyGet later replaces it with the mask or "(not set)"
        // depending on HasPassword.
        _currentPasswordBox.Text = "••••••••";
        AddLabel(currentCard, "Password:", new Point(12, 132));

        _revealButton = new Button
        {
            Text = "Reveal",
            Font = new Font(theme.FontFamily, theme.FontSizeSmall, FontStyle.Bold),
            ForeColor = theme.Colors.TextPrimary,
            BackColor = theme.Colors.Surface,
            FlatStyle = FlatStyle.Flat,
            Size = new Size(82, 28),
            Location = new Point(370, 150),
            Cursor = Cursors.Hand
        };
        _revealButton.FlatAppearance.BorderColor = theme.Colors.Border;
        _revealButton.Click += OnRevealClicked;
        currentCard.Controls.AddRange(new Control[] { _currentEmailBox, _currentPhoneBox, _currentPasswordBox, _revealButton });

        // -------------------------------------------------------------------
        // 2. Edit Settings
        // -------------------------------------------------------------------
        var editCard = CreateSectionPanel("Edit Settings", 320);

        _emailBox = CreateEditableBox(new Point(12, 38), 440);
        AddLabel(editCard, "Email address:", new Point(12, 20));

        _phoneBox = CreateEditableBox(new Point(12, 94), 440);
        AddLabel(editCard, "Phone number:", new Point(12, 76));

        _passwordBox = CreateEditableBox(new Point(12, 150), 440);
        _passwordBox.UseSystemPasswordChar = true;
        // An empty password field is sent to the service as null, which the caption presents as
        // keeping the current password.
        AddLabel(editCard, "Password (leave blank to keep current):", new Point(12, 132));

        _confirmBox = CreateEditableBox(new Point(12, 206), 440);
        _confirmBox.UseSystemPasswordChar = true;
        AddLabel(editCard, "Confirm password:", new Point(12, 188));

        _saveButton = new Button
        {
            Text = "Save",
            Font = new Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = theme.Colors.AccentPrimary,
            FlatStyle = FlatStyle.Flat,
            Size = new Size(120, 36),
            Location = new Point(332, 244),
            Cursor = Cursors.Hand
        };
        _saveButton.FlatAppearance.BorderSize = 0;
        _saveButton.Click += OnSaveClicked;
        // The Save button sits at x 332 with width 120, so its right edge lines up with the
        // 440-wide boxes that start at x 12.
        editCard.Controls.AddRange(new Control[] { _emailBox, _phoneBox, _passwordBox, _confirmBox, _saveButton });

        // -------------------------------------------------------------------
        // Status Labels
        // -------------------------------------------------------------------
        _errorLabel = new Label
        {
            Text = "",
            Font = new Font(theme.FontFamily, theme.FontSizeSmall),
            ForeColor = theme.Colors.HealthRed,
            AutoSize = false,
            Size = new Size(540, 40),
            Visible = false,
            Margin = new Padding(0, 8, 0, 0)
        };

        _infoLabel = new Label
        {
            Text = "",
            Font = new Font(theme.FontFamily, theme.FontSizeSmall),
            ForeColor = theme.Colors.HealthGreen,
            AutoSize = false,
            Size = new Size(540, 20),
            Visible = false,
            Margin = new Padding(0, 4, 0, 0)
        };

        // -------------------------------------------------------------------
        // Arrange everything
        // -------------------------------------------------------------------
        contentPanel.Controls.Add(currentCard);
        contentPanel.Controls.Add(editCard);
        contentPanel.Controls.Add(_errorLabel);
        contentPanel.Controls.Add(_infoLabel);

        // WinForms docks the last-added controls first, so the title lands at the very top, the
        // description below it, and the fill panel takes the remaining space.
        Controls.Add(contentPanel);
        Controls.Add(descLabel);
        Controls.Add(titleLabel);

        _flashTimer = new System.Windows.Forms.Timer { Interval = 2500 };
        _flashTimer.Tick += OnFlashTimerTick;

        // Loading is tied to visibility, so settings are fetched again every time the view is
        // shown, not just once.
        VisibleChanged += OnVisibleChanged;
    }

    /// <summary>
    /// Builds a fixed-width 520 card in the surface color. The title label is created inside the
    /// card, and fields are placed by absolute coordinates relative to the card.
    /// </summary>
    private Panel CreateSectionPanel(string title, int height)
    {
        var panel = new Panel
        {
            Size = new Size(520, height),
            BackColor = _theme.Colors.Surface,
            Margin = new Padding(0, 0, 0, 12),
            Padding = new Padding(4, 4, 4, 12)
        };

        var label = new Label
        {
            Text = title,
            Font = new Font(_theme.FontFamily, _theme.FontSizeNormal, FontStyle.Bold),
            ForeColor = _theme.Colors.TextPrimary,
            AutoSize = true,
            Location = new Point(12, -26)
        };

        panel.Controls.Add(label);
        return panel;
    }

    /// <summary>
    /// Read-only boxes use the elevated surface color so they look different from the editable ones
    /// made by CreateEditableBox.
    /// </summary>
    private TextBox CreateReadOnlyBox(Point location, int width)
    {
        return new TextBox
        {
            ReadOnly = true,
            Font = new Font(_theme.FontFamily, _theme.FontSizeSmall),
            BackColor = _theme.Colors.SurfaceElevated,
            ForeColor = _theme.Colors.TextPrimary,
            BorderStyle = BorderStyle.FixedSingle,
            Location = location,
            Size = new Size(width, 24)
        };
    }

    private TextBox CreateEditableBox(Point location, int width)
    {
        return new TextBox
        {
            Font = new Font(_theme.FontFamily, _theme.FontSizeSmall),
            BackColor = _theme.Colors.Surface,
            ForeColor = _theme.Colors.TextPrimary,
            BorderStyle = BorderStyle.FixedSingle,
            Location = location,
            Size = new Size(width, 24)
        };
    }

    private void AddLabel(Panel parent, string text, Point location)
    {
        var label = new Label
        {
            Text = text,
            Font = new Font(_theme.FontFamily, _theme.FontSizeSmall),
            ForeColor = _theme.Colors.TextSecondary,
            AutoSize = true,
            Location = location
        };
        parent.Controls.Add(label);
    }

    /// <summary>
    /// Runs as an async void event handler. ReloadAsync catches its own exceptions, so nothing
    /// escapes to the message loop here.
    /// </summary>
    private async void OnVisibleChanged(object? sender, EventArgs e)
    {
        // Hiding the view, design-time hosting, and a disposed control do not trigger a fetch.
        if (!Visible || DesignMode || IsDisposed)
        {
            return;
        }
        await ReloadAsync();
    }

    internal async Task ReloadAsync()
    {
        try
        {
            // ConfigureAwait(false) lets the code after this await run on a pool thread. That is
            // why the UI updates below check InvokeRequired and marshal through BeginInvoke.
            var result = await _cloud.GetSettingsAsync(_lifetimeCts.Token).ConfigureAwait(false);

            // Disposal can happen while the request is in flight. Touching the controls after that
            // point would use disposed objects.
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => ApplyGet(result)));
                return;
            }

            ApplyGet(result);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // The exception detail goes only to the log. The user sees a fixed connectivity
            // message.
            _logger.LogWarning(ex, "Failed to load cloud portal settings");
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => ShowError("Unable to reach the cloud portal.")));
                return;
            }
            ShowError("Unable to reach the cloud portal.");
        }
    }

    /// <summary>
    /// A failed result leaves every field as it was and only shows the service message, or a
    /// default when that message is null.
    /// </summary>
    private void ApplyGet(CloudSettingsGetResult result)
    {
        if (!result.Success)
        {
            ShowError(result.ErrorMessage ?? "Could not load current settings.");
            return;
        }

        // Missing values read "(not set)" in the current card but leave the edit boxes empty. That
        // way Save does not send the placeholder text.
        _currentEmailBox.Text = result.Email ?? "(not set)";
        _currentPhoneBox.Text = result.Phone ?? "(not set)";
        
        _emailBox.Text = result.Email ?? string.Empty;
        _phoneBox.Text = result.Phone ?? string.Empty;

        // The password box is refreshed unless a cached password is currently revealed. Example:
        // after saving "abc12345", AfterSave reveals it and then reloads, and this check keeps the
        // plain text visible.
        if (!_passwordRevealed || string.IsNullOrEmpty(_lastSavedPassword))
        {
            _currentPasswordBox.UseSystemPasswordChar = result.HasPassword;
            _currentPasswordBox.Text = result.HasPassword ? "••••••••" : "(not set)";
        }
    }

    /// <summary>
    /// ConfigureAwait(false) here only affects the empty remainder of this handler. SaveAsync
    /// itself starts on the UI thread, where it reads the text boxes.
    /// </summary>
    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        await SaveAsync().ConfigureAwait(false);
    }

    internal async Task SaveAsync()
    {
        // Email is trimmed and phone is reduced to digits. The password and confirmation are
        // compared exactly as typed, including spaces.
        string email = _emailBox.Text?.Trim() ?? "";
        string phone = DigitsOnly.Replace(_phoneBox.Text?.Trim() ?? "", "");
        string password = _passwordBox.Text ?? "";
        string confirm = _confirmBox.Text ?? "";

        _errorLabel.Visible = false;
        _infoLabel.Visible = false;

        // An empty email is allowed through this check. The next check then requires at least one
        // of email or phone.
        if (!string.IsNullOrEmpty(email) && !IsValidEmail(email))
        {
            ShowError("Invalid email address format.");
            return;
        }

        if (string.IsNullOrEmpty(email) && string.IsNullOrEmpty(phone))
        {
            ShowError("Please provide either an email address or phone number for login.");
            return;
        }

        // Length and match checks apply only when a new password is entered. Example: "abc12345"
        // (8 characters) passes, while "abc1234" is rejected.
        if (!string.IsNullOrEmpty(password))
        {
            if (password.Length < 8)
            {
                ShowError("Password must be at least 8 characters long.");
                return;
            }
            if (!string.Equals(password, confirm, StringComparison.Ordinal))
            {
                ShowError("Passwords do not match.");
                return;
            }
        }

        // Disabling Save stops double submission while the request is in flight. The finally block
        // turns it back on unless the control was disposed.
        _saveButton.Enabled = false;
        try
        {
            // Empty fields become null so the service can tell "not provided" apart from an empty
            // value.
            var result = await _cloud.SetSettingsAsync(
                string.IsNullOrEmpty(email) ? null : email,
                string.IsNullOrEmpty(phone) ? null : phone,
                string.IsNullOrEmpty(password) ? null : password,
                _lifetimeCts.Token);

            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                // The submitted values are passed along so AfterSave can show exactly what was
                // sent rather than re-reading boxes the user may have edited meanwhile.
                BeginInvoke(new Action(() => AfterSave(result, email, phone, password)));
            }
            else
            {
                AfterSave(result, email, phone, password);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cloud portal save failed");
            ShowError("Save failed. Check connectivity and try again.");
        }
        finally
        {
            if (!IsDisposed)
            {
                _saveButton.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Updates the current card from the submitted values right away, caches and reveals a new
    /// password, clears both password boxes, then starts a reload without awaiting it.
    /// </summary>
    private void AfterSave(CloudSettingsSetResult result, string savedEmail, string savedPhone, string savedPassword)
    {
        if (!result.Success)
        {
            ShowError(result.ErrorMessage ?? "Save failed.");
            return;
        }

        _currentEmailBox.Text = string.IsNullOrEmpty(savedEmail) ? "(not set)" : savedEmail;
        _currentPhoneBox.Text = string.IsNullOrEmpty(savedPhone) ? "(not set)" : savedPhone;

        // When no new password was sent, the existing cache and reveal state stay as they were.
        if (!string.IsNullOrEmpty(savedPassword))
        {
            _lastSavedPassword = savedPassword;
            _currentPasswordBox.UseSystemPasswordChar = false;
            _currentPasswordBox.Text = savedPassword;
            _passwordRevealed = true;
            _revealButton.Text = "Hide";
        }

        _passwordBox.Clear();
        _confirmBox.Clear();

        ShowInfo("Settings saved.");
        // The discarded task needs no observer, because ReloadAsync catches its own exceptions.
        // The reload brings the card in line with what the service stored.
        _ = ReloadAsync();
    }

    /// <summary>
    /// Clicking while revealed hides the password. Clicking otherwise asks the event subscribers
    /// for permission and finishes in ApplyReveal once they answer.
    /// </summary>
    private void OnRevealClicked(object? sender, EventArgs e)
    {
        if (_passwordRevealed)
        {
            _currentPasswordBox.UseSystemPasswordChar = true;
            // Hiding shows the mask only when a password is cached. With no cache the box reads
            // "(not set)", which the check below then treats as having no password.
            _currentPasswordBox.Text = string.IsNullOrEmpty(_lastSavedPassword) ? "(not set)" : "••••••••";
            _passwordRevealed = false;
            _revealButton.Text = "Reveal";
            return;
        }

        if (_currentPasswordBox.Text == "(not set)")
        {
            ShowError("No password is currently set.");
            return;
        }

        // RunContinuationsAsynchronously keeps the await in CompleteRevealAsync from running
        // inline inside a subscriber's Grant or Deny call.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var args = new RevealPasswordEventArgs(tcs);

        RevealPasswordRequested?.Invoke(this, args);

        // This stays false when there are no subscribers, or when no subscriber answered during
        // the Invoke call.
        if (!args.GateInvoked)
        {
            ShowError("Reveal is not available (admin PIN gate missing).");
            return;
        }

        // The task is not awaited. CompleteRevealAsync catches gate failures itself and treats
        // them as a denial.
        _ = CompleteRevealAsync(tcs.Task);
    }

    private async Task CompleteRevealAsync(Task<bool> gateTask)
    {
        bool granted;
        try
        {
            // A faulted gate task counts as a denial and is logged, so the reveal state is never
            // left half-applied.
            granted = await gateTask.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reveal password gate failed");
            granted = false;
        }

        if (IsDisposed)
        {
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => ApplyReveal(granted)));
        }
        else
        {
            ApplyReveal(granted);
        }
    }

    /// <summary>
    /// Granting permission is not enough to show a password. Without a password saved in this
    /// view's lifetime there is nothing to display, so only a hint appears.
    /// </summary>
    private void ApplyReveal(bool granted)
    {
        if (!granted)
        {
            ShowError("Reveal denied.");
            return;
        }

        if (string.IsNullOrEmpty(_lastSavedPassword))
        {
            ShowInfo("Password is set but not cached. Change it to view the new value.");
            return;
        }

        _currentPasswordBox.UseSystemPasswordChar = false;
        _currentPasswordBox.Text = _lastSavedPassword;
        _passwordRevealed = true;
        _revealButton.Text = "Hide";
        ShowInfo("Password revealed.");
    }

    /// <summary>
    /// Errors replace any info message and stop the hide timer, so an error stays until the next
    /// ShowInfo or until SaveAsync clears it.
    /// </summary>
    private void ShowError(string message)
    {
        _errorLabel.Text = message;
        _errorLabel.Visible = true;
        _infoLabel.Visible = false;
        _flashTimer.Stop();
    }

    /// <summary>
    /// Restarting the timer gives each new message the full 2500 ms. The timer starts only once the
    /// control has a window handle.
    /// </summary>
    private void ShowInfo(string message)
    {
        _infoLabel.Text = message;
        _infoLabel.Visible = true;
        _errorLabel.Visible = false;
        _flashTimer.Stop();
        if (IsHandleCreated)
        {
            _flashTimer.Start();
        }
    }

    private void OnFlashTimerTick(object? sender, EventArgs e)
    {
        _flashTimer.Stop();
        _infoLabel.Visible = false;
    }

    private static bool IsValidEmail(string email)
    {
        try
        {
            var addr = new System.Net.Mail.MailAddress(email);
            return string.Equals(addr.Address, email, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Managed cleanup runs once. Event handlers are detached and the timer is disposed before the
    /// token is cancelled, then the base control disposes its children.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !_lifetimeDisposed)
        {
            _lifetimeDisposed = true;
            VisibleChanged -= OnVisibleChanged;
            _flashTimer.Tick -= OnFlashTimerTick;
            _flashTimer.Dispose();
            _lifetimeCts.Cancel();
            _lifetimeCts.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// These internal members expose label, box and flag state, and drive the private flows
    /// directly, so tests can run save, reload and reveal without user input.
    /// </summary>
    internal bool ErrorVisibleForTesting => _errorLabel.Visible;
    internal string ErrorTextForTesting => _errorLabel.Text;
    internal bool InfoVisibleForTesting => _infoLabel.Visible;
    internal string InfoTextForTesting => _infoLabel.Text;
    internal string CurrentEmailForTesting => _currentEmailBox.Text;
    internal string CurrentPhoneForTesting => _currentPhoneBox.Text;
    internal string CurrentPasswordDisplayForTesting => _currentPasswordBox.Text;
    internal bool CurrentPasswordMaskedForTesting => _currentPasswordBox.UseSystemPasswordChar;
    internal bool RevealedForTesting => _passwordRevealed;

    internal void SetEditFieldsForTesting(string email, string phone, string password, string confirm)
    {
        _emailBox.Text = email;
        _phoneBox.Text = phone;
        _passwordBox.Text = password;
        _confirmBox.Text = confirm;
    }

    internal Task SaveForTesting() => SaveAsync();
    internal Task ReloadForTesting() => ReloadAsync();
    internal void TriggerRevealForTesting() => OnRevealClicked(this, EventArgs.Empty);
    internal void ApplyRevealForTesting(bool granted) => ApplyReveal(granted);

    internal void SetCurrentPasswordDisplayForTesting(string text, bool masked)
    {
        _currentPasswordBox.Text = text;
        _currentPasswordBox.UseSystemPasswordChar = masked;
    }

    /// <summary>
    /// Sets the in-memory password that ApplyReveal shows and OnRevealClicked's hide branch checks.
    /// </summary>
    internal void SetCachedPasswordForTesting(string? password) => _lastSavedPassword = password;
}

/// <summary>
/// Carries a one-shot permission answer from a RevealPasswordRequested subscriber back to the view.
/// The view waits on the wrapped task while GateInvoked records that an answer was given.
/// </summary>
public sealed class RevealPasswordEventArgs : EventArgs
{
    private readonly TaskCompletionSource<bool> _tcs;

    internal RevealPasswordEventArgs(TaskCompletionSource<bool> tcs) => _tcs = tcs;

    public Task<bool> GateTask => _tcs.Task;

    /// <summary>
    /// Set by Grant or Deny. The view reads it right after raising the event to decide whether a
    /// gate exists.
    /// </summary>
    internal bool GateInvoked { get; private set; }

    public void Grant()
    {
        GateInvoked = true;
        // TrySetResult makes the first answer final. A later Grant or Deny still sets GateInvoked
        // but cannot change the result.
        _tcs.TrySetResult(true);
    }

    public void Deny()
    {
        GateInvoked = true;
        _tcs.TrySetResult(false);
    }
}
