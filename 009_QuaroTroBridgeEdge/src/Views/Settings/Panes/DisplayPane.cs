/*
 * Builds a settings pane with a title and one row that shows and flips the stored profile-image
 * flag. The row's value and button text are filled from the settings store when the Load event
 * fires, and again after every toggle. A click reloads the settings, saves a copy with the flag
 * inverted, then re-reads the store so the row reflects what was persisted. Failures are logged
 * and shown as the row's status.
 */
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Views.Settings.Panes;

/// <summary>
/// Display category. Currently hosts the profile-image-visibility toggle.
/// </summary>
public sealed class DisplayPane : SettingsPane
{
    private readonly IThemeProvider _theme;
    private readonly IUserSettingsStore _userSettings;
    private readonly ILogger<DisplayPane> _logger;
    private readonly SettingRow _profileImageRow;

    /// <summary>Initializes a new instance of the <see cref="DisplayPane"/> class.</summary>
    public DisplayPane(
        IThemeProvider theme,
        IUserSettingsStore userSettings,
        ILogger<DisplayPane> logger)
    {
        _theme = theme;
        _userSettings = userSettings;
        _logger = logger;

        BackColor = theme.Colors.Background;
        Padding = new Padding(24);

        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = theme.Colors.Background,
        };

        flow.Controls.Add(BuildTitle("Display"));

        // Profile image visibility toggle
        _profileImageRow = new SettingRow(theme,
            labelText: "Profile image on verdict",
            helperText: "Show the cropped face / profile image on the scan result view. When disabled, " +
                        "ScanResultView renders a text-only verdict (for privacy-sensitive deployments).",
            actionText: "Toggle",
            sensitive: false);
        // The pane keeps no copy of the flag; each click works from a fresh Load of the store.
        _profileImageRow.ActionClicked += OnToggleProfileImage;
        flow.Controls.Add(_profileImageRow);

        Controls.Add(flow);

        // Values are filled here rather than in the constructor, so the store is first read when
        // the Load event fires.
        Load += (_, _) => RefreshValues();
    }

    /// <inheritdoc />
    public override SettingsCategory Category => SettingsCategory.Display;

    /// <inheritdoc />
    public override string Title => "Display";

    /// <inheritdoc />
    public override string Icon => "□";

    private Label BuildTitle(string text) => new()
    {
        Text = text,
        Font = new Font(_theme.FontFamily, _theme.FontSizeTitle, FontStyle.Bold),
        ForeColor = _theme.Colors.TextPrimary,
        AutoSize = true,
        Margin = new Padding(0, 0, 0, 16),
    };

    private void RefreshValues()
    {
        var settings = SafeLoad();
        // Example: ProfileImageEnabled true gives value "Enabled" and button "Disable"; false
        // gives "Disabled" and "Enable".
        _profileImageRow.SetValue(settings.ProfileImageEnabled ? "Enabled" : "Disabled");
        _profileImageRow.SetActionText(settings.ProfileImageEnabled ? "Disable" : "Enable");
    }

    private void OnToggleProfileImage(object? sender, EventArgs e)
    {
        try
        {
            // Plain Load is used here, not the SafeLoad fallback, so a read failure lands in the
            // catch below and nothing is saved.
            var settings = _userSettings.Load();
            // The with expression copies the record and flips only ProfileImageEnabled, keeping
            // every other setting as loaded.
            var updated = settings with { ProfileImageEnabled = !settings.ProfileImageEnabled };
            _userSettings.Save(updated);
            // Re-reads the store rather than using updated, so the row shows the value that was
            // actually persisted.
            RefreshValues();
            _profileImageRow.SetStatus("Saved", sensitive: false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to toggle profile image visibility");
            _profileImageRow.SetStatus("Save failed", sensitive: true);
        }
    }

    private UserSettings SafeLoad()
    {
        try
        {
            return _userSettings.Load();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load user settings; using defaults");
            // Falls back to a default-constructed UserSettings so the row still renders; the
            // toggle path does not use this fallback.
            return new UserSettings();
        }
    }
}
