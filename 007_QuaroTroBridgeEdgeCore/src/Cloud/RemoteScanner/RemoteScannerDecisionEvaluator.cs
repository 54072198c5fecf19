/*
 * Produces the final verdict for a remote-scanner session, using only barcode data and the webcam
 * image. EvaluateAsync first checks the local ban/watch lists and, if enabled, a peer lookup. It
 * merges the two and then ORs in the ban/watch signals from the cloud payload. Next it runs
 * identity and image duplicate checks and builds a fixed remote evidence profile. It passes all of
 * these to the decision policy and returns a copy of the session at the Decided stage. The
 * optional dependencies can be null; the features that rely on them are then skipped or treated as
 * unavailable.
 */
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.WatchBan;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud.RemoteScanner;

/// <summary>
/// Applies local ban/watch lists, duplicate detection, and <see cref="IDecisionPolicy"/> after
/// remote payload enrichment — without hardware OCR or barcode recognition engines.
/// </summary>
public sealed class RemoteScannerDecisionEvaluator
{
    private readonly IWatchBanListService _watchBan;
    private readonly IDuplicateDetector _duplicateDetector;
    private readonly IDecisionPolicy _decisionPolicy;
    private readonly AgeVerificationOptions _ageOptions;
    private readonly FraudThresholdOptions _fraudOptions;
    private readonly DuplicateDetectionOptions _duplicateOptions;
    private readonly WatchBanOptions _watchBanOptions;
    /// <summary>
    /// When present and carrying a cloud minimum age, it overrides the age passed to the policy.
    /// </summary>
    private readonly SettingsSyncService? _settingsSync;
    private readonly IPeerListCheckService? _peerListCheck;
    /// <summary>
    /// Read both for the evidence profile and to skip the peer lookup while offline.
    /// </summary>
    private readonly NetworkHealthCheck? _networkHealth;
    private readonly ILogger<RemoteScannerDecisionEvaluator> _logger;

    public RemoteScannerDecisionEvaluator(
        IWatchBanListService watchBan,
        IDuplicateDetector duplicateDetector,
        IDecisionPolicy decisionPolicy,
        IOptions<AgeVerificationOptions> ageOptions,
        IOptions<FraudThresholdOptions> fraudOptions,
        IOptions<DuplicateDetectionOptions> duplicateOptions,
        IOptions<WatchBanOptions>? watchBanOptions = null,
        SettingsSyncService? settingsSync = null,
        IPeerListCheckService? peerListCheck = null,
        NetworkHealthCheck? networkHealth = null,
        ILogger<RemoteScannerDecisionEvaluator>? logger = null)
    {
        // The required dependencies throw at construction. The optional ones fall back to
        // defaults, and WatchBanOptions falls back to a fresh instance, so the peer lookup depends
        // on that instance's EnablePeerBanLookup value.
        _watchBan = watchBan ?? throw new ArgumentNullException(nameof(watchBan));
        _duplicateDetector = duplicateDetector ?? throw new ArgumentNullException(nameof(duplicateDetector));
        _decisionPolicy = decisionPolicy ?? throw new ArgumentNullException(nameof(decisionPolicy));
        _ageOptions = ageOptions?.Value ?? throw new ArgumentNullException(nameof(ageOptions));
        _fraudOptions = fraudOptions?.Value ?? throw new ArgumentNullException(nameof(fraudOptions));
        _duplicateOptions = duplicateOptions?.Value ?? throw new ArgumentNullException(nameof(duplicateOptions));
        _watchBanOptions = watchBanOptions?.Value ?? new WatchBanOptions();
        _settingsSync = settingsSync;
        _peerListCheck = peerListCheck;
        _networkHealth = networkHealth;
        _logger = logger ?? NullLogger<RemoteScannerDecisionEvaluator>.Instance;
    }

    /// <summary>
    /// Merges local ban/watch results with cloud <c>ban_list_status</c> / <c>watch_list_status</c> /
    /// <c>flags</c> from the remote lookup payload. Cloud-matched IDs still appear in local ban/watch
    /// panels (merged result); decision policy and review remain authoritative.
    /// </summary>
    public async Task<ScanSession> EvaluateAsync(
        ScanSession session,
        RemoteScannerScanPayload scan,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(scan);

        // This is used only for Remote sessions, and any other scanner family is rejected before
        // any check runs.
        if (session.ScannerFamily != ScannerFamily.Remote)
        {
            throw new ArgumentException(
                "Remote decision evaluator requires ScannerFamily.Remote.",
                nameof(session));
        }

        // Non-UTC kinds are relabelled, not converted. An Unspecified 14:00 becomes 14:00 UTC, and
        // that value is passed on to the duplicate checks and the policy.
        DateTime scanTimeUtc = session.CapturedAtUtc.Kind == DateTimeKind.Utc
            ? session.CapturedAtUtc
            : DateTime.SpecifyKind(session.CapturedAtUtc, DateTimeKind.Utc);

        var localBanWatch = _watchBan.Check(session.BarcodeData);
        var peerResult = await ResolvePeerBanAsync(session, ct).ConfigureAwait(false);
        // The order is local list, then peer result, then cloud flags. The cloud flags can only
        // add ban or watch matches, never remove them.
        var watchBanResult = OrCloudFlags(
            ScanPipeline.MergeLocalAndPeer(localBanWatch, peerResult),
            scan);

        var duplicateResult = _duplicateDetector.CheckIdentity(
            session.BarcodeData,
            session.SessionId,
            scanTimeUtc);
        // The non-short-circuit | runs the image duplicate check even when the identity check
        // already found a duplicate.
        bool isDuplicate = duplicateResult.IsDuplicate
                           | _duplicateDetector.IsDuplicate(
                               session.SessionId,
                               session.WebcamImage);

        EvidenceProfile evidence = BuildEvidenceProfile(session);
        // Null is passed when there is no sync service or it has no cloud minimum age.
        int? effectiveMinAge = _settingsSync is { HasMinAgeFromCloud: true }
            ? _settingsSync.EffectiveMinAge
            : (int?)null;

        DecisionOutcome outcome = _decisionPolicy.Evaluate(
            evidence,
            session.BarcodeData?.DateOfBirth,
            session.BarcodeData?.ExpirationDate,
            watchBanResult.IsBanMatch,
            watchBanResult.IsWatchMatch,
            isDuplicate,
            scanTimeUtc,
            _ageOptions,
            _fraudOptions,
            effectiveMinAge,
            _duplicateOptions,
            duplicateResult.OriginalVerdict,
            DateOnly.FromDateTime(scanTimeUtc.ToLocalTime()));

        _logger.LogInformation(
            "Remote decided {SessionId}: {Verdict} reasons=[{Reasons}] ban={Ban} watch={Watch} dup={Dup}",
            session.SessionId,
            outcome.Verdict,
            string.Join(", ", outcome.Reasons),
            watchBanResult.IsBanMatch,
            watchBanResult.IsWatchMatch,
            isDuplicate);

        // The duplicate alert, elapsed time and prior session id come only from the identity
        // check, even when isDuplicate was set by the image check.
        return session with
        {
            Stage = PipelineStage.Decided,
            Decision = outcome,
            WatchBanResult = watchBanResult,
            RecentDuplicateAlert = duplicateResult.AlertText,
            DuplicateElapsed = duplicateResult.Elapsed,
            DuplicatePriorSessionId = duplicateResult.PriorSessionId
        };
    }

