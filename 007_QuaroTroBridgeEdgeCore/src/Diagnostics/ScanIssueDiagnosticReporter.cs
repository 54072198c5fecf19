using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scanning;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Diagnostics;

/// <summary>
/// Watches <see cref="PipelineEvents.SessionCompleted"/> / <see cref="PipelineEvents.SessionFailed"/>
/// and ships an anonymous diagnostic when a scan ends in a manual-intervention state — a failed
/// scan, an unknown / undecodable ID the staff must resolve by hand, an OCR-driven or other
/// staff-review verdict, or an identity missing a mandatory printed barcode element.
/// <para>
/// Opt-out per-deployment via <see cref="ErrorReportingOptions.ScanIssueReportsEnabled"/>; the
/// sessions that per-day <see cref="ErrorReportingOptions.MaxScanIssueReportsPerDay"/> admits are
/// sent through <see cref="IErrorReporter"/>. The scan path is never blocked: no barcode data,
/// no scanned values, a fire-and-forget task that swallows every failure, and skipped entirely
/// for a manual check-in session and a remote check-in. The bounded log-tail slice rides along,
/// off the scan path.
/// </para>
/// </summary>
public sealed class ScanIssueDiagnosticReporter : IHostedService, IDisposable
{
    /// <summary>
    /// Caps the per-day dedup set; once passed, the set is cleared rather than grown, so memory
    /// stays bounded.
    /// </summary>
    private const int MaxRememberedSessions = 512;

    private readonly PipelineEvents _events;
    private readonly IErrorReporter _reporter;
    private readonly ISessionLogSliceReader _sliceReader;
    private readonly IOptionsMonitor<ErrorReportingOptions> _options;
    private readonly ILogger<ScanIssueDiagnosticReporter> _logger;

    /// <summary>
    /// Guards the budget date, the day's count, the dedup set and the disposed flag, since events
    /// can arrive on several threads at once.
    /// </summary>
    private readonly object _gate = new();
    private readonly System.Collections.Generic.HashSet<string> _reported =
        new(System.StringComparer.Ordinal);
    private DateOnly _budgetDate;
    private int _sentToday;
    private bool _capNoticeLogged;
    private bool _disposed;

    public ScanIssueDiagnosticReporter(
        PipelineEvents events,
        IErrorReporter reporter,
        ISessionLogSliceReader sliceReader,
        IOptionsMonitor<ErrorReportingOptions> options,
        ILogger<ScanIssueDiagnosticReporter> logger)
    {
        _events = events;
        _reporter = reporter;
        _sliceReader = sliceReader;
        _options = options;
        _logger = logger;

        // Subscribed here rather than in StartAsync, so sessions that finish before the host
        // starts are still seen.
        _events.SessionCompleted += OnSession;
        _events.SessionFailed += OnSession;
    }

