using System;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Storage;
using QuaroTro.Bridge.Edge.Core.WatchBan;
using QuaroTro.Bridge.Edge.Core.Webcam;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.VisitHistory;

/// <summary>
/// Persists a manual staff check-in as a synthetic <see cref="ScanSession"/>
/// without driving the live pipeline. The session reuses the
/// <see cref="IWatchBanListService"/>, <see cref="IDuplicateDetector"/>, and
/// <see cref="BacklogUploader"/>, so the resulting session is persisted and
/// uploaded through the same path as a real scan.
///
/// <para>
/// <b>Profile join key:</b> the synthetic session inherits the source
/// <see cref="VisitHistoryEntry.ProfileId"/> via <c>CloudProfileId</c>.
/// </para>
///
/// <para>
/// <b>Webcam policy:</b> the executor attempts a single snapshot grab against
/// the live webcam stream the moment staff clicks "Manual check-in". If the
/// webcam is unavailable (handle not open, stream not running) the attempt
/// logs and returns, and the row still writes. Capture errors are logged at
/// Warning so an off-site Edge does not silently lose the photo evidence.
/// </para>
///
/// <para>
/// <b>Offline-first contract:</b> apart from the optional peer-list lookup,
/// which is skipped when the network is reported offline, this executor only
/// writes to local disk and optionally enqueues an upload in the background.
/// </para>
/// </summary>
public sealed class ManualCheckInExecutor : IManualCheckInExecutor
{
    private readonly ISessionPersister _persister;
    private readonly IWatchBanListService _watchBan;
    private readonly IPeerListCheckService? _peerListCheck;
    private readonly NetworkHealthCheck? _networkHealth;
    private readonly WatchBanOptions _watchBanOptions;
    private readonly IDecisionPolicy _decisionPolicy;
    private readonly IDuplicateDetector _duplicateDetector;
    private readonly AgeVerificationOptions _ageOptions;
    private readonly FraudThresholdOptions _fraudOptions;
    private readonly DuplicateDetectionOptions _duplicateOptions;
    private readonly BacklogUploader? _uploader;
    private readonly IWebcamService? _webcam;
    private readonly WebcamOptions _webcamOptions;
    private readonly TimeProvider _clock;
    private readonly SettingsSyncService? _settingsSync;
    private readonly ProfileImageCache? _profileImageCache;
    private readonly ISessionStore _sessionStore;
    private readonly ILogger<ManualCheckInExecutor> _logger;

    public ManualCheckInExecutor(
        ISessionPersister persister,
        ILogger<ManualCheckInExecutor> logger,
        IWatchBanListService watchBan,
        IDecisionPolicy decisionPolicy,
        IDuplicateDetector duplicateDetector,
        IOptions<AgeVerificationOptions> ageOptions,
        IOptions<FraudThresholdOptions> fraudOptions,
        IOptions<DuplicateDetectionOptions>? duplicateOptions = null,
        BacklogUploader? uploader = null,
        IWebcamService? webcam = null,
        IOptions<WebcamOptions>? webcamOptions = null,
        TimeProvider? clock = null,
        IPeerListCheckService? peerListCheck = null,
        NetworkHealthCheck? networkHealth = null,
        IOptions<WatchBanOptions>? watchBanOptions = null,
        SettingsSyncService? settingsSync = null,
        ProfileImageCache? profileImageCache = null,
        ISessionStore? sessionStore = null)
    {
        _persister = persister ?? throw new ArgumentNullException(nameof(persister));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _watchBan = watchBan ?? throw new ArgumentNullException(nameof(watchBan));
        _decisionPolicy = decisionPolicy ?? throw new ArgumentNullException(nameof(decisionPolicy));
        _duplicateDetector = duplicateDetector ?? throw new ArgumentNullException(nameof(duplicateDetector));
        _ageOptions = ageOptions?.Value ?? throw new ArgumentNullException(nameof(ageOptions));
        _fraudOptions = fraudOptions?.Value ?? throw new ArgumentNullException(nameof(fraudOptions));
        _duplicateOptions = duplicateOptions?.Value ?? new DuplicateDetectionOptions();
        _uploader = uploader;
        _webcam = webcam;
        _webcamOptions = webcamOptions?.Value ?? new WebcamOptions();
        _clock = clock ?? TimeProvider.System;
        _peerListCheck = peerListCheck;
        _networkHealth = networkHealth;
        _watchBanOptions = watchBanOptions?.Value ?? new WatchBanOptions();
        _settingsSync = settingsSync;
        _profileImageCache = profileImageCache;
        // Session-identity files under the session folders are
        // DPAPI-protected via the shared ISessionStore. Null falls back to
        // unlogged DPAPI so callers that predate the parameter still construct.
        _sessionStore = sessionStore ?? DpapiSessionStore.CreateUnlogged();
    }

