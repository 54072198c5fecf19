using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Forms;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Production <see cref="IShellScanResultNavigator"/> — loads a persisted
/// scan session by id and hands it to <see cref="ShellWindow.ShowPersistedScanResult"/>
/// so the archived scan result is shown in the shell.
/// <para>
/// Never throws from <see cref="OpenAsync(string, string?, CancellationToken)"/>: missing
/// sessions and loader failures are logged and leave the shell state unchanged.
/// </para>
/// </summary>
public sealed class ShellScanResultNavigator : IShellScanResultNavigator
{
    private readonly IPersistedSessionLoader _loader;
    private readonly Func<ShellWindow> _shellFactory;
    private readonly ILogger<ShellScanResultNavigator> _logger;
    private readonly ISessionViewAuditor? _viewAudit;
    /// <summary>
    /// 0 means idle and 1 means an open is running. It is set and cleared only through Interlocked.
    /// </summary>
    private int _openInFlight;

    public ShellScanResultNavigator(
        IPersistedSessionLoader loader,
        Func<ShellWindow> shellFactory,
        ILogger<ShellScanResultNavigator> logger,
        ISessionViewAuditor? viewAudit = null)
    {
        _loader = loader ?? throw new ArgumentNullException(nameof(loader));
        _shellFactory = shellFactory ?? throw new ArgumentNullException(nameof(shellFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Voucher recall audit. Optional + nullable so wiring without an auditor
        // still works.
        _viewAudit = viewAudit;
    }

    public Task OpenAsync(string sessionId, CancellationToken ct)
        => OpenAsync(sessionId, folderHint: null, ct);

    public async Task OpenAsync(string sessionId, string? folderHint, CancellationToken ct)
    {
        // A blank id returns silently, without logging and without claiming the in-flight flag.
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        // A concurrent open is dropped, not queued. Only the request that swaps 0 to 1 proceeds.
        if (Interlocked.CompareExchange(ref _openInFlight, 1, 0) != 0)
        {
            _logger.LogDebug(
                "UI-07: persisted session open skipped for {SessionId} (navigator already in flight)",
                sessionId);
            return;
        }

        try
        {
            ScanSession? session;
            try
            {
                // ConfigureAwait(false) means the rest of the method may run on a pool thread,
                // which is why the shell call below checks InvokeRequired.
                session = await _loader.LoadAsync(sessionId, folderHint, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "UI-07: persisted session load threw for {SessionId}", sessionId);
                return;
            }

            if (session is null)
            {
                _logger.LogInformation("UI-07: no loadable session for {SessionId}", sessionId);
                return;
            }

            ShellWindow shell;
            try
            {
                shell = _shellFactory();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "UI-07: failed to resolve ShellWindow for scan navigation");
                return;
            }

            // The factory's result is still checked for null or a disposed shell. Either case
            // exits quietly with the flag released.
            if (shell is null || shell.IsDisposed)
            {
                return;
            }

            // Record one view event for the viewed voucher before showing it.
            TryLogViewEvent(session);

            try
            {
                if (shell.InvokeRequired)
                {
                    // The render is only queued here. The flag is released once it is posted, and
                    // an exception thrown inside the queued render is not caught by this try.
                    shell.BeginInvoke(new Action(() => shell.ShowPersistedScanResult(session)));
                }
                else
                {
                    shell.ShowPersistedScanResult(session);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "UI-07: failed to render persisted ScanResultView for {SessionId}", sessionId);
            }
        }
        finally
        {
            // This resets the flag on every exit path, including the early returns above, so one
            // failed open never blocks later ones.
            Interlocked.Exchange(ref _openInFlight, 0);
        }
    }

    /// <summary>
    /// Logs one view event for the just-loaded voucher, when an auditor is wired.
    /// </summary>
    private void TryLogViewEvent(ScanSession session)
    {
        // A session with no decision records a null verdict. Without an auditor this line does
        // nothing.
        _viewAudit?.RecordScanRecordView(session.SessionId, SessionViewSurface.VoucherHistory, session.ScannerFamily, session.Decision?.Verdict);
    }
}