    /// <summary>Nothing to warm up — events are subscribed at construction.</summary>
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Detaches the event subscriptions; in-flight reports still run to completion.</summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }

        // Unsubscribed outside the lock; a report already past TryClaim still completes, but new
        // claims are refused once _disposed is set.
        _events.SessionCompleted -= OnSession;
        _events.SessionFailed -= OnSession;
    }

    /// <summary>
    /// Discarded task: the event raiser is never made to wait, and TryReportAsync catches every
    /// exception, so nothing goes unobserved.
    /// </summary>
    private void OnSession(object? sender, ScanSession session) =>
        _ = TryReportAsync(session, CancellationToken.None);

    internal async Task TryReportAsync(ScanSession session, CancellationToken ct)
    {
        try
        {
            // Options are read on every session, so toggling the feature or changing the cap takes
            // effect without a restart.
            var options = _options.CurrentValue;
            if (!options.ScanIssueReportsEnabled) return;

            var kind = ScanIssueDiagnosticTrigger.Classify(session);
            if (kind == ScanIssueKind.None) return;

            // Claimed before the message and slice are built, so sessions that are over the cap or
            // repeated cost no log I/O.
            if (!TryClaim(session.SessionId, options.MaxScanIssueReportsPerDay)) return;

            var message = ScanIssueDiagnosticTrigger.BuildMessage(session, kind);

            string? slice = null;
            // The log read is pushed onto the thread pool so the file read never runs on the
            // thread that raised the event.
            if (options.IncludeLogTail)
                slice = await Task.Run(
                    () => _sliceReader.TryReadSlice(session.SessionId, session.CapturedAtUtc), ct)
                    .ConfigureAwait(false);

            await _reporter.ReportAsync(new ErrorReport(
                ErrorType: "warning",
                Message: message,
                StackTrace: null,
                SessionId: session.SessionId,
                Stage: session.FailedAtStage?.ToString() ?? session.Stage.ToString(),
                TimestampUtc: DateTime.UtcNow,
                Source: ScanIssueDiagnosticTrigger.SourceTag(kind),
                LogSlice: slice), ct).ConfigureAwait(false);

            _logger.LogInformation(
                "Scan issue diagnostic queued for {SessionId}: {Kind} (slice={SliceChars} chars)",
                session.SessionId, kind, slice?.Length ?? 0);
        }
        catch (OperationCanceledException)
        {
            // shutting down
        }
        catch (Exception ex)
        {
            // Last-ditch: this observer subscribes to events fired under the scan path.
            _logger.LogWarning(ex, "Scan issue diagnostic failed for {SessionId} — swallowed to protect the scan path",
                session.SessionId);
        }
    }

    /// <summary>
    /// Reserves one unit of today's report budget for <paramref name="sessionId"/>. Refuses
    /// (returns false) when the per-day cap is already met or the session was already reported.
    /// The budget resets at local midnight.
    /// </summary>
    private bool TryClaim(string sessionId, int maxPerDay)
    {
        // Local clock on purpose: the budget rolls over at the desk's midnight, not at UTC
        // midnight.
        var today = DateOnly.FromDateTime(DateTime.Now);
        lock (_gate)
        {
            if (_disposed) return false;

            // First call of a new day, including the first call ever, when _budgetDate is still
            // default, resets the count, the notice flag and the dedup set.
            if (today != _budgetDate)
            {
                _budgetDate = today;
                _sentToday = 0;
                _capNoticeLogged = false;
                _reported.Clear();
            }

            // A negative cap counts as zero, so every report is refused; zero itself turns
            // reporting off without disabling the feature flag.
            var cap = Math.Max(0, maxPerDay);
            if (_sentToday >= cap)
            {
                // Only one warning per day, so that a run of defects after the cap does not flood
                // the log.
                if (!_capNoticeLogged)
                {
                    _capNoticeLogged = true;
                    _logger.LogWarning(
                        "Scan issue diagnostic cap of {Cap}/day reached — further defects stay in the local log only",
                        cap);
                }
                return false;
            }

            // Cap is checked before dedup, so a repeated session over the cap is refused without
            // touching the set.
            if (!_reported.Add(sessionId)) return false;
            // Bound the dedup set. A clear only weakens dedup, never the cap —
            // the budget counter is separate.
            if (_reported.Count > MaxRememberedSessions)
            {
                // The current id is re-added so a duplicate event for this same session straight
                // after the clear is still caught.
                _reported.Clear();
                _reported.Add(sessionId);
            }
            _sentToday++;
            return true;
        }
    }

    /// <summary>Test hook: how many reports have passed the budget today.</summary>
    internal int SentTodayForTesting
    {
        get { lock (_gate) return _sentToday; }
    }
}

/// <summary>
/// The escalation rule: classifies a finished scan into the defect kind it represents, if any.
/// </summary>
public static class ScanIssueDiagnosticTrigger
{
    /// <summary>
    /// Classifies a finished scan. Manual check-ins and remote check-ins are excluded
    /// (the staff did not see the guest).
    /// </summary>
    public static ScanIssueKind Classify(ScanSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Checked before the failure test, so even a failed manual or remote check-in is never
        // reported.
        if (session.IsManualCheckIn || session.ScannerFamily == ScannerFamily.Remote)
            return ScanIssueKind.None;

        // Order sets priority: Failed, then Unknown, Ocr, StaffCheck, PartialIdentity; a session
        // matching several gets the first.
        if (session.Stage == PipelineStage.Failed || session.FailedAtStage is not null)
            return ScanIssueKind.Failed;

        var reasons = session.Decision?.Reasons;
        if (reasons is not null
            && (reasons.Contains(Decision.ReviewReason.UnknownDocument)
                || reasons.Contains(Decision.ReviewReason.DobUnresolvable)
                || reasons.Contains(Decision.ReviewReason.BarcodeUnreadable)))
            return ScanIssueKind.Unknown;

        // Reached only when none of the three unreadable-ID reasons is present.
        if (WatchBan.UnknownScanLookupEligibility.RequiresManualBanWatchLookup(session))
            return ScanIssueKind.Unknown;

        if (reasons is { Count: > 0 }
            && (reasons.Contains(Decision.ReviewReason.OcrLowConfidence)
                || reasons.Contains(Decision.ReviewReason.OcrInsufficient)
                || reasons.Contains(Decision.ReviewReason.OcrPrintedIdentity)
                || reasons.Contains(Decision.ReviewReason.OcrDisagreement)))
            return ScanIssueKind.Ocr;

        if (reasons is { Count: > 0 }
            && (reasons.Contains(Decision.ReviewReason.FraudScoreHigh)
                || reasons.Contains(Decision.ReviewReason.FraudScoreMedium)
                || reasons.Contains(Decision.ReviewReason.VendorSecurityCheck)
                || reasons.Contains(Decision.ReviewReason.VendorChecksumMismatch)
                || reasons.Contains(Decision.ReviewReason.AuthenticityNotEstablished)
                || reasons.Contains(Decision.ReviewReason.DemoCardSentinel)))
            return ScanIssueKind.StaffCheck;

        if (MissingMandatoryElements(session).Count > 0)
            return ScanIssueKind.PartialIdentity;

        return ScanIssueKind.None;
    }

