/*
 * Adds one to the venue occupancy count through the occupancy client when a person is admitted:
 * after a scan session uploads, after a supervisor overrides a non-Allow decision, or after a
 * manual check-in admit. Each path applies its own skip rules, makes sure a cached snapshot
 * exists, and requires occupancy and auto-increment to be enabled in that snapshot's settings. It
 * then sends a +1 adjustment whose response updates the shared VenueOccupancyState. The upload
 * path is driven by the SessionUploaded event, which the constructor subscribes to and Dispose
 * removes. Callers never await these paths, and each logs its failures instead of throwing.
 */
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Cloud.Occupancy;

/// <summary>
/// Auto-increment venue occupancy on successful bridge scan uploads, supervisor allow overrides and manual check-in admits.
/// </summary>
public sealed class VenueOccupancyAdmissionService : IHostedService, IDisposable
{
    private readonly IVenueOccupancyClient _client;
    private readonly VenueOccupancyState _state;
    private readonly PipelineEvents _events;
    private readonly IStationNameProvider _stationName;
    private readonly ILogger<VenueOccupancyAdmissionService> _logger;
    /// <summary>
    /// _disposed, checked and set under _gate, lets only the first Dispose call unsubscribe, even
    /// when StopAsync and a later direct Dispose both run.
    /// </summary>
    private bool _disposed;
    private readonly object _gate = new();

    public VenueOccupancyAdmissionService(
        IVenueOccupancyClient client,
        VenueOccupancyState state,
        PipelineEvents events,
        IStationNameProvider stationName,
        ILogger<VenueOccupancyAdmissionService> logger)
    {
        _client = client;
        _state = state;
        _events = events;
        _stationName = stationName;
        _logger = logger;
        // Subscribing in the constructor means uploads are counted from construction on, which is
        // why StartAsync has nothing to do.
        _events.SessionUploaded += OnSessionUploaded;
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
        }

