using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// v8.14.20 — cross-project abstraction for reporting bridge-side errors to the
/// cloud error dashboard (<c>api/bridge/log_error.php</c>).
///
/// The interface lives in Edge.Core so that Vision + Passport projects can
/// catch their own exceptions and route them to the cloud without taking a
/// hard dependency on Edge.Core.UI (which is where the WPF
/// <c>ErrorReportingService</c> stack lives). The WPF stack stays as-is; a
/// future release in the v8.15 line can flip it to fan out to this interface
/// as well via composite registration.
///
/// Implementations MUST be resilient — a network outage, a malformed payload,
/// or a missing serial must NOT throw, or the caller that already failed
/// (scan worker, passport heartbeat) would fail a second time. The upload
/// path therefore persists the report to a local queue FIRST and never
/// rethrows; the queue drains on <c>MasterSyncWorker</c>'s next cycle.
/// </summary>
public interface IErrorReporter
{
    /// <summary>
    /// Persist the report locally and try to push it to the cloud. Returns when
    /// the local queue write completes; the direct upload attempt is the second
    /// leg, best-effort, that lets the report reach admin/errors without waiting
    /// for the next MasterSyncWorker tick.
    /// </summary>
    Task ReportAsync(ErrorReport report, CancellationToken ct);

    /// <summary>
    /// Timestamp (UTC) of the last successful direct upload. <see cref="DateTime.MinValue"/>
    /// means no upload has succeeded yet in this process lifetime. Release-gate
    /// health reports consult this to distinguish "queue empty" from "queue
    /// empty AND upload working".
    /// </summary>
    DateTime LastSuccessfulUploadUtc { get; }

    /// <summary>
    /// Number of consecutive ReportAsync invocations whose direct-upload leg
    /// failed (HTTP error, transport error, or 429 throttled). Reset to 0 on
    /// the first success. Values greater than zero signal that reports are
    /// piling up on disk and will drain on the next MasterSyncWorker cycle
    /// rather than land in the admin dashboard in real time.
    /// </summary>
    int ConsecutiveUploadFailures { get; }
}

/// <summary>
/// One error report payload. Equality-comparable for deduplication in the
/// duplicate-storm gate.
/// </summary>
public sealed record ErrorReport(
    string ErrorType,
    string Message,
    string? StackTrace,
    string? SessionId,
    string? Stage,
    DateTime TimestampUtc,
    string? Source = null,
    // v8.14.27 — optional ringbuffer of correlated Info+ log entries around
    // the error timestamp, stored by the cloud for incident reconstruction.
    string? LogSlice = null);
