/*
 * Shows the upload backlog, audit queue and last-sync times of several background services,
 * refreshed by a two-second timer started on Load, and offers a manual rescan and an audit flush.
 * The optional services arrive as null when not registered, and each affected row then shows a
 * placeholder or an unavailable status instead of failing. The rescan handler asks the backlog to
 * rescan, stops early if the formatter reports nothing to wait for, otherwise waits for the queue
 * to drain within a timeout and shows the outcome. The flush handler awaits the audit upload and
 * posts its result back to the UI thread. Each handler disables its button while it runs and
 * re-enables it when finished, and Dispose stops the timer.
 */
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Notifications;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Views.Settings.Panes;

public sealed class SyncUploadPane : SettingsPane
{
    private readonly IThemeProvider _theme;
    private readonly IUploadQueueStatus _uploadStatus;
    private readonly AuditService _auditService;

    /// <summary>
    /// These five dependencies default to null in the constructor, so the pane can be built when
    /// any of them is not registered.
    /// </summary>
    private readonly BacklogUploader? _backlog;
    private readonly IOptionsMonitor<BacklogUploaderOptions>? _backlogOptions;
    private readonly SettingsSyncService? _settingsSync;
    private readonly TemplateSyncService? _templateSync;
    private readonly MLSyncHostedService? _mlSync;

    private readonly ILogger<SyncUploadPane> _logger;
    private readonly SettingRow _backlogRow;
    private readonly SettingRow _syncNowRow;
    private readonly SettingRow _auditRow;
    private readonly SettingRow _lastCloudSyncRow;
    private readonly SettingRow _templateSyncRow;
    private readonly SettingRow _mlFeedbackRow;

    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread, so RefreshStatus can update rows
    /// directly without invoking.
    /// </summary>
    private readonly System.Windows.Forms.Timer _pollTimer;

    public override SettingsCategory Category => SettingsCategory.SyncUpload;
    public override string Title => "Sync & Upload";
    public override string Icon => "⇄";

