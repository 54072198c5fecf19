using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Wraps IUserStatusService with a lookup time limit and optional audit rows; reads never throw
/// except on caller cancellation.
/// </summary>
public sealed class LoyaltyTierController
{
    /// <summary>
    /// Audit event type emitted by <see cref="SetTierAsync"/> on a successful tier mutation.
    /// The detail column carries <c>tier=&lt;value&gt;; id=&lt;first-4-of-IdNumber&gt;...</c>.
    /// </summary>
    public const string TierChangeAuditEventType = "loyalty.tier.change";

    /// <summary>
    /// Audit event type emitted by <see cref="SetTierAsync"/> when the cloud mutation call
    /// fails or throws. Mirrors the success path's detail shape with an appended error.
    /// </summary>
    public const string TierChangeFailedAuditEventType = "loyalty.tier.change.failed";

    private readonly IUserStatusService _statusService;
    private readonly IAuditHistoryStore? _auditHistory;
    private readonly TimeProvider _clock;
    private readonly RewardsOptions _rewards;
    private readonly ILogger<LoyaltyTierController> _logger;

    public LoyaltyTierController(
        IUserStatusService statusService,
        ILogger<LoyaltyTierController> logger,
        TimeProvider? clock = null,
        // Optional: without a store no audit rows are written.
        IAuditHistoryStore? auditHistory = null,
        // Optional: falls back to default RewardsOptions.
        IOptions<RewardsOptions>? rewards = null)
    {
        ArgumentNullException.ThrowIfNull(statusService);
        ArgumentNullException.ThrowIfNull(logger);

        this._statusService = statusService;
        this._logger = logger;
        this._clock = clock ?? TimeProvider.System;
        this._auditHistory = auditHistory;
        this._rewards = rewards?.Value ?? new RewardsOptions();
    }

