/*
 * Shows three storage settings in a scrolling top-down list and lets the operator change two of
 * them. On Load, RefreshValues reads the retention days from the options monitor, the business-day
 * start hour from the user settings store and the folder from the storage options, and writes each
 * into its row. Each change handler loads the current user settings, copies them with one field
 * replaced, saves the copy and reports the result in its row's status line. Failures while reading
 * the hour or running a picker are logged and become a default value or an error status instead of
 * escaping the click.
 */
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Forms;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Views.Settings.Panes;

public sealed class StoragePane : SettingsPane
{
    private readonly IThemeProvider _theme;
    /// <summary>
    /// Read through CurrentValue on every refresh, so a reloaded retention setting shows the next
    /// time RefreshValues runs.
    /// </summary>
    private readonly IOptionsMonitor<RetentionOptions> _retention;
    /// <summary>
    /// Value is read for display and as the folder picker's start path; a folder saved by
    /// OnChangeStoragePath goes to the user settings store and is not read back through here.
    /// </summary>
    private readonly IOptions<SessionStorageOptions> _storage;
    private readonly IUserSettingsStore _userSettings;
    /// <summary>
    /// Called once per click so each picker is a fresh overlay, which the handler disposes when it
    /// closes.
    /// </summary>
    private readonly Func<DayStartOverlay> _dayStartFactory;
    private readonly ILogger<StoragePane> _logger;
    private readonly SettingRow _retentionRow;
    private readonly SettingRow _dayStartRow;
    private readonly SettingRow _pathRow;

    public override SettingsCategory Category => SettingsCategory.Storage;
    public override string Title => "Storage";
    public override string Icon => "☰";
    public override bool IsSensitive => true;

    public StoragePane(
        IThemeProvider theme,
        IOptionsMonitor<RetentionOptions> retention,
        IOptions<SessionStorageOptions> storage,
        IUserSettingsStore userSettings,
        Func<DayStartOverlay> dayStartFactory,
        ILogger<StoragePane> logger)
    {
        _theme = theme;
        _retention = retention;
        _storage = storage;
        _userSettings = userSettings;
        _dayStartFactory = dayStartFactory;
        _logger = logger;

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

        panel.Controls.Add(BuildTitle("Storage"));

        // Built with only a title and description and given no click handler, so retention is
        // shown here but not changed.
        _retentionRow = new SettingRow(theme, "Data retention",
            "Scan sessions are automatically deleted from this kiosk after the fixed retention window. "
            + "Ban / watch visits are always retained regardless of this setting.");
        panel.Controls.Add(_retentionRow);

        _dayStartRow = new SettingRow(theme, "Business day start",
            "Hour of the day (0–23) that counts as the start of a new business day for statistics and "
            + "grouping. Useful for venues open past midnight.",
            "Change...", isDanger: false);
        _dayStartRow.ActionClicked += OnChangeDayStart;
        panel.Controls.Add(_dayStartRow);

        _pathRow = new SettingRow(theme, "Session storage folder",
            "Local folder where session images and meta.json are written. Defaults to the appsettings "
            + "value set by the installer; override per kiosk if storage is on a separate drive. "
            + "Path changes apply on the next app restart.",
            "Change...", isDanger: false);
        _pathRow.ActionClicked += OnChangeStoragePath;
        panel.Controls.Add(_pathRow);

        Controls.Add(panel);

        Load += (_, _) => RefreshValues();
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

    private void RefreshValues()
    {
        var retentionDays = _retention.CurrentValue.RetentionDays;
        _retentionRow.SetValue(FormatRetention(retentionDays));
        _dayStartRow.SetValue(FormatDayStart(GetCurrentDayStartHour()));
        // Shows the configured BasePath, so any refresh, including the one after the day-start
        // picker, replaces a path shown by OnChangeStoragePath with this value.
        _pathRow.SetValue(_storage.Value.BasePath);
    }

    private int GetCurrentDayStartHour()
    {
        try
        {
            // A failing Load falls back to hour 0, so the row and the picker still get a value
            // instead of the pane throwing.
            return _userSettings.Load().BusinessDayStartHour;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load BusinessDayStartHour; defaulting to 0");
            return 0;
        }
    }

    /// <summary>
    /// Only the listed day counts get a friendly label; any other count uses the default arm, for
    /// example 45 gives "45 days".
    /// </summary>
    private static string FormatRetention(int days) => days switch
    {
        0 => "Delete instantly (no local storage)",
        1 => "24 hours",
        2 => "48 hours",
        3 => "72 hours",
        7 => "1 week",
        14 => "2 weeks",
        30 => "1 month",
        90 => "3 months",
        120 => "4 months",
        180 => "6 months",
        365 => "1 year (max)",
        _ => $"{days} days",
    };

    private static string FormatDayStart(int hour)
        => Core.Infrastructure.TimeDescriptionFormatter.DescribeHour(hour);

    private void OnChangeDayStart(object? sender, EventArgs e)
    {
        try
        {
            using var overlay = _dayStartFactory();
            var current = GetCurrentDayStartHour();
            // The picker opens at the stored hour, or at 0 if loading failed.
            overlay.Configure(current);
            var result = overlay.ShowDialog();
            if (result == DialogResult.OK)
            {
                var selected = overlay.SelectedHour;
                // Settings are loaded again rather than reused, and the with-copy keeps every
                // other stored field, including the storage path.
                var settings = _userSettings.Load() with { BusinessDayStartHour = selected };
                _userSettings.Save(settings);
                _dayStartRow.SetStatus("Saved", isError: false);
            }
            // Runs after Cancel too, so the row always reflects the stored hour once the dialog
            // closes.
            RefreshValues();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to show day-start picker");
            // Reached for a failure in the factory, the dialog, Load or Save, so this status can
            // appear even when nothing was being saved.
            _dayStartRow.SetStatus("Save failed", isError: true);
        }
    }

    private void OnChangeStoragePath(object? sender, EventArgs e)
    {
        try
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Choose a folder for session images and meta.json. The folder must be "
                    + "writable by the kiosk service account. Restart required to apply.",
                ShowNewFolderButton = true,
                SelectedPath = _storage.Value.BasePath,
            };

            var result = dialog.ShowDialog();
            // Cancel leaves both the settings and the row status untouched.
            if (result != DialogResult.OK) return;

            var path = dialog.SelectedPath;
            if (string.IsNullOrWhiteSpace(path)) return;

            // Read-then-write through the shared <see cref="IUserSettingsStore"/>
            // so the other settings stored alongside the path are kept.
            var settings = _userSettings.Load();
            // The with-copy replaces only the path, so the business-day hour saved alongside it is
            // kept.
            settings = settings with { SessionStoragePath = path };
            _userSettings.Save(settings);

            // The row shows the new path at once, although the app keeps using the old folder
            // until it restarts.
            _pathRow.SetValue(path);
            _pathRow.SetStatus("Saved. Restart the app to switch session folders.", false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Storage folder picker failed");
            _pathRow.SetStatus("Failed to update storage path", true);
        }
    }
}