    /// <summary>
    /// Lookup shape for re-reading the source session's persisted
    /// <c>meta.json</c>. Only the fields a manual check-in needs are
    /// deserialised; unknown fields in the file are ignored.
    /// </summary>
    private sealed class PriorMetaJson
    {
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? MiddleName { get; set; }
        /// <summary>Legacy key read as a fallback when
        /// <see cref="MiddleName"/> is blank.</summary>
        public string? MiddleInitial { get; set; }
        public string? Dob { get; set; }
        public string? ExpiryDate { get; set; }
        public string? IdNumber { get; set; }
        public string? IdState { get; set; }
        public string? JurisdictionCode { get; set; }
        public string? Sex { get; set; }
        // Demographics Edge's schema does not model — read only so their
        // presence can be reported.
        public string? HeightFeet { get; set; }
        public string? HeightInches { get; set; }
        public string? WeightLb { get; set; }
        public string? EyeColor { get; set; }
        public string? HairColor { get; set; }
    }

    /// <summary>
    /// Snake-case, case-insensitive options used to read the prior
    /// <c>meta.json</c> document.
    /// </summary>
    private static readonly JsonSerializerOptions PriorMetaOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    /// <inheritdoc />
    public async Task<ScanSession> ExecuteAsync(VisitHistoryEntry entry, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(entry);

        var sessionId = Guid.NewGuid().ToString("N");
        // The UTC capture time is taken once, before any I/O. The duplicate check, the decision
        // and the persisted row then all use the same instant, whatever the webcam wait costs.
        var capturedAtUtc = _clock.GetUtcNow().UtcDateTime;

        // The prefetch runs first and swallows its own errors, so it never blocks or fails the
        // check-in. The webcam image is keyed by the new session id.
        PrefetchPreviousVisitImages(entry, sessionId);

        // Re-read the source session's meta.json so the manual check-in
        // persists the identity fields a real barcode scan would carry,
        // including those the grid's summary does not surface. Disk read
        // is local-only.
        var priorMeta = TryReadPriorMeta(entry);

        // DOB: prefer the prior meta value and fall back to the DB-join
        // entry value. Personal data — never logged.
        var dateOfBirth = PreferPrior(priorMeta?.DateOfBirth, entry.DateOfBirth);

        // The name fields prefer the entry and fall back to prior meta. DOB and ID number do the
        // reverse and prefer prior meta. Entry names pass through unsanitised, while the
        // prior-meta names were already sanitised when read. Middle name, expiry, jurisdiction and
        // sex come only from prior meta, so they are null when meta.json is unreadable.
        var barcode = new ExtractedBarcodeData(
            entry.FirstName ?? priorMeta?.FirstName,
            entry.LastName ?? priorMeta?.LastName,
            priorMeta?.MiddleName,
            dateOfBirth,
            priorMeta?.ExpirationDate,
            PreferPrior(priorMeta?.IdNumber, entry.IdNumber),
            priorMeta?.JurisdictionCode,
            null,
            null,
            null,
            null,
            null,
            priorMeta?.Sex,
            null,
            null,
            null,
            null,
            null,
            null);

        // Physical description (height/weight/eyes/hair) is not modelled by
        // ExtractedBarcodeData. Only its PRESENCE is logged, never the
        // values, which keeps PHI out of the diagnostics stream.
        if (priorMeta?.HasSkippedDemographics == true)
        {
            _logger.LogDebug(
                "Manual check-in {SessionId}: prior meta carried physical demographics (height/weight/eye/hair) that Edge's schema does not model; skipped",
                sessionId);
        }

        // Capture the latest webcam frame within the scan-snapshot wait
        // window (WebcamOptions.ScanSnapshotWaitMs). Failure to grab does
        // NOT block the row write: a manual check-in without a running
        // webcam still produces a valid session, with no photo evidence.
        var webcamBytes = await TryCaptureWebcamAsync(sessionId, ct).ConfigureAwait(false);

        // Manual check-in has no photo for the local watch/ban check. The
        // peer list still applies when lookup is enabled.
        var localBanOnly = _watchBan.Check(barcode, null);
        var peerBan = await ResolvePeerBanAsync(barcode, ct).ConfigureAwait(false);
        // Local and peer results are combined with the same merge the live pipeline uses. An
        // Unavailable peer result leaves the local result to decide.
        var banResult = ScanPipeline.MergeLocalAndPeer(localBanOnly, peerBan);

        // This is checked against this session's own id and capture time, so the detector can tell
        // a prior visit apart from the session being created.
        var duplicateResult = _duplicateDetector.CheckIdentity(barcode, sessionId, capturedAtUtc);

        // Manual check-in is staff-initiated; the evidence profile mirrors what
        // we know: scanner family Manual, no cloud GetResult available, no DPP.
        // Keeping these flags explicit means the IDecisionPolicy can apply the
        // same downgrade rules used for the other reduced-evidence paths.
        var evidence = new EvidenceProfile(
            ScannerFamily.Manual,
            true,
            false,
            false,
            false,
            false,
            false,
            false,
            webcamBytes is { Length: > 0 },
            0f,
            0f,
            _watchBan.BanListFreshness,
            _watchBan.WatchListFreshness,
            1f,
            false,
            false,
            false,
            false,
            false,
            null,
            false,
            false,
            false,
            false,
            true);

        // Apply the operator-tunable cloud minimum age (SettingsSync) when
        // the cloud has supplied one, so the decision is not made on the
        // static default alone.
        var cloudMinAge = _settingsSync is not null && _settingsSync.HasMinAgeFromCloud
            ? _settingsSync.EffectiveMinAge
            : (int?)null;

        // Expiry comes from barcode.ExpirationDate, which holds only the prior-meta value, so a
        // missing meta.json evaluates with no expiry. "Today" is the local calendar date, not the
        // UTC date, so age and expiry are judged by the station's local day.
        var decision = _decisionPolicy.Evaluate(
            evidence,
            dateOfBirth,
            barcode.ExpirationDate,
            banResult.IsBanMatch,
            banResult.IsWatchMatch,
            duplicateResult.IsDuplicate,
            capturedAtUtc,
            _ageOptions,
            _fraudOptions,
            cloudMinAge,
            _duplicateOptions,
            duplicateResult.OriginalVerdict,
            DateOnly.FromDateTime(_clock.GetLocalNow().DateTime));

        var synthetic = new ScanSession
        {
            SessionId = sessionId,
            Stage = PipelineStage.Decided,
            ScannerFamily = ScannerFamily.Manual,
            CapturedAtUtc = capturedAtUtc,
            BarcodeData = barcode,
            Decision = decision,
            WebcamImage = webcamBytes,
            WatchBanResult = banResult,
            RecentDuplicateAlert = duplicateResult.AlertText,
            DuplicateElapsed = duplicateResult.Elapsed,
            DuplicatePriorSessionId = duplicateResult.PriorSessionId,
            CloudProfileId = entry.ProfileId,
            ProfileVerified = entry.ProfileVerified,
            IsManualCheckIn = true,
        };

        // Commit the row on the calling task — disk write failures must
        // surface to the grid so the operator knows the check-in did not
        // land locally.
        var persisted = await _persister.PersistAsync(synthetic, ct).ConfigureAwait(false);
        // The returned session is a copy with the persisted stage and folder path. The background
        // upload is handed this copy, so the uploader sees the folder the persister actually wrote
        // rather than the pre-persist session.
        var filled = synthetic with
        {
            Stage = PipelineStage.Persisted,
            SessionFolderPath = persisted,
        };

        _logger.LogInformation(
            "Manual check-in {SessionId} recorded: verdict={Verdict} ban={Ban} watch={Watch} at {Folder}",
            sessionId, decision.Verdict, banResult.IsBanMatch, banResult.IsWatchMatch, persisted);

        // Kick off the upload in the background. The grid does NOT await this
        // path — the local row is the durable artefact; a failed enqueue is
        // picked up again by BacklogUploader's rescan.
        if (_uploader is not null)
        {
            // These are captured into locals so the closure holds only what the background task
            // needs.
            var sessionIdForLog = sessionId;
            var uploaderForLog = _uploader;
            // This is fire-and-forget, so ExecuteAsync returns as soon as the row is on disk. Any
            // exception is caught inside the lambda, so no fault escapes as an unobserved task.
            _ = Task.Run(async () =>
            {
                try
                {
                    // CancellationToken.None is used because the caller's token may be cancelled
                    // once the grid gets its result. The enqueue of an already-persisted session
                    // should not be abandoned with it.
                    await uploaderForLog.EnqueueAsync(filled, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "Manual check-in {SessionId} persisted but backlog enqueue failed — rescan will retry",
                        sessionIdForLog);
                }
            });
        }

        return filled;
    }