    public SyncUploadPane(
        IThemeProvider theme,
        IUploadQueueStatus uploadStatus,
        AuditService auditService,
        ILogger<SyncUploadPane> logger,
        BacklogUploader? backlog = null,
        IOptionsMonitor<BacklogUploaderOptions>? backlogOptions = null,
        SettingsSyncService? settingsSync = null,
        TemplateSyncService? templateSync = null,
        MLSyncHostedService? mlSync = null)
    {
        _theme = theme;
        _uploadStatus = uploadStatus;
        _auditService = auditService;
        _backlog = backlog;
        _backlogOptions = backlogOptions;
        _settingsSync = settingsSync;
        _templateSync = templateSync;
        _mlSync = mlSync;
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

        panel.Controls.Add(BuildTitle("Sync & Upload"));

        _backlogRow = new SettingRow(theme, "Session backlog",
            "Sessions queued for upload to the Cloud Portal. Kiosks continue scanning while offline; uploads resume automatically on reconnect.");
        panel.Controls.Add(_backlogRow);

        _syncNowRow = new SettingRow(theme, "Scan for pending uploads",
            "Re-scans the local session folder for unuploaded sessions, uploads them to the Cloud Portal, and waits until the queue is empty. Useful after restoring network connectivity.",
            "Scan", isDanger: false);
        _syncNowRow.ActionClicked += OnSyncNowClicked;
        panel.Controls.Add(_syncNowRow);

        _lastCloudSyncRow = new SettingRow(theme, "Last cloud settings sync",
            "Time min_age_get / admin_retention_get last completed. Polls every 15 minutes; failures keep the last-good snapshot.");
        panel.Controls.Add(_lastCloudSyncRow);

        _templateSyncRow = new SettingRow(theme, "Template sync",
            "Fleet-wide fraud-detection templates (fraud_template_download.php). Pulled periodically; last-good kept on missing / failed response.");
        panel.Controls.Add(_templateSyncRow);

        _mlFeedbackRow = new SettingRow(theme, "ML feedback sync",
            "Operator scan-labels flow to the fleet fraud model via fraud_feedback_upload.php, and improved labels pull back via fraud_feedback_download.php.");
        panel.Controls.Add(_mlFeedbackRow);

        _auditRow = new SettingRow(theme, "Audit queue",
            "Supervisor overrides, PIN attempts, and system events queued for upload. Flush manually after long offline periods.",
            "Flush now", isDanger: false);
        _auditRow.ActionClicked += OnFlushAuditClicked;
        panel.Controls.Add(_auditRow);

        Controls.Add(panel);

        _pollTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        _pollTimer.Tick += (_, _) => RefreshStatus();

        // Fills the rows at once instead of waiting two seconds for the first tick, then starts
        // polling only after the control is loaded.
        Load += (_, _) =>
        {
            RefreshStatus();
            _pollTimer.Start();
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

    private void RefreshStatus()
    {
        // Any exception from a service is logged and skipped, so one failing status source stops
        // this tick's remaining rows but not the timer.
        try
        {
            _backlogRow.SetValue(FormatCount(_uploadStatus.PendingCount, "session"));
            _auditRow.SetValue(FormatCount(_auditService.PendingCount, "event"));

            if (_settingsSync is not null)
            {
                _lastCloudSyncRow.SetValue(FormatTimestamp(_settingsSync.LastSyncUtc));
                // The error status is set only while failures are above zero; this method never
                // clears it.
                if (_settingsSync.ConsecutiveFailures > 0)
                {
                    _lastCloudSyncRow.SetStatus(
                        $"{_settingsSync.ConsecutiveFailures} consecutive failure(s)", isError: true);
                }
            }
            else
            {
                _lastCloudSyncRow.SetValue("(SettingsSyncService not registered)");
            }

            _templateSyncRow.SetValue(_templateSync is not null
                ? FormatTimestamp(_templateSync.LastSyncUtc)
                : "(TemplateSyncService not registered)");

            _mlFeedbackRow.SetValue(_mlSync is not null
                ? FormatTimestamp(_mlSync.LastSyncUtc)
                : "(MLSyncHostedService not registered)");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sync/upload pane failed to refresh queue counts");
        }
    }

    /// <summary>
    /// DateTime.MinValue marks a sync that has never run; any other value is shown in local time
    /// with a fixed invariant format.
    /// </summary>
    private static string FormatTimestamp(DateTime utc)
    {
        if (utc == DateTime.MinValue) return "Never";
        return utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The awaits use ConfigureAwait(true), so every continuation returns to the UI thread and rows
    /// are updated directly without BeginInvoke.
    /// </summary>
    private async void OnSyncNowClicked(object? sender, EventArgs e)
    {
        if (_backlog is null)
        {
            _syncNowRow.SetStatus("BacklogUploader unavailable", isError: true);
            return;
        }

        _syncNowRow.SetActionEnabled(false);
        _syncNowRow.SetStatus("Scanning for pending uploads…", isError: false);

        try
        {
            // ManualSyncDrainTimeout is read per-click so a changed
            // option takes effect without restarting the kiosk.
            var drainTimeout = _backlogOptions?.CurrentValue.ManualSyncDrainTimeout
                               ?? TimeSpan.FromMinutes(10);

            // The token covers the rescan and the drain wait together, with 30 seconds of slack
            // beyond the drain timeout; with the 10-minute fallback it fires after 10 minutes 30
            // seconds and ends in the timed-out branch.
            using var cts = new CancellationTokenSource(drainTimeout + TimeSpan.FromSeconds(30));

            var preOutcome = ManualSyncOutcomeFormatter.TryResolveUpToDate(
                await _backlog.RescanPendingAsync(cts.Token).ConfigureAwait(true),
                _backlog.PendingCount);
            // A non-null result means the formatter decided there is nothing to wait for;
            // returning here still runs the finally block, which re-enables the button and
            // refreshes.
            if (preOutcome is { } pre)
            {
                _syncNowRow.SetStatus(pre.Message, isError: pre.Severity == NotificationSeverity.Error);
                return;
            }

            _syncNowRow.SetStatus(ManualSyncOutcomeFormatter.Started(_backlog.PendingCount).Message, isError: false);

            var drained = await _backlog
                .WaitForPendingDrainAsync(drainTimeout, cts.Token)
                .ConfigureAwait(true);

            // A false result means the wait ended with sessions still queued, so the remaining
            // count is shown as an error.
            var outcome = drained
                ? ManualSyncOutcomeFormatter.Completed()
                : ManualSyncOutcomeFormatter.Incomplete(_backlog.PendingCount);

            _syncNowRow.SetStatus(outcome.Message, isError: !drained);
        }
        catch (OperationCanceledException)
        {
            _syncNowRow.SetStatus("Upload sync timed out", isError: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Manual upload backlog sync failed");
            _syncNowRow.SetStatus("Upload sync failed — see diagnostics log", isError: true);
        }
        finally
        {
            _syncNowRow.SetActionEnabled(true);
            RefreshStatus();
        }
    }

    /// <summary>
    /// For example 0 and "event" gives "Empty (no pending events)", 1 gives "1 event pending" and 5
    /// gives "5 events pending".
    /// </summary>
    private static string FormatCount(int count, string noun) =>
        count switch
        {
            0 => $"Empty (no pending {noun}s)",
            1 => $"1 {noun} pending",
            _ => $"{count} {noun}s pending",
        };

    private async void OnFlushAuditClicked(object? sender, EventArgs e)
    {
        _auditRow.SetActionEnabled(false);
        _auditRow.SetStatus("Flushing...", isError: false);

        try
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, which is why the
            // code below checks IsDisposed and marshals through BeginInvoke. The flush has no
            // timeout or cancellation here.
            var result = await _auditService.FlushAsync(CancellationToken.None).ConfigureAwait(false);

            if (IsDisposed) return;

            if (InvokeRequired)
            {
                BeginInvoke(new Action(() =>
                {
                    if (result.Success)
                        _auditRow.SetStatus($"Uploaded {result.InsertedCount}", isError: false);
                    else
                        _auditRow.SetStatus(result.ErrorMessage ?? "Flush failed", isError: true);
                    _auditRow.SetActionEnabled(true);
                    RefreshStatus();
                }));
                return;
            }

            if (result.Success)
                _auditRow.SetStatus($"Uploaded {result.InsertedCount}", isError: false);
            else
                _auditRow.SetStatus(result.ErrorMessage ?? "Flush failed", isError: true);
            _auditRow.SetActionEnabled(true);
            RefreshStatus();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Manual audit flush threw");
            // Unlike the success path, this path does not call RefreshStatus; the counts update on
            // the next timer tick.
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() =>
                {
                    _auditRow.SetStatus("Flush failed", isError: true);
                    _auditRow.SetActionEnabled(true);
                }));
                return;
            }
            _auditRow.SetStatus("Flush failed", isError: true);
            _auditRow.SetActionEnabled(true);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Stopped before it is disposed and before the base disposes the rows, so no tick
            // updates a disposed control.
            _pollTimer.Stop();
            _pollTimer.Dispose();
        }
        base.Dispose(disposing);
    }
}
