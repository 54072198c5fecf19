/*
 * Themed modal text prompt that is reconfigured through Configure before each ShowDialog.
 * Configure copies the options into the controls, resets Result and clears any error. TryAccept,
 * which backs both the OK button and ValidateForTesting, runs trimming, required, minimum length,
 * regex and validator checks in that order. The first failure shows its message and returns None,
 * leaving the dialog open. The error and hint labels share one slot: ShowError hides the hint, and
 * ClearError, run on each edit, brings it back. Separate flags record which label is meant to be
 * visible.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Forms;
/// <summary>
/// General-purpose in-app text input modal (label above the field,
/// borderless themed card). A single configurable instance is set up with
/// <see cref="InputOverlay.Configure"/> and then shown with
/// <see cref="Form.ShowDialog()"/>.
///
/// Validation is plugged in via <see cref="InputOverlayOptions"/>:
/// required-non-empty, minimum length, an allowed-chars regex, trimming,
/// and an open-ended <see cref="InputOverlayOptions.Validator"/> callback
/// that returns a user-facing error string (empty/null = ok). On invalid
/// input the modal stays open and the error renders below the field.
///
/// On accept the value is exposed via <see cref="Result"/> and the
/// dialog returns <see cref="DialogResult.OK"/>; cancel returns
/// <see cref="DialogResult.Cancel"/> with <see cref="Result"/> null.
/// Callers must read Result only when DialogResult == OK.
///
/// All chrome and fonts are driven by <see cref="IThemeProvider"/>.
/// </summary>
public sealed class InputOverlay : Form
{
    /// <summary>
    /// Win32 insert-after value for the top-most band, passed to SetWindowPos in OnShown.
    /// </summary>
    private static readonly IntPtr HWND_TOPMOST = new(-1);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(
        IntPtr hWnd, IntPtr hWndInsertAfter,
        int X, int Y, int cx, int cy, uint uFlags);
    /// <summary>
    /// NOMOVE and NOSIZE make SetWindowPos ignore the zero coordinates and change only z-order and
    /// visibility.
    /// </summary>
    private const uint SWP_NOMOVE   = 0x0002;
    private const uint SWP_NOSIZE   = 0x0001;
    private const uint SWP_SHOWWINDOW = 0x0040;

    private const int DialogWidth = 520;
    private const int DialogHeight = 240;

    private readonly ILogger<InputOverlay> _logger;
    private readonly IThemeProvider _theme;

    /// <summary>
    /// The text box swaps between these two theme colours on focus and blur.
    /// </summary>
    private readonly Color _inputBack;
    private readonly Color _inputFocusBack;

    private readonly Label _messageLabel;
    private readonly TextBox _input;
    private readonly Label _errorLabel;
    private readonly Label _hintLabel;
    private readonly Button _okButton;
    private readonly Button _cancelButton;

    /// <summary>
    /// Options are read again at accept time by TryAccept and ClearError, not only in Configure.
    /// </summary>
    private InputOverlayOptions _options = InputOverlayOptions.Default;
    /// <summary>
    /// These mirror the intended state because a child's Visible reports false while the form
    /// itself is not shown, as in tests.
    /// </summary>
    private bool _errorIntendedVisible = false;
    private bool _hintIntendedVisible  = false;

    public InputOverlay(ILogger<InputOverlay> logger, IThemeProvider theme)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _theme  = theme  ?? throw new ArgumentNullException(nameof(theme));

        var c = _theme.Colors;
        _inputBack = c.Background;
        _inputFocusBack = c.Surface;

        Size = new Size(DialogWidth, DialogHeight);
        ThemedDialogChrome.ApplyBorderlessCard(this, _theme, "Input Required");
        DoubleBuffered = true;

        _messageLabel = new Label
        {
            AutoSize = false,
            Location = new Point(24, 18),
            Size = new Size(DialogWidth - 50, 44),
            Font = new Font(_theme.FontFamily, _theme.FontSizeNormal),
            ForeColor = c.TextPrimary,
            TextAlign = ContentAlignment.TopLeft,
            BackColor = Color.Transparent,
            Text = "Enter value",
        };
        Controls.Add(_messageLabel);

        _input = new TextBox
        {
            Location = new Point(24, 68),
            Size = new Size(DialogWidth - 50, 30),
        };
        ThemedDialogChrome.StyleTextInput(_input, _theme);
        _input.Font = new Font(_theme.FontFamily, _theme.FontSizeLarge);
        _input.GotFocus  += (_, _) => _input.BackColor = _inputFocusBack;
        _input.LostFocus += (_, _) => _input.BackColor = _inputBack;
        _input.TextChanged += OnInputChanged;
        Controls.Add(_input);

        // Error and hint both sit at y 108; ShowError and ClearError keep at most one of them
        // visible.
        _errorLabel = new Label
        {
            AutoSize = false,
            Location = new Point(24, 108),
            Size = new Size(DialogWidth - 50, 22),
            Font = new Font(_theme.FontFamily, _theme.FontSizeSmall, FontStyle.Bold),
            ForeColor = c.HealthRed,
            BackColor = Color.Transparent,
            Text = string.Empty,
            Visible = false,
        };
        Controls.Add(_errorLabel);

        _hintLabel = new Label
        {
            AutoSize = false,
            Location = new Point(24, 108),
            Size = new Size(DialogWidth - 50, 22),
            Font = new Font(_theme.FontFamily, _theme.FontSizeSmall),
            ForeColor = c.TextSecondary,
            BackColor = Color.Transparent,
            Text = string.Empty,
            Visible = false,
        };
        Controls.Add(_hintLabel);

        // Has no DialogResult, so the click closes the dialog only when TryAccept succeeds;
        // AcceptButton makes Enter click it.
        _okButton = new Button
        {
            Text = "OK",
            Size = new Size(110, 36),
            Location = new Point(DialogWidth - 270, DialogHeight - 62),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
        };
        ThemedDialogChrome.StylePrimaryButton(_okButton, _theme);
        _okButton.Click += OnOkClicked;
        Controls.Add(_okButton);
        AcceptButton = _okButton;

        // DialogResult Cancel makes a click end the modal with Cancel without a handler, and
        // CancelButton maps Esc to it; Result stays null from Configure.
        _cancelButton = new Button
        {
            Text = "Cancel",
            Size = new Size(110, 36),
            Location = new Point(DialogWidth - 140, DialogHeight - 62),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            DialogResult = DialogResult.Cancel,
        };
        ThemedDialogChrome.StyleSecondaryButton(_cancelButton, _theme);
        Controls.Add(_cancelButton);
        CancelButton = _cancelButton;

        Shown += OnShown;
    }

    /// <summary>
    /// Set only by a successful TryAccept and reset to null by Configure.
    /// </summary>
    public string? Result { get; private set; }

    /// <summary>
    /// Apply <paramref name="options"/> to the dialog. Must be called
    /// before <see cref="Form.ShowDialog()"/>.
    /// </summary>
    public InputOverlay Configure(InputOverlayOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;

        // A blank or whitespace-only title falls back to the default caption.
        Text = string.IsNullOrWhiteSpace(options.Title) ? "Input Required" : options.Title;
        _messageLabel.Text = options.Message ?? string.Empty;
        _input.Text = options.InitialValue ?? string.Empty;
        _input.PlaceholderText = options.Placeholder ?? string.Empty;
        _input.UseSystemPasswordChar = options.UsePasswordChar;
        _input.CharacterCasing = options.CharacterCasing;
        // Zero or negative means no limit from the options, so the TextBox default of 32,767 is
        // used.
        _input.MaxLength = options.MaxLength > 0 ? options.MaxLength : 32_767;
        _okButton.Text = string.IsNullOrWhiteSpace(options.OkLabel) ? "OK" : options.OkLabel;
        _cancelButton.Text = string.IsNullOrWhiteSpace(options.CancelLabel) ? "Cancel" : options.CancelLabel;

        if (!string.IsNullOrWhiteSpace(options.Hint))
        {
            _hintLabel.Text = options.Hint;
            _hintLabel.Visible = true;
            _hintIntendedVisible = true;
        }
        else
        {
            _hintLabel.Visible = false;
            _hintIntendedVisible = false;
        }

        // Any error from a previous use is removed and the hint restored; Result is cleared so an
        // earlier accepted value cannot leak into this use.
        ClearError();
        Result = null;

        // Returning this allows Configure(options).ShowDialog() in one expression.
        return this;
    }

    // ---------- Test accessors ----------

    public string CurrentInputForTesting => _input.Text;
    public string MessageTextForTesting => _messageLabel.Text;
    public string TitleForTesting => Text;
    public string ErrorTextForTesting => _errorLabel.Text;
    /// <summary>
    /// Report the intended-visibility flags rather than the labels' Visible property.
    /// </summary>
    public bool ErrorVisibleForTesting => _errorIntendedVisible;
    public string HintTextForTesting => _hintLabel.Text;
    public bool HintVisibleForTesting => _hintIntendedVisible;
    public string OkLabelForTesting => _okButton.Text;
    public string CancelLabelForTesting => _cancelButton.Text;

    /// <summary>
    /// Test-only entry that drives the OK-button logic without ShowDialog.
    /// Sets the input to <paramref name="value"/> and returns the
    /// DialogResult that would be reported. Does NOT close the form.
    /// </summary>
    public DialogResult ValidateForTesting(string? value)
    {
        // Setting the text fires TextChanged, which clears any error left from a prior call.
        _input.Text = value ?? string.Empty;
        return TryAccept(closeOnAccept: false);
    }

    private void OnShown(object? sender, EventArgs e)
    {
        ScreenFit.Apply(this, 0.9f);
        try
        {
            SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
            // Activating and focusing sends typing to the field; SelectAll makes the first
            // keystroke replace any initial value.
            Activate();
            _input.Focus();
            _input.SelectAll();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "InputOverlay SetWindowPos(HWND_TOPMOST) failed");
        }
    }

    private void OnInputChanged(object? sender, EventArgs e)
    {
        // An error disappears as soon as the user edits, and the hint returns.
        if (_errorLabel.Visible)
        {
            ClearError();
        }
    }

    private void OnOkClicked(object? sender, EventArgs e)
    {
        TryAccept(closeOnAccept: true);
    }

    private DialogResult TryAccept(bool closeOnAccept)
    {
        var raw = _input.Text ?? string.Empty;
        // Every check and the final Result use this candidate; with TrimInput, "  ab " becomes
        // "ab".
        var candidate = _options.TrimInput ? raw.Trim() : raw;

        // IsNullOrEmpty runs after trimming, so "   " fails when TrimInput is on and passes when
        // it is off.
        if (_options.Required && string.IsNullOrEmpty(candidate))
        {
            ShowError(string.IsNullOrWhiteSpace(_options.RequiredMessage)
                ? "A value is required."
                : _options.RequiredMessage);
            return DialogResult.None;
        }

        // MinLength 3 with "ab" shows "Must be at least 3 characters."; MinLength 1 uses the
        // singular "character".
        if (_options.MinLength > 0 && candidate.Length < _options.MinLength)
        {
            ShowError($"Must be at least {_options.MinLength} character{(_options.MinLength == 1 ? string.Empty : "s")}.");
            return DialogResult.None;
        }

        if (!string.IsNullOrEmpty(_options.AllowedCharsRegex))
        {
            try
            {
                // IsMatch succeeds if any part of the input matches, so a pattern must be anchored
                // to constrain the whole value; [0-9]+ accepts "a1".
                if (!Regex.IsMatch(candidate, _options.AllowedCharsRegex))
                {
                    ShowError(string.IsNullOrWhiteSpace(_options.FormatErrorMessage)
                        ? "Invalid format."
                        : _options.FormatErrorMessage);
                    return DialogResult.None;
                }
            }
            catch (ArgumentException ex)
            {
                // An invalid pattern is logged and the regex check skipped, so the input moves on
                // to the validator.
                _logger.LogWarning(ex, "InputOverlay regex match failed for pattern {Pattern}",
                    _options.AllowedCharsRegex);
            }
        }

        if (_options.Validator is not null)
        {
            string? err;
            try
            {
                err = _options.Validator(candidate);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "InputOverlay validator threw");
                // A throwing validator counts as a failure: the user sees a generic message and
                // the dialog stays open.
                err = "Validation failed. Check logs.";
            }
            if (!string.IsNullOrWhiteSpace(err))
            {
                ShowError(err);
                return DialogResult.None;
            }
        }

        // Result is stored before DialogResult, so it is in place when the modal loop ends.
        Result = candidate;
        DialogResult = DialogResult.OK;
        if (closeOnAccept)
        {
            Close();
        }
        return DialogResult.OK;
    }

    private void ShowError(string message)
    {
        // The hint shares the error's slot, so it is hidden first.
        _hintLabel.Visible = false;
        _hintIntendedVisible = false;
        // A null or empty message leaves the error label hidden.
        _errorLabel.Text = message ?? string.Empty;
        var visible = !string.IsNullOrEmpty(message);
        _errorLabel.Visible = visible;
        _errorIntendedVisible = visible;
    }

    private void ClearError()
    {
        _errorLabel.Text = string.Empty;
        _errorLabel.Visible = false;
        _errorIntendedVisible = false;
        // The hint comes back only when the current options have one, judged from the options
        // rather than the label text.
        if (!string.IsNullOrWhiteSpace(_options.Hint))
        {
            _hintLabel.Visible = true;
            _hintIntendedVisible = true;
        }
    }
}