    /// <summary>
    /// Re-reads the source session's <c>meta.json</c>. Returns <c>null</c>
    /// when the folder is missing, the file is absent, or the JSON document
    /// is malformed — every failure path is non-fatal because the executor
    /// still has the fields from the entry to fall back on.
    ///
    /// <para>
    /// This reader extracts the identity fields (names, ID number,
    /// jurisdiction, sex, DOB and expiry) consumed by
    /// <see cref="ExtractedBarcodeData"/>; for the physical-description
    /// fields (height/weight/eye/hair) it only records whether any was
    /// present.
    /// </para>
    /// </summary>
    private PriorDemographics? TryReadPriorMeta(VisitHistoryEntry entry)
    {
        // A null or blank folder means there is no source session on disk, so the method returns
        // without a warning.
        if (string.IsNullOrWhiteSpace(entry.SessionFolder)) return null;
        var metaPath = Path.Combine(entry.SessionFolder, "meta.json");

        if (!File.Exists(metaPath))
        {
            _logger.LogDebug(
                "Manual check-in: prior meta.json missing at {Path} — using entry data only", metaPath);
            return null;
        }

        try
        {
            // Read through the shared session store so protected files are
            // unsealed transparently. No PII logging.
            var content = _sessionStore.ReadText(metaPath);
            // An empty or whitespace file is treated like a missing one and returns null rather
            // than throwing a JSON error.
            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }

            var doc = JsonSerializer.Deserialize<PriorMetaJson>(content, PriorMetaOptions);
            if (doc is null) return null;

            // MiddleName wins over the legacy MiddleInitial key. Whitespace-only values count as
            // absent.
            var middle = FirstNonBlank(doc.MiddleName, doc.MiddleInitial);

            return new PriorDemographics(
                FirstName: Sanitize(doc.FirstName),
                LastName: Sanitize(doc.LastName),
                MiddleName: Sanitize(middle),
                JurisdictionCode: Sanitize(doc.IdState ?? doc.JurisdictionCode),
                IdNumber: Sanitize(doc.IdNumber),
                DateOfBirth: TryParseDate(doc.Dob),
                ExpirationDate: TryParseDate(doc.ExpiryDate),
                Sex: Sanitize(doc.Sex),
                HasSkippedDemographics:
                    !string.IsNullOrWhiteSpace(doc.HeightFeet)
                    || !string.IsNullOrWhiteSpace(doc.HeightInches)
                    || !string.IsNullOrWhiteSpace(doc.WeightLb)
                    || !string.IsNullOrWhiteSpace(doc.EyeColor)
                    || !string.IsNullOrWhiteSpace(doc.HairColor));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Manual check-in: failed to read prior meta.json at {Path}; using entry data only", metaPath);
            return null;
        }
    }

    /// <summary>Identity fields re-read from a prior <c>meta.json</c>.</summary>
    private sealed record PriorDemographics(
        string? FirstName,
        string? LastName,
        string? MiddleName,
        string? JurisdictionCode,
        string? IdNumber,
        DateOnly? DateOfBirth,
        DateOnly? ExpirationDate,
        string? Sex,
        bool HasSkippedDemographics);

    /// <summary>
    /// Picks the prior-meta value when it is populated. When the prior-meta
    /// value is missing, blank, or recorded as "N/A", falls through to the
    /// DB-join entry value.
    /// </summary>
    private static string? PreferPrior(string? prior, string? entry)
    {
        // A prior value that sanitises to null, such as "  n/a ", falls through to the entry. The
        // entry value is sanitised the same way, so both sides can end as null.
        var p = Sanitize(prior);
        return p is not null ? p : Sanitize(entry);
    }

    /// <summary>
    /// The date overload has no "N/A" form to collapse; a null prior simply defers to the entry.
    /// </summary>
    private static DateOnly? PreferPrior(DateOnly? prior, DateOnly? entry) => prior ?? entry;

    /// <summary>
    /// Trims and collapses "N/A" placeholders to null.
    /// </summary>
    private static string? Sanitize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim();
        // The match is case-insensitive and applied after trimming, so "n/a" and " N/A " both
        // become null.
        return string.Equals(trimmed, "N/A", StringComparison.OrdinalIgnoreCase)
            ? null
            : trimmed;
    }

    /// <summary>Returns the first non-blank candidate.</summary>
    private static string? FirstNonBlank(params string?[] values)
    {
        foreach (var v in values)
        {
            // The original value is returned untrimmed. Callers sanitise it afterwards.
            if (!string.IsNullOrWhiteSpace(v)) return v;
        }
        return null;
    }

    /// <summary>
    /// Parses an ISO 8601 <c>yyyy-MM-dd</c> date, falling back to an
    /// invariant-culture parse. Returns null on any failure — never throws.
    /// </summary>
    private static DateOnly? TryParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // The exact ISO form is tried first, so "2001-02-03" never depends on a looser parse.
        // Other shapes fall back to the invariant culture, which reads month-first, so
        // "02/03/2001" gives February 3.
        if (DateOnly.TryParseExact(value, "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out var parsed))
        {
            return parsed;
        }
        return DateOnly.TryParse(value,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out var fallback) ? fallback : null;
    }

    private async Task<PeerListCheckResult> ResolvePeerBanAsync(
        ExtractedBarcodeData barcode, CancellationToken ct)
    {
        // Any one of these returns Unavailable without a network call: no service, lookup disabled
        // in options, or the network reported offline. A null health check is treated as online.
        if (_peerListCheck is null
            || !_watchBanOptions.EnablePeerBanLookup
            || _networkHealth?.IsOffline == true)
        {
            return PeerListCheckResult.Unavailable;
        }

        return await _peerListCheck.CheckAsync(
            barcode.IdNumber,
            barcode.FirstName,
            barcode.LastName,
            barcode.DateOfBirth,
            ct).ConfigureAwait(false);
    }

    private void PrefetchPreviousVisitImages(VisitHistoryEntry entry, string sessionId)
    {
        // Prefetch needs both the cache and a cloud profile id. Entries without a ProfileId skip
        // it entirely.
        if (_profileImageCache is null || entry.ProfileId is not (long profileId))
        {
            return;
        }

        try
        {
            _profileImageCache.GetOrFetch(profileId, ProfileImageKind.FaceCrop, null);
            _profileImageCache.GetOrFetch(
                profileId,
                ProfileImageKind.Webcam,
                sessionId);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex,
                "Manual check-in {SessionId}: previous-visit image prefetch failed",
                sessionId);
        }
    }

    /// <summary>
    /// Grabs a single freshest webcam frame for the synthetic session. When
    /// no frame is available immediately, polls every 100 ms for up to
    /// <c>max(100, WebcamOptions.ScanSnapshotWaitMs)</c> milliseconds. The
    /// method returns <c>null</c> when the service is unavailable. Capture
    /// failures are logged at Warning so an operator can see the gap in
    /// diagnostics; capture does NOT block the row write — the row still
    /// persists without a photo.
    /// </summary>
    private async Task<byte[]?> TryCaptureWebcamAsync(string sessionId, CancellationToken ct)
    {
        // A missing service and an unavailable one are handled alike. Both log at Information, not
        // Warning, because a station without a webcam is an expected setup.
        if (_webcam is null || !_webcam.IsAvailable)
        {
            _logger.LogInformation(
                "Manual check-in {SessionId}: webcam unavailable, persisting without live photo",
                sessionId);
            return null;
        }

        Bitmap? frame = null;
        try
        {
            frame = _webcam.GrabLatestFrame();
            if (frame is null)
            {
                // The wait is clamped to at least 100 ms. A zero or negative ScanSnapshotWaitMs
                // still allows one delayed re-grab, so with 0 the loop waits 100 ms and grabs once
                // more.
                var deadline = DateTime.UtcNow + TimeSpan.FromMilliseconds(
                    Math.Max(100, _webcamOptions.ScanSnapshotWaitMs));
                // The deadline uses wall-clock UtcNow, not the injected TimeProvider, so test
                // clocks do not shorten this wait.
                while (frame is null && DateTime.UtcNow < deadline)
                {
                    // Cancellation is rethrown below rather than logged, so a cancelled check-in
                    // aborts before anything is persisted.
                    ct.ThrowIfCancellationRequested();
                    // Fixed 100 ms stride; the delay precedes each re-grab
                    // so the loop never spins.
                    await Task.Delay(100, ct).ConfigureAwait(false);
                    frame = _webcam.GrabLatestFrame();
                }
            }

            if (frame is null)
            {
                _logger.LogWarning(
                    "Manual check-in {SessionId}: no webcam frame within {TimeoutMs}ms — persisting without live photo",
                    sessionId, _webcamOptions.ScanSnapshotWaitMs);
                return null;
            }

            // The JPEG is a new byte array, so the bitmap can be disposed in finally once encoding
            // returns.
            var jpeg = WebcamSnapshotEncoder.EncodeJpeg(
                frame, _webcamOptions.SnapshotMaxWidth, _webcamOptions.SnapshotJpegQuality);
            _logger.LogInformation(
                "Manual check-in {SessionId} webcam captured ({Bytes} bytes)",
                sessionId, jpeg.Length);
            return jpeg;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Manual check-in {SessionId}: webcam capture threw — persisting without live photo",
                sessionId);
            return null;
        }
        finally
        {
            // Dispose runs on every path, including cancellation and encoder failure, so a grabbed
            // frame is never leaked.
            frame?.Dispose();
        }
    }
}