    /// <summary>
    /// Treats cloud scanner ban/watch classifications as authoritative API signals: if either
    /// the top-level payload fields or <c>flags[]</c> indicate ban/watch, the session is tagged
    /// on that list regardless of local list content (still surfaced locally when also listed).
    /// </summary>
    internal static WatchBanCheckResult OrCloudFlags(
        WatchBanCheckResult localOrPeer,
        RemoteScannerScanPayload scan)
    {
        // A ban is flagged if either the top-level status counts as positive or the flags list
        // contains "ban". Watch works the same way with "watch".
        bool banFlag = RemoteScannerVerdictMapper.IsPositiveStatus(scan.BanListStatus)
                       || RemoteScannerVerdictMapper.FlagsContain(scan.Flags, "ban");
        bool watchFlag = RemoteScannerVerdictMapper.IsPositiveStatus(scan.WatchListStatus)
                         || RemoteScannerVerdictMapper.FlagsContain(scan.Flags, "watch");

        if (!banFlag && !watchFlag)
        {
            // With no cloud signal, the same result object is returned unchanged.
            return localOrPeer;
        }

        // The list entries are kept from the local or peer result. A cloud-only ban therefore sets
        // IsBanMatch to true while BanEntry stays whatever the local or peer result held, possibly
        // null.
        return new WatchBanCheckResult(
            IsBanMatch: localOrPeer.IsBanMatch || banFlag,
            IsWatchMatch: localOrPeer.IsWatchMatch || watchFlag,
            BanEntry: localOrPeer.BanEntry,
            WatchEntry: localOrPeer.WatchEntry);
    }

    /// <summary>
    /// A remote session has no MRZ, OCR, fraud score, face crop or IR/UV images, so those flags are
    /// false and their scores 0. Orientation confidence is fixed at 1, and offline defaults to
    /// false when no health check is present. The five trailing positional values are passed as
    /// literals.
    /// </summary>
    private EvidenceProfile BuildEvidenceProfile(ScanSession session)
    {
        return new EvidenceProfile(
            ScannerFamily: ScannerFamily.Remote,
            HasBarcodeData: session.BarcodeData is not null,
            HasMrzData: false,
            HasOcrData: false,
            HasFraudScore: false,
            HasFaceCrop: false,
            HasIrImages: false,
            HasUvImages: false,
            HasWebcamPhoto: session.WebcamImage is { Length: > 0 },
            OcrConfidence: 0f,
            FraudScore: 0f,
            BanListFreshness: _watchBan.BanListFreshness,
            WatchListFreshness: _watchBan.WatchListFreshness,
            OrientationConfidence: 1f,
            IsNetworkOffline: _networkHealth?.IsOffline ?? false,
            RequiresWebcam: false,
            HasBackImage: false,
            IsMilitaryDocument: session.BarcodeData?.MilitaryCardFormat is not null,
            IsDemoCardSentinel: false,
            CloudVerdict: null,
            false,
            false,
            false,
            false,
            true);
    }

    private async Task<PeerListCheckResult> ResolvePeerBanAsync(ScanSession session, CancellationToken ct)
    {
        // The result is Unavailable when no peer service is injected, the lookup is disabled, or
        // the network is offline. Otherwise the barcode fields, which may be null, are passed
        // straight to the peer service.
        if (_peerListCheck is null || !_watchBanOptions.EnablePeerBanLookup)
        {
            return PeerListCheckResult.Unavailable;
        }

        if (_networkHealth?.IsOffline ?? false)
        {
            return PeerListCheckResult.Unavailable;
        }

        return await _peerListCheck.CheckAsync(
            session.BarcodeData?.IdNumber,
            session.BarcodeData?.FirstName,
            session.BarcodeData?.LastName,
            session.BarcodeData?.DateOfBirth,
            ct).ConfigureAwait(false);
    }
}
