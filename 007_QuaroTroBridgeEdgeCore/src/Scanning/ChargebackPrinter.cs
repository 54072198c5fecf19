/*
 * PrintAsync runs a fixed chain for one session folder: read the metadata, load the decrypted
 * images, check that at least one image is present, build the HTML with the clock's time, and hand
 * it to the print host. Each failing step returns false and writes a failed audit entry whose
 * detail code names the step, while success writes a print entry. Cancellation is rethrown instead
 * of being audited. With no audit store supplied, auditing is silently skipped.
 */
using QuaroTro.Bridge.Edge.Core.Cloud;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Staff-facing print entrypoint for a saved chargeback record. Loads the
/// record metadata + decrypted image set for a session folder, renders the
/// HTML packet via <see cref="ChargebackPrintDocumentBuilder"/>, and forwards
/// the result to an <see cref="IChargebackPrintHost"/>. Audit-logs every
/// print attempt through the optional <see cref="IAuditHistoryStore"/>.
/// </summary>
public sealed class ChargebackPrinter
{
    /// <summary>
    /// Success and failure use separate event types; on failure, the detail string
    /// ("metadata-missing", "image-load-failed", "no-images", "host-exception", "host-rejected")
    /// tells which step stopped the print.
    /// </summary>
    public const string PrintAuditEventType = "chargeback.print";
    public const string PrintFailedAuditEventType = "chargeback.print.failed";

    private readonly IChargebackRepository _chargebacks;
    private readonly IChargebackPrintHost _printHost;
    private readonly IAuditHistoryStore? _auditHistory;
    /// <summary>
    /// Read once for the document's print time and again for each audit timestamp, so the two can
    /// differ slightly.
    /// </summary>
    private readonly TimeProvider _clock;
    private readonly ILogger<ChargebackPrinter> _logger;

    public ChargebackPrinter(
        IChargebackRepository chargebacks,
        IChargebackPrintHost printHost,
        ILogger<ChargebackPrinter> logger,
        TimeProvider? clock = null,
        IAuditHistoryStore? auditHistory = null)
    {
        ArgumentNullException.ThrowIfNull(chargebacks);
        ArgumentNullException.ThrowIfNull(printHost);
        ArgumentNullException.ThrowIfNull(logger);

        _chargebacks = chargebacks;
        _printHost = printHost;
        _logger = logger;
        _clock = clock ?? TimeProvider.System;
        _auditHistory = auditHistory;
    }

    /// <summary>
    /// Loads the session folder, renders it, and forwards the document to the
    /// configured <see cref="IChargebackPrintHost"/>. Returns <c>true</c> when
    /// the host accepted the document, <c>false</c> when the metadata or images
    /// could not be loaded, no images are present, or the host failed.
    /// </summary>
    public async Task<bool> PrintAsync(string sessionFolder, string currentStaffName, CancellationToken ct)
    {
        // Only the folder is validated; a blank staff name is accepted and later stored as a null
        // user context.
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionFolder);

        // With no metadata there is no session id yet, so this failure is audited with a null
        // session.
        var record = _chargebacks.ReadMetadata(sessionFolder);
        if (record is null)
        {
            _logger.LogWarning("Chargeback print skipped: metadata missing for {Folder}", sessionFolder);
            LogAudit(PrintFailedAuditEventType, sessionId: null, currentStaffName, detail: "metadata-missing");
            return false;
        }

        ChargebackImageSet images;
        try
        {
            images = await _chargebacks.LoadDecryptedAsync(sessionFolder, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Rethrowing keeps cancellation separate from a load failure: no audit entry, and the
            // caller sees the exception instead of false.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Chargeback print skipped: image load failed for {Folder}", sessionFolder);
            LogAudit(PrintFailedAuditEventType, record.SessionId, currentStaffName, detail: "image-load-failed");
            return false;
        }

        // Sets holding only null or empty arrays are refused here too, so no packet is printed
        // with every cell reading "Not captured".
        if (!images.HasAny)
        {
            _logger.LogWarning("Chargeback print skipped: no images present in {Folder}", sessionFolder);
            LogAudit(PrintFailedAuditEventType, record.SessionId, currentStaffName, detail: "no-images");
            return false;
        }

        // StaffNotes is always null from this path, so the notes box prints "(none)".
        var html = ChargebackPrintDocumentBuilder.BuildHtml(
            new ChargebackPrintRequest(record, images, StaffNotes: null, PrintedAtUtc: _clock.GetUtcNow().UtcDateTime));

        bool ok;
        try
        {
            // The host can fail in two ways: returning false is audited as host-rejected, and
            // throwing is audited as host-exception.
            ok = await _printHost.PrintHtmlAsync(html, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // As with the image load, cancellation escapes without an audit entry.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Chargeback print host threw for session {SessionId}", record.SessionId);
            LogAudit(PrintFailedAuditEventType, record.SessionId, currentStaffName, detail: "host-exception");
            return false;
        }

        if (!ok)
        {
            // A rejection writes only the audit entry; unlike the other failures, it is not logged
            // as a warning.
            LogAudit(PrintFailedAuditEventType, record.SessionId, currentStaffName, detail: "host-rejected");
            return false;
        }

        // The success entry carries no detail; the staff name goes into the entry's user context.
        LogAudit(PrintAuditEventType, record.SessionId, currentStaffName, detail: null);
        _logger.LogInformation("Chargeback packet printed for session {SessionId} by {Staff}",
            record.SessionId, currentStaffName);
        return true;
    }

    private void LogAudit(string eventType, string? sessionId, string? staff, string? detail)
    {
        // With no audit store, every audit call in PrintAsync is a no-op and printing goes on
        // regardless.
        if (_auditHistory is null)
        {
            return;
        }

        var entry = new AuditEntry(
            EventType: eventType,
            SessionId: sessionId,
            Detail: detail,
            UserContext: string.IsNullOrWhiteSpace(staff) ? null : staff,
            TimestampUtc: _clock.GetUtcNow().UtcDateTime);
        _auditHistory.Append(entry);
    }
}