    /// <summary>
    /// Builds a <see cref="LoyaltyTierIdentity"/> from a finalized
    /// <see cref="ScanSession"/>. Returns <see langword="null"/> when the
    /// session has no parsed barcode, or when the parser couldn't extract
    /// a non-empty <see cref="ExtractedBarcodeData.IdNumber"/> (the field
    /// the cloud uses to key the user). All other parsed fields are passed
    /// through verbatim.
    /// </summary>
    public static LoyaltyTierIdentity? ResolveIdentity(ScanSession? session)
    {
        var bd = session?.BarcodeData;
        if (bd is null)
            return null;

        // A whitespace-only IdNumber is rejected too, since the cloud keys users by it.
        if (String.IsNullOrWhiteSpace(bd.IdNumber))
            return null;

        return new LoyaltyTierIdentity(
            IdNumber: bd.IdNumber,
            FirstName: bd.FirstName,
            LastName: bd.LastName,
            // ISO date, culture-invariant.
            DateOfBirth: bd.DateOfBirth?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The tier as shown to the operator: a known tier in its canonical spelling, whatever the case
    /// the cloud sent; any other value verbatim.
    /// </summary>
    public static string FormatTierDisplay(string tier) =>
        LoyaltyTier.All.FirstOrDefault(known => known.Length > 0 && string.Equals(known, tier, StringComparison.OrdinalIgnoreCase)) ?? tier;

    /// <summary>
    /// Returns the current tier for <paramref name="identity"/> via
    /// <see cref="IUserStatusService.GetStatusAsync"/>, bounded by
    /// <see cref="RewardsOptions.LookupTimeoutMs"/>. Unknown tier values from the
    /// response propagate verbatim. Failures, budget timeouts and exceptions yield
    /// <see langword="null"/>; only caller cancellation propagates.
    /// </summary>
    public async Task<string?> GetCurrentTierAsync(LoyaltyTierIdentity identity, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(identity);

        // Bound the Cloud call by the configured lookup budget so a slow upstream
        // cannot keep the operator waiting.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source cancels when either the caller's token or this budget fires, which is
        // how the catch filters below tell the two apart.
        budget.CancelAfter(TimeSpan.FromMilliseconds(_rewards.LookupTimeoutMs));

        try
        {
            var result = await _statusService
                .GetStatusAsync(identity.IdNumber, identity.FirstName, identity.LastName, identity.DateOfBirth, budget.Token)
                .ConfigureAwait(false);

            if (!result.Success)
            {
                _logger.LogDebug("Loyalty tier get failed: {Error}", result.ErrorMessage ?? "unknown");
                return null;
            }

            return result.UserStatus;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller cancellation — propagate.
            throw;
        }
        catch (OperationCanceledException oce)
        {
            // The inner budget fired before the caller's token did: treat as unknown.
            _logger.LogDebug(oce, "Loyalty tier get exceeded its {BudgetMs}ms budget; treating as unknown", _rewards.LookupTimeoutMs);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Loyalty tier get threw; treating as unknown");
            return null;
        }
    }

    /// <summary>
    /// Posts the operator's chosen tier for <paramref name="identity"/>, then appends
    /// one <see cref="TierChangeAuditEventType"/> (success) or
    /// <see cref="TierChangeFailedAuditEventType"/> (failure) row.
    /// </summary>
    public async Task<bool> SetTierAsync(LoyaltyTierIdentity identity, string newTier, string? staffName, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(identity);

        // Reject non-canonical tiers locally so no Cloud round-trip is spent on them
        // and the audit log never carries an unrecognised tier value.
        if (!LoyaltyTier.IsKnown(newTier))
        {
            _logger.LogWarning("Loyalty tier set rejected: {Tier} is not a canonical tier", newTier);
            return false;
        }

        try
        {
            var result = await _statusService
                .SetStatusAsync(identity.IdNumber, newTier, identity.FirstName, identity.LastName, identity.DateOfBirth, ct)
                .ConfigureAwait(false);

            if (!result.Success)
            {
                // The server's message is appended verbatim as the error part, falling back to
                // "server-rejected" when none is given.
                LogAudit(TierChangeFailedAuditEventType, identity, newTier, staffName, result.ErrorMessage ?? "server-rejected");
                return false;
            }

            LogAudit(TierChangeAuditEventType, identity, newTier, staffName);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation — propagate without an audit row.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Loyalty tier set threw");
            // Only the word "exception" goes into the audit detail; the exception itself reaches
            // the logger alone.
            LogAudit(TierChangeFailedAuditEventType, identity, newTier, staffName, detail: "exception");
            return false;
        }
    }

    /// <summary>
    /// Best-effort audit append. Skipped when no audit store is wired.
    /// </summary>
    private void LogAudit(string eventType, LoyaltyTierIdentity identity, string newTier, string? staffName, string? detail = null)
    {
        if (_auditHistory is null)
        {
            return;
        }

        // Only the first 4 chars of IdNumber are written, never the raw ID.
        var idPrefix = Prefix(identity.IdNumber);
        // Whitespace-only detail counts as absent, so no empty "error=" segment is written.
        var rawDetail = String.IsNullOrWhiteSpace(detail)
            ? "tier=" + newTier + "; id=" + idPrefix
            : "tier=" + newTier + "; id=" + idPrefix + "; error=" + detail;

        _auditHistory.Append(new AuditEntry(
            EventType: eventType,
            SessionId: null,
            Detail: rawDetail,
            UserContext: String.IsNullOrWhiteSpace(staffName) ? null : staffName,
            TimestampUtc: _clock.GetUtcNow().UtcDateTime));
    }

    /// <summary>
    /// IDs of four characters or fewer are written whole with no ellipsis; "AB12345" becomes
    /// "AB12...", "AB12" stays "AB12".
    /// </summary>
    private static string Prefix(string id)
        => id.Length > 4 ? id[..4] + "..." : id;
}

/// <summary>
/// Lightweight identity payload for <see cref="LoyaltyTierController"/> lookups.
/// Constructed from a finalized <see cref="ScanSession"/>'s parsed barcode data
/// via <see cref="LoyaltyTierController.ResolveIdentity"/>.
/// </summary>
public sealed record LoyaltyTierIdentity(
    string IdNumber,
    string? FirstName,
    string? LastName,
    string? DateOfBirth);
