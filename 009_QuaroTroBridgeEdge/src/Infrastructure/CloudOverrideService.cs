using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scoring;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// ErrorMessage is operator-facing text and is set only when Success is false.
/// </summary>
public sealed record OverrideResult(bool Success, string? ErrorMessage = null);

/// <summary>A supervisor's change of a scan's verdict, authorised by the admin PIN.</summary>
public interface IOverrideService
{
    Task<OverrideResult> OverrideAsync(
        string sessionId,
        DecisionOutcome original,
        DecisionVerdict newVerdict,
        string reason,
        string pin,
        IReadOnlyList<FraudCheckBreakdown>? fraudBreakdown);
}

/// <summary>
/// Checks the PIN with the cloud's admin PIN service, then writes the override record into the
/// session's folder so the persisted scan carries it.
/// </summary>
public sealed class CloudOverrideService : IOverrideService
{
    private readonly IAdminPinService _adminPin;
    private readonly ISessionPersister _persister;
    private readonly ILogger<CloudOverrideService> _logger;

    public CloudOverrideService(IAdminPinService adminPin, ISessionPersister persister, ILogger<CloudOverrideService> logger)
    {
        _adminPin = adminPin;
        _persister = persister;
        _logger = logger;
    }

    public async Task<OverrideResult> OverrideAsync(
        string sessionId,
        DecisionOutcome original,
        DecisionVerdict newVerdict,
        string reason,
        string pin,
        IReadOnlyList<FraudCheckBreakdown>? fraudBreakdown)
    {
        // The PIN is checked before any record is built, so a rejected or unverifiable PIN leaves
        // the session folder untouched. No token is passed, so the check runs until it completes.
        var pinResult = await _adminPin.VerifyPinAsync(pin, CancellationToken.None).ConfigureAwait(false);
        if (pinResult != PinVerificationResult.Verified)
        {
            // Any result other than Verified or Rejected is reported to the operator as the server
            // being unreachable.
            return new OverrideResult(false, pinResult == PinVerificationResult.Rejected
                ? "Incorrect PIN."
                : "Cannot reach server to verify PIN. Try again.");
        }

        // The record holds only a Base64 SHA-256 digest of the PIN, never the PIN itself.
        using var sha = SHA256.Create();
        var pinHash = Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(pin)));
        var record = new OverrideRecord(sessionId, original.Verdict, newVerdict, reason, pinHash, DateTime.UtcNow);
        // The record decides which verdict changes are allowed. A disallowed one is refused even
        // though the PIN was accepted.
        if (!record.IsValid)
        {
            return new OverrideResult(false, $"A {original.Verdict} verdict cannot be changed to {newVerdict}.");
        }

        // Only the concrete SessionPersister writes the record. With any other ISessionPersister
        // the override is logged and reported as successful without being written.
        if (_persister is SessionPersister persister)
        {
            await persister.PersistOverrideAsync(sessionId, record, CancellationToken.None).ConfigureAwait(false);
        }
        // fraudBreakdown is used only for its count in this log line; null logs 0.
        _logger.LogInformation(
            "Verdict override {SessionId}: {Original} -> {New} (fraud checks: {Count})",
            sessionId, original.Verdict, newVerdict, fraudBreakdown?.Count ?? 0);
        return new OverrideResult(true);
    }
}
