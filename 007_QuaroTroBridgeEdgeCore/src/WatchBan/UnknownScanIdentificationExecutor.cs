/*
 * Records a manual Ban/Watch identification as a finished scan session. From a list entry it
 * builds identity data, a match result, an evidence profile and a decision: Deny for Ban, Allow
 * for Watch. The photo is the caller's JPEG when non-empty. Otherwise the webcam is polled until a
 * deadline, and any capture failure leaves the session without a photo rather than failing it. The
 * session is persisted first, then copied with the Persisted stage and returned folder, logged,
 * and raised through OnSessionCompleted, so event subscribers always see the folder path.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Webcam;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.WatchBan;

/// <summary>
/// Builds a Ban/Watch identification <see cref="ScanSession"/> and persists it. Without a supplied
/// photo, the latest frame of the running webcam (<see cref="IWebcamService.GrabLatestFrame"/>) is used.
/// </summary>
public sealed class UnknownScanIdentificationExecutor : IUnknownScanIdentificationExecutor
{
    private readonly ISessionPersister _persister;
    private readonly IWatchBanListService _watchBan;
    private readonly PipelineEvents _events;
    /// <summary>
    /// Optional; when null or reporting unavailable, no snapshot is attempted and the session is
    /// stored without a photo.
    /// </summary>
    private readonly IWebcamService? _webcam;
    private readonly WebcamOptions _webcamOptions;
    private readonly TimeProvider _clock;
    private readonly ILogger<UnknownScanIdentificationExecutor> _logger;

    /// <exception cref="ArgumentNullException">A required collaborator is null.</exception>
    public UnknownScanIdentificationExecutor(
        ISessionPersister persister,
        IWatchBanListService watchBan,
        PipelineEvents events,
        ILogger<UnknownScanIdentificationExecutor> logger,
        IWebcamService? webcam = null,
        IOptions<WebcamOptions>? webcamOptions = null,
        TimeProvider? clock = null)
    {
        _persister = persister ?? throw new ArgumentNullException(nameof(persister));
        _watchBan = watchBan ?? throw new ArgumentNullException(nameof(watchBan));
        _events = events ?? throw new ArgumentNullException(nameof(events));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _webcam = webcam;
        // Missing options fall back to a default WebcamOptions, whose wait, width and quality
        // values drive TryCaptureWebcamAsync.
        _webcamOptions = webcamOptions?.Value ?? new WebcamOptions();
        // Supplies CapturedAtUtc and DecidedAtUtc; the snapshot deadline below reads
        // DateTime.UtcNow instead.
        _clock = clock ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public async Task<ScanSession> ExecuteAsync(
        WatchBanEntry entry,
        byte[]? webcamJpeg,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // The "N" format gives 32 hex digits with no hyphens; the same id tags every log line for
        // this session.
        var sessionId = Guid.NewGuid().ToString("N");
        var capturedAtUtc = _clock.GetUtcNow().UtcDateTime;
        // Any list type other than Ban is treated as Watch, so the two match flags below are
        // always opposite and exactly one entry slot is filled.
        var isBan = entry.ListType == WatchBanListType.Ban;

        // Only name, date of birth and ID number come from the entry; every other field is null
        // and RawData is empty because no document was read.
        var barcode = new ExtractedBarcodeData(
            entry.FirstName,
            entry.LastName,
            MiddleName: null,
            entry.DateOfBirth,
            ExpirationDate: null,
            entry.IdNumber,
            JurisdictionCode: null,
            Address: null,
            City: null,
            State: null,
            PostalCode: null,
            RawData: string.Empty);

        var watchBanResult = new WatchBanCheckResult(
            IsBanMatch: isBan,
            IsWatchMatch: !isBan,
            BanEntry: isBan ? entry : null,
            WatchEntry: isBan ? null : entry);

        // Snapshot the already-running webcam for the photo. No frame within the wait budget
        // persists with no photo — the verdict is still the point.
        var snapshot = webcamJpeg is { Length: > 0 }
            ? webcamJpeg
            : await TryCaptureWebcamAsync(sessionId, ct).ConfigureAwait(false);

        // Describes a manual entry: barcode data counts as present, every optical channel as
        // absent, and only HasWebcamPhoto depends on whether a non-empty snapshot was obtained.
        var evidence = new EvidenceProfile(
            ScannerFamily: ScannerFamily.Manual,
            HasBarcodeData: true,
            HasMrzData: false,
            HasOcrData: false,
            HasFraudScore: false,
            HasFaceCrop: false,
            HasIrImages: false,
            HasUvImages: false,
            HasWebcamPhoto: snapshot is { Length: > 0 },
            OcrConfidence: 0f,
            FraudScore: 0f,
            BanListFreshness: _watchBan.BanListFreshness,
            WatchListFreshness: _watchBan.WatchListFreshness,
            OrientationConfidence: 1f,
            IsNetworkOffline: false,
            RequiresWebcam: false,
            HasBackImage: false,
            IsMilitaryDocument: false,
            CloudVerdict: null,
            IsFraudFloorFromDegradedOcr: false,
            IsSparseOcrExpectedForJurisdiction: false,
            IsOpticalDeviceDegraded: false,
            IsOcrPrintedIdentity: false,
            UvChannelExpected: true);

        var reasons = new List<ReviewReason>
        {
            isBan ? ReviewReason.BanListMatch : ReviewReason.WatchListMatch,
        };

        // The decision time equals the capture time, so both timestamps on the session match.
        var outcome = new DecisionOutcome(
            Verdict: isBan ? DecisionVerdict.Deny : DecisionVerdict.Allow,
            Reasons: reasons,
            Evidence: evidence,
            DecidedAtUtc: capturedAtUtc);

        var provisional = new ScanSession
        {
            SessionId = sessionId,
            Stage = PipelineStage.Decided,
            ScannerFamily = ScannerFamily.Manual,
            CapturedAtUtc = capturedAtUtc,
            BarcodeData = barcode,
            Decision = outcome,
            WatchBanResult = watchBanResult,
            WebcamImage = snapshot,
            IsManualCheckIn = false,
            ProfileVerified = null,
            CloudProfileId = null,
        };

        // A persister failure propagates from here, so no log line or completion event is produced
        // for an unsaved session.
        var folder = await _persister.PersistAsync(provisional, ct).ConfigureAwait(false);
        // The with-expression makes a copy; provisional keeps the Decided stage and no folder.
        var persisted = provisional with { Stage = PipelineStage.Persisted, SessionFolderPath = folder };

        _logger.LogInformation(
            "Unknown-scan identification {SessionId} recorded as {Verdict} ({ListType}) at {Folder}",
            sessionId,
            outcome.Verdict,
            isBan ? "Ban" : "Watch",
            folder);

        // Fired only after persistence, with the copy that carries the folder path.
        _events.OnSessionCompleted(persisted);
        return persisted;
    }

    private async Task<byte[]?> TryCaptureWebcamAsync(string sessionId, CancellationToken ct)
    {
        if (_webcam is null || !_webcam.IsAvailable)
        {
            _logger.LogInformation(
                "Unknown-scan identification {SessionId}: webcam unavailable, persisting without live photo",
                sessionId);
            return null;
        }

        Bitmap? frame = null;
        try
        {
            // A ready frame is taken at once; polling starts only when none is available yet.
            frame = _webcam.GrabLatestFrame();
            if (frame is null)
            {
                // The wait is never below 100 ms. For example, a ScanSnapshotWaitMs of 350 allows
                // about three or four further grabs at 100 ms intervals before giving up.
                var deadline = DateTime.UtcNow + TimeSpan.FromMilliseconds(Math.Max(100, _webcamOptions.ScanSnapshotWaitMs));
                while (frame is null && DateTime.UtcNow < deadline)
                {
                    ct.ThrowIfCancellationRequested();
                    await Task.Delay(100, ct).ConfigureAwait(false);
                    frame = _webcam.GrabLatestFrame();
                }
            }

            if (frame is null)
            {
                _logger.LogWarning(
                    "Unknown-scan identification {SessionId}: no webcam frame within {TimeoutMs}ms — persisting without live photo",
                    sessionId,
                    _webcamOptions.ScanSnapshotWaitMs);
                return null;
            }

            // Scaled to SnapshotMaxWidth and encoded at SnapshotJpegQuality; the byte array is the
            // only thing kept after the bitmap is disposed.
            return WebcamSnapshotEncoder.EncodeJpeg(
                frame,
                _webcamOptions.SnapshotMaxWidth,
                _webcamOptions.SnapshotJpegQuality);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller's ExecuteAsync stops, unlike other capture
            // errors, which are downgraded to no photo.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Unknown-scan identification {SessionId}: webcam capture threw — persisting without live photo",
                sessionId);
            return null;
        }
        finally
        {
            // Runs on every path, including after a successful encode or a cancellation mid-poll.
            frame?.Dispose();
        }
    }
}