        _events.SessionUploaded -= OnSessionUploaded;
    }

    private void OnSessionUploaded(object? sender, ScanSession session)
    {
        // The task is discarded, so the event raiser isn't held up by the network round trip. Any
        // exception is caught and logged inside the called method.
        _ = TryIncrementForUploadedSessionAsync(session, CancellationToken.None);
    }

    /// <summary>Supervisor ALLOW override — count only.</summary>
    public void NotifySupervisorAllowOverride(string sessionId, DecisionOutcome originalDecision)
    {
        // Fire-and-forget like the upload handler; the sessionId is used only for logging.
        _ = TryIncrementForSupervisorAllowAsync(sessionId, originalDecision, CancellationToken.None);
    }

    /// <summary>Manual check-in admit — count only; respects skip guards.</summary>
    public void NotifyManualAdmit(string? personKey, DecisionOutcome? decision)
    {
        _ = TryIncrementForManualAdmitAsync(personKey, decision, CancellationToken.None);
    }

    internal async Task TryIncrementForUploadedSessionAsync(ScanSession session, CancellationToken ct)
    {
        try
        {
            // The skip checks run in a fixed order, and each one logs its own reason tag, so a
            // debug log shows which rule stopped the count.
            if (session.ScannerFamily == Scanning.ScannerFamily.Remote)
            {
                _logger.LogDebug("Venue occupancy auto-increment skipped for {SessionId}: remote", session.SessionId);
                return;
            }

            if (session.IsManualCheckIn)
            {
                _logger.LogDebug("Venue occupancy auto-increment skipped for {SessionId}: manual_checkin", session.SessionId);
                return;
            }

            if (session.Decision is null || session.Decision.Verdict != DecisionVerdict.Allow)
            {
                _logger.LogDebug(
                    "Venue occupancy auto-increment skipped for {SessionId}: not_allow ({Verdict})",
                    session.SessionId,
                    session.Decision?.Verdict);
                return;
            }

            // An Allow that carries a DuplicateScan reason is not counted again.
            if (session.Decision.Reasons.Contains(ReviewReason.DuplicateScan))
            {
                _logger.LogDebug("Venue occupancy auto-increment skipped for {SessionId}: duplicate", session.SessionId);
                return;
            }

            // The settings gate below needs a snapshot, so one is fetched first if none is cached
            // yet.
            await EnsureSnapshotAsync(ct).ConfigureAwait(false);
            var snapshot = _state.Snapshot;
            // The reason tag follows the first check that fails. With a snapshot where Enabled is
            // true and AutoIncrementOnScan is false, the tag is "auto_increment_off". With no
            // snapshot at all, it is "no_snapshot".
            if (snapshot is not { Settings.Enabled: true, Settings.AutoIncrementOnScan: true })
            {
                var reason = snapshot is null
                    ? "no_snapshot"
                    : !snapshot.Settings.Enabled
                        ? "disabled"
                        : "auto_increment_off";
                _logger.LogDebug("Venue occupancy auto-increment skipped for {SessionId}: {Reason}", session.SessionId, reason);
                return;
            }

            // A cloud profile id of 42 becomes person key "p:42". Sessions without a profile id
            // send no person key.
            var personKey = session.CloudProfileId is { } profileId ? $"p:{profileId}" : null;
            await AdjustEntryAsync(personKey, _stationName.ResolvedName, "scan_entry", ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Venue occupancy auto-increment failed after upload");
        }
    }

    internal async Task TryIncrementForSupervisorAllowAsync(
        string sessionId,
        DecisionOutcome originalDecision,
        CancellationToken ct)
    {
        try
        {
            // Only an override of a decision that was not already Allow adds one; an original
            // Allow returns here without counting.
            if (originalDecision.Verdict == DecisionVerdict.Allow)
                return;

            await EnsureSnapshotAsync(ct).ConfigureAwait(false);
            var snapshot = _state.Snapshot;
            // Unlike the other two paths, this gate returns without logging a reason.
            if (snapshot is not { Settings.Enabled: true, Settings.AutoIncrementOnScan: true })
                return;

            // No person key is sent for overrides, and they reuse the "scan_entry" reason.
            await AdjustEntryAsync(
                    personKey: null,
                    _stationName.ResolvedName,
                    "scan_entry",
                    ct)
                .ConfigureAwait(false);

            _logger.LogDebug(
                "Venue occupancy auto-increment after supervisor Allow for session {SessionId}",
                sessionId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Venue occupancy auto-increment failed after override");
        }
    }

    internal async Task TryIncrementForManualAdmitAsync(string? personKey, DecisionOutcome? decision, CancellationToken ct)
    {
        try
        {
            // A null decision passes this guard. A BanListMatch or Underage reason blocks the
            // count whatever the verdict was.
            if (decision is not null
                && (decision.Reasons.Contains(ReviewReason.BanListMatch) || decision.Reasons.Contains(ReviewReason.Underage)))
            {
                _logger.LogDebug("Venue occupancy manual admit skipped: ban_or_underage ({Verdict})", decision.Verdict);
                return;
            }

            await EnsureSnapshotAsync(ct).ConfigureAwait(false);
            var snapshot = _state.Snapshot;
            if (snapshot is not { Settings.Enabled: true, Settings.AutoIncrementOnScan: true })
            {
                var reason = snapshot is null
                    ? "no_snapshot"
                    : !snapshot.Settings.Enabled
                        ? "disabled"
                        : "auto_increment_off";
                _logger.LogDebug("Venue occupancy manual admit skipped: {Reason}", reason);
                return;
            }

            // Manual admits send the caller's person key as given and use the "manual_entry"
            // reason.
            await AdjustEntryAsync(
                    personKey,
                    _stationName.ResolvedName,
                    "manual_entry",
                    ct)
                .ConfigureAwait(false);

            _logger.LogDebug("Venue occupancy auto-increment after manual check-in admit");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Venue occupancy auto-increment failed after manual check-in");
        }
    }

    private async Task AdjustEntryAsync(
        string? personKey,
        string? stationName,
        string reason,
        CancellationToken ct)
    {
        // Every path sends the same request shape: a delta of 1, source "bridge_scan", and no scan
        // id. Only the reason, station and person key vary.
        var result = await _client.AdjustAsync(
                new VenueOccupancyAdjustRequest(
                    Delta: 1,
                    Reason: reason,
                    Source: "bridge_scan",
                    StationName: stationName,
                    ScanId: null,
                    PersonKey: personKey),
                ct)
            .ConfigureAwait(false);

        // A full snapshot in the response replaces the cached one outright, and no local patching
        // is done.
        if (result.Snapshot is not null)
        {
            _state.Apply(result.Snapshot);
            return;
        }

        // Without a snapshot, a successful response's count is patched into the cached snapshot.
        // If nothing is cached yet, the count is not stored.
        if (result.Success && result.CurrentCount is { } count)
        {
            var snap = _state.Snapshot;
            if (snap is not null)
            {
                // The version is bumped and capacity is derived locally. With MaxCapacity 100,
                // count 100 gives AtCapacity true and RemainingCapacity 0. Count 103 gives Max(0,
                // -3) = 0. With no MaxCapacity, AtCapacity is false and RemainingCapacity is null.
                _state.Apply(snap with
                {
                    CurrentCount = count,
                    Version = snap.Version + 1,
                    AtCapacity = snap.Settings.MaxCapacity is { } max && count >= max,
                    RemainingCapacity = snap.Settings.MaxCapacity is { } cap
                        ? Math.Max(0, cap - count)
                        : null
                });
            }
        }

        // A response flagged Skipped is not treated as a failure. The warning prefers ErrorCode
        // and falls back to ErrorMessage.
        if (!result.Success && !result.Skipped)
        {
            _logger.LogWarning(
                "Venue occupancy {Reason} adjust failed: {Error}",
                reason,
                result.ErrorCode ?? result.ErrorMessage);
        }
    }

    private async Task EnsureSnapshotAsync(CancellationToken ct)
    {
        // Once a snapshot is cached, this never refetches. Freshness then depends on adjust
        // responses and other callers of Apply.
        if (_state.Snapshot is not null)
            return;

        var snap = await _client.GetSnapshotAsync(ct).ConfigureAwait(false);
        // A failed or empty GET leaves the state null, so the caller then skips with
        // "no_snapshot".
        if (snap.Success && snap.Snapshot is not null)
            _state.Apply(snap.Snapshot);
    }
}