    /// <summary>
    /// The mandatory (BLOCKING) printed-barcode fields that are absent from the extracted
    /// identity — AAMVA Last Name (DCS) / First Name (DAC) / Date of Birth (DBB) / Expiration (DBA)
    /// / ID Number (DAQ) / Jurisdiction (DAJ). Only barcode-sourced data is checked, and a
    /// military card format is exempt.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<string> MissingMandatoryElements(ScanSession session)
    {
        var data = session.BarcodeData;
        // Only barcode-sourced identities are checked; any other source, no data, or a non-blank
        // military format yields an empty list, so PartialIdentity never applies.
        if (data is null
            || session.BarcodeSource is not (
                BarcodeDataSource.VendorBarcode
                or BarcodeDataSource.RawBarcodeDecoded
                or BarcodeDataSource.ImageBarcodeDecoded)
            || !string.IsNullOrWhiteSpace(data.MilitaryCardFormat))
            return Array.Empty<string>();

        // Order is fixed, e.g. missing surname and expiry gives "DCS,DBA" in the message.
        var missing = new System.Collections.Generic.List<string>(6);
        if (string.IsNullOrWhiteSpace(data.LastName)) missing.Add("DCS");
        if (string.IsNullOrWhiteSpace(data.FirstName)) missing.Add("DAC");
        if (data.DateOfBirth is null) missing.Add("DBB");
        if (data.ExpirationDate is null) missing.Add("DBA");
        if (string.IsNullOrWhiteSpace(data.IdNumber)) missing.Add("DAQ");
        if (string.IsNullOrWhiteSpace(data.JurisdictionCode)) missing.Add("DAJ");
        return missing;
    }

    /// <summary>True when <see cref="Classify"/> yields a reportable defect.</summary>
    public static bool ShouldReport(ScanSession session) => Classify(session) != ScanIssueKind.None;

    /// <summary>The <see cref="ErrorReport.Source"/> discriminator for <paramref name="kind"/>.</summary>
    public static string SourceTag(ScanIssueKind kind) => kind switch
    {
        ScanIssueKind.Failed => "ScanIssue.Failed",
        ScanIssueKind.Unknown => "ScanIssue.Unknown",
        ScanIssueKind.PartialIdentity => "ScanIssue.PartialIdentity",
        ScanIssueKind.Ocr => "ScanIssue.Ocr",
        ScanIssueKind.StaffCheck => "ScanIssue.StaffCheck",
        _ => "ScanIssue.None",
    };

    /// <summary>
    /// Builds a short, PII-free description of the defect. Never carries barcode data or a
    /// verdict's reason strings — it names the kind plus closed enum tokens only.
    /// </summary>
    public static string BuildMessage(ScanSession session, ScanIssueKind kind)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Failed and PartialIdentity carry their own detail; every other kind lists the verdict
        // reasons, or "none" when there are none.
        var detail = kind switch
        {
            ScanIssueKind.Failed => "stage=" + (session.FailedAtStage?.ToString() ?? session.Stage.ToString()),
            ScanIssueKind.PartialIdentity =>
                $"missing={string.Join(",", MissingMandatoryElements(session))} tier={session.BarcodeSource?.ToString() ?? "none"}",
            _ => "reasons=" + FormatReasons(session.Decision?.Reasons),
        };

        return $"Scan issue [{kind}] scanner={session.ScannerFamily} {detail}"
             + FormatFraudDetail(session, kind)
             + " "
             + $"verdict={session.Decision?.Verdict.ToString() ?? "none"} "
             + $"session={session.SessionId}";
    }

    /// <summary>
    /// The weighted-indicator score behind a score-driven kind, with the
    /// <see cref="Scoring.FraudBreakdownSummary"/> audit line appended when it is not empty.
    /// Empty when there is no fraud score. Gated to the score-driven kinds (OCR / staff review).
    /// </summary>
    private static string FormatFraudDetail(ScanSession session, ScanIssueKind kind)
    {
        // Scores are left out of Failed, Unknown and PartialIdentity messages, even when a score
        // exists.
        if (kind is not (ScanIssueKind.Ocr or ScanIssueKind.StaffCheck)) return string.Empty;
        if (session.FraudScore is not { } score) return string.Empty;

        // Invariant culture keeps the decimal point fixed, e.g. 72.456 becomes "72.5" on every
        // locale.
        var line = $" score={score.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}";
        if (session.IsFraudFloorFromDegradedOcr) line += " floor=degraded";

        // At most three indicators go into the line, which keeps the message short.
        var breakdown = Scoring.FraudBreakdownSummary.FormatAuditLine(session.FraudBreakdown, topCount: 3);
        return string.IsNullOrEmpty(breakdown) ? line : line + $" [{breakdown}]";
    }

    private static string FormatReasons(System.Collections.Generic.IReadOnlyList<Decision.ReviewReason>? reasons)
    {
        if (reasons is null || reasons.Count == 0) return "none";
        return string.Join(",", reasons);
    }
}
