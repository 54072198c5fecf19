using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Ocr;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Scoring;
using QuaroTro.Bridge.Edge.Core.Storage;
using QuaroTro.Bridge.Edge.Core.WatchBan;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Default <see cref="ISessionPersister"/> — writes the bridge JSON contract
/// (<c>meta.json</c> + raw IR/VIS/UV slices + <c>front.jpg</c>/<c>back.jpg</c>)
/// and inserts the corresponding row in <c>sessions_index</c>.
///
/// <para>
/// Write-once: if <c>meta.json</c> already exists the persister throws — never silently overwrite.
/// </para>
/// </summary>
public sealed class SessionPersister : ISessionPersister
{
    /// <summary>
    /// Schema for the <c>ocr_snapshot.json</c> diagnostic sidecar. One entry per engine result
    /// the OCR stage produced for this session, not just the selected one.
    /// </summary>
    internal sealed class OcrSnapshotSidecar
    {
        public string? SessionId { get; set; }
        public string? ScannerFamily { get; set; }
        public DateTime CapturedAtUtc { get; set; }
        public bool HadBarcode { get; set; }
        public string? BarcodeSource { get; set; }
        public string? SelectedEngine { get; set; }
        public string? SelectedChannel { get; set; }
        public OcrSnapshotCandidate[]? Candidates { get; set; }
    }

    internal sealed class OcrSnapshotCandidate
    {
        public string? Engine { get; set; }
        public string? ChannelLabel { get; set; }
        public float Confidence { get; set; }
        public double DurationMs { get; set; }
        public int TextLength { get; set; }
        public int WordCount { get; set; }
        // Raw OCR text; null (and so omitted from JSON via WhenWritingNull) when the text
        // retention policy withholds it.
        public string? Text { get; set; }
        // True when the text retention policy withholds the OCR text. Omitted otherwise
        // (WhenWritingNull).
        public bool? TextOmitted { get; set; }
        public bool Selected { get; set; }
    }

    internal sealed class FraudBreakdownSidecar
    {
        public string? SessionId { get; set; }
        public string? ScannerFamily { get; set; }
        public DateTime CapturedAtUtc { get; set; }
        public float? CompositeScore { get; set; }
        public FraudBreakdownEntry[]? Checks { get; set; }
        /// <summary>
        /// Records that a policy (jurisdiction OCR relaxation) post-processed the decision AFTER the
        /// fraud detectors ran, so the sidecar's <see cref="CompositeScore"/> and per-check breakdown
        /// can be read against the recorded verdict. Null when no relaxation was applied so clean
        /// sessions stay byte-identical.
        /// </summary>
        public FraudBreakdownRelaxation? Relaxation { get; set; }
    }

    internal sealed class FraudBreakdownRelaxation
    {
        public bool Applied { get; set; }
        public string? Kind { get; set; }
        public string? ProfileJurisdiction { get; set; }
        public string? OriginalVerdict { get; set; }
        public string? FinalVerdict { get; set; }
    }

    internal sealed class FraudBreakdownEntry
    {
        public string? Name { get; set; }
        public float Score { get; set; }
        public float Weight { get; set; }
        public bool Applicable { get; set; }
        public long ElapsedMs { get; set; }
        public string? Status { get; set; }
        public string? FailureReason { get; set; }
        public JsonElement? Detail { get; set; }
    }

    private readonly string _basePath;
    private readonly ILogger<SessionPersister> _logger;
    private readonly ISessionIndexWriter? _indexWriter;
    private readonly ISessionStore _store;
    private readonly Microsoft.Extensions.Options.IOptionsMonitor<Configuration.PostUploadCleanupOptions>? _cleanupOptions;

    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    public SessionPersister(string basePath, ILogger<SessionPersister> logger)
        : this(basePath, logger, indexWriter: null, store: null, cleanupOptions: null)
    {
    }

    public SessionPersister(
        string basePath,
        ILogger<SessionPersister> logger,
        ISessionIndexWriter indexWriter,
        ISessionStore? store = null,
        Microsoft.Extensions.Options.IOptionsMonitor<Configuration.PostUploadCleanupOptions>? cleanupOptions = null)
    {
        _basePath = basePath;
        _logger = logger;
        _indexWriter = indexWriter;
        _store = store ?? DpapiSessionStore.CreateUnlogged();
        _cleanupOptions = cleanupOptions;
    }

    public async Task<string> PersistAsync(ScanSession session, CancellationToken ct)
    {
        // Only Decided sessions are accepted because BuildMeta and BuildIndexRow read
        // session.Decision without a null check.
        if (session.Stage != PipelineStage.Decided)
        {
            throw new InvalidOperationException(
                $"SessionPersister requires Decided stage, got {session.Stage}");
        }

        var folderPath = Path.Combine(_basePath, session.SessionId);
        // CreateDirectory is a no-op when the folder already exists, so a rerun reaches the
        // write-once guard instead of failing here.
        Directory.CreateDirectory(folderPath);

        // Write-once guard: never overwrite an existing session meta file.
        var metaPath = Path.Combine(folderPath, "meta.json");
        // The existence check and the write below are separate steps, so two calls for the same
        // session id racing each other can both pass this check; the guard only catches a second
        // call that starts after meta.json has landed.
        if (File.Exists(metaPath))
        {
            throw new InvalidOperationException(
                $"meta.json already exists for session {session.SessionId} — write-once violated");
        }

        // meta.json (snake_case to match the bridge contract).
        var meta = BuildMeta(session);
        // JSON keys come out snake_case (captured_at_utc, fraud_score) and null members are left
        // out, so downstream readers must treat a missing key as null rather than expect it to be
        // present.
        var metaJson = JsonSerializer.Serialize(meta, JsonOptions);
        await _store.WriteTextAsync(metaPath, metaJson, ct);

        // sessions_index row — authoritative query surface.
        if (_indexWriter is not null)
        {
            // The index row is inserted only after meta.json is written, so a failure here leaves
            // a session folder with meta.json but no index row; a retry then fails the write-once
            // guard.
            var indexRow = BuildIndexRow(session, folderPath);
            await _indexWriter.InsertAsync(indexRow, ct);
        }

        // override.json — only written when the session has an OverrideRecord.
        if (session.Override is not null)
        {
            // The override file is written after meta.json, whose HasOverride and OverrideVerdict
            // were already taken from the same session.Override, so both files agree for overrides
            // attached before persisting.
            await WriteOverrideFileAsync(folderPath, session.Override, ct);
        }

        // fraud_breakdown.json — diagnostic sidecar; skipped when the session carries no
        // per-check fraud breakdown.
        await WriteFraudBreakdownAsync(folderPath, session, ct);

        // ocr_snapshot.json — diagnostic sidecar carrying every engine result the
        // OCR stage produced, not just the winning one. Skipped entirely when OcrResults is null
        // (short-circuited sessions) or empty (no engine produced text).
        await WriteOcrSnapshotAsync(folderPath, session, ct);

        // Raw + derived images.
        await PersistImagesAsync(folderPath, session, ct);

        _logger.LogDebug(
            "Persisted session {SessionId} to {Path}",
            session.SessionId,
            folderPath);

        return folderPath;
    }

    private async Task WriteOcrSnapshotAsync(string folderPath, ScanSession session, CancellationToken ct)
    {
        var results = session.OcrResults;
        if (results is null || results.Length == 0)
        {
            return;
        }

        // The retention policy is checked once per session, so every candidate in the sidecar
        // either keeps its text or omits it; text length and word count are recorded either way.
        var persistText = Ocr.OcrSnapshotTextPolicy.ShouldPersistText(
            session.SessionId, _cleanupOptions?.CurrentValue);
        // The winner counts as selected only when it has text; if the best result is empty, no
        // candidate is marked Selected.
        var winner = session.BestOcrResult;

        var sidecar = new OcrSnapshotSidecar
        {
            SessionId = session.SessionId,
            ScannerFamily = session.ScannerFamily.ToString(),
            CapturedAtUtc = session.CapturedAtUtc,
            HadBarcode = session.BarcodeData is not null,
            BarcodeSource = session.BarcodeSource?.ToString(),
            SelectedEngine = winner?.Engine.ToString(),
            SelectedChannel = winner?.ChannelLabel,
            Candidates = results.Select(r => new OcrSnapshotCandidate
            {
                Engine = r.Engine.ToString(),
                ChannelLabel = r.ChannelLabel,
                Confidence = r.Confidence,
                DurationMs = r.Duration.TotalMilliseconds,
                TextLength = r.Text.Length,
                WordCount = r.Words.Count,
                Text = persistText ? r.Text : null,
                TextOmitted = persistText ? null : true,
                Selected = winner is not null && winner.HasText && r.IsSameCandidateAs(winner)
            }).ToArray()
        };

        var ocrPath = Path.Combine(folderPath, "ocr_snapshot.json");
        var ocrJson = JsonSerializer.Serialize(sidecar, JsonOptions);
        await _store.WriteTextAsync(ocrPath, ocrJson, ct);
    }

    private async Task WriteFraudBreakdownAsync(string folderPath, ScanSession session, CancellationToken ct)
    {
        var breakdown = session.FraudBreakdown;
        // An empty breakdown is skipped like a null one, so fraud_breakdown.json never holds an
        // empty Checks array.
        if (breakdown is null || breakdown.Count == 0)
        {
            return;
        }

        var sidecar = new FraudBreakdownSidecar
        {
            SessionId = session.SessionId,
            ScannerFamily = session.ScannerFamily.ToString(),
            CapturedAtUtc = session.CapturedAtUtc,
            CompositeScore = session.FraudScore,
            Checks = breakdown.Select(b => new FraudBreakdownEntry
            {
                Name = b.Name,
                Score = b.Score,
                Weight = b.Weight,
                Applicable = b.Applicable,
                ElapsedMs = b.ElapsedMs,
                Status = b.Status.ToString(),
                FailureReason = b.FailureReason,
                Detail = ParseDetailJson(b.DetailJson)
            }).ToArray(),
            Relaxation = BuildRelaxationBlock(session)
        };

        var fraudPath = Path.Combine(folderPath, "fraud_breakdown.json");
        var fraudJson = JsonSerializer.Serialize(sidecar, JsonOptions);
        await _store.WriteTextAsync(fraudPath, fraudJson, ct);
    }

    /// <summary>
    /// Emits the relaxation block only when this decision carries the
    /// <c>JurisdictionSparseOcrTrusted</c> reason. Every other session's sidecar stays byte-identical.
    /// </summary>
    private static FraudBreakdownRelaxation? BuildRelaxationBlock(ScanSession session)
    {
        // A session without a decision outcome never gets a relaxation block.
        var outcome = session.Decision;
        if (outcome is null)
        {
            return null;
        }

        var relaxed = false;
        for (var i = 0; i < outcome.Reasons.Count; i++)
        {
            // Only the presence of this one reason matters; a list holding it several times still
            // yields one block.
            if (outcome.Reasons[i] == ReviewReason.JurisdictionSparseOcrTrusted)
            {
                relaxed = true;
                break;
            }
        }

        if (!relaxed)
        {
            return null;
        }

        return new FraudBreakdownRelaxation
        {
            Applied = true,
            Kind = ReviewReason.JurisdictionSparseOcrTrusted.ToString(),
            ProfileJurisdiction = session.Jurisdiction?.Code,
            OriginalVerdict = DecisionVerdict.ManualReview.ToString(),
            FinalVerdict = outcome.Verdict.ToString()
        };
    }

    /// <summary>
    /// A malformed <c>DetailJson</c> must NOT discard the whole <c>fraud_breakdown.json</c>.
    /// Log the parse failure and drop just the detail; the entry still carries score/weight/status.
    /// </summary>
    private JsonElement? ParseDetailJson(string? detailJson)
    {
        if (string.IsNullOrWhiteSpace(detailJson))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(detailJson);
            // Clone is required because the JsonDocument is disposed when the using scope ends,
            // which would invalidate the uncloned root element.
            return doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(
                ex,
                "Fraud check produced malformed DetailJson; dropping detail in sidecar.");
            return null;
        }
    }

    private static SessionIndexRow BuildIndexRow(ScanSession session, string folderPath)
    {
        var data = session.BarcodeData;
        // Decision is read without a null check; PersistAsync only reaches this after its
        // Decided-stage check.
        var reason = session.Decision.PrimaryReason;
        return new SessionIndexRow(
            SessionId: session.SessionId,
            CapturedAtUtc: session.CapturedAtUtc,
            Verdict: session.Decision.Verdict.ToString(),
            ScannerFamily: session.ScannerFamily.ToString(),
            FolderPath: folderPath,
            IdNumber: ResolveManualIdNumber(session, data?.IdNumber),
            FirstName: data?.FirstName,
            LastName: data?.LastName,
            // IdState intentionally NOT set on SessionIndexRow — it lives under SessionMeta.
            Sex: data?.Sex,
            DocumentType: data?.DocumentType,
            Nationality: data?.Nationality,
            DateOfBirth: data?.DateOfBirth,
            IssuingState: data?.JurisdictionCode,
            IsUploaded: false,
            ProfileId: session.CloudProfileId,
            // Sentinel-collapse: the persister's "None" placeholder → NULL so the portal's
            // `reason IS NOT NULL` keeps meaning "a real reason was recorded".
            PrimaryReason: string.Equals(reason, "None", StringComparison.Ordinal) ? null : reason);
    }

    /// <summary>
    /// Persists a manual-review override decision onto a session that has already
    /// been written by <see cref="PersistAsync"/>. Writes <c>override.json</c> in the session folder.
    ///
    /// <para>
    /// Designed for the console UX: operator ACCEPT / DENY buttons invoke this
    /// flow. The override is the authoritative operator decision — see
    /// <see cref="OverrideRecord"/> for the audit-contract semantics.
    /// </para>
    ///
    /// <para>
    /// Throws <see cref="DirectoryNotFoundException"/> if the session folder doesn't exist (i.e.
    /// the override is being written before the session was persisted) and
    /// <see cref="ArgumentException"/> if the SessionId is blank.
    /// </para>
    /// </summary>
    public async Task PersistOverrideAsync(string sessionId, OverrideRecord record, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            throw new ArgumentException("Session id is required", nameof(sessionId));
        }

        var folderPath = Path.Combine(_basePath, sessionId);
        // Only the folder is required to exist, not meta.json, and an existing override.json is
        // overwritten, unlike the write-once meta.json.
        if (!Directory.Exists(folderPath))
        {
            throw new DirectoryNotFoundException(
                $"Cannot persist override for session {sessionId}: folder {folderPath} does not exist");
        }

        await WriteOverrideFileAsync(folderPath, record, ct);
    }

    /// <summary>
    /// Writes <c>override.json</c>. Carved out so <see cref="PersistAsync"/>
    /// (with a freshly-attached <see cref="ScanSession.Override"/>) and
    /// <see cref="PersistOverrideAsync"/> (post-hoc operator decision on an existing session) share
    /// the same wire shape. The format intentionally diverges from <c>SessionMeta</c>.
    /// </summary>
    private async Task WriteOverrideFileAsync(string folderPath, OverrideRecord record, CancellationToken ct)
    {
        var path = Path.Combine(folderPath, "override.json");
        var meta = new OverrideMeta
        {
            SessionId = record.SessionId,
            OriginalVerdict = record.OriginalVerdict.ToString(),
            OverrideVerdict = record.OverrideVerdict.ToString(),
            ReasonText = record.ReasonText,
            OverriddenByPinHash = record.OverriddenByPinHash,
            OverriddenAtUtc = record.OverriddenAtUtc
        };
        var json = JsonSerializer.Serialize(meta, JsonOptions);
        await _store.WriteTextAsync(path, json, ct);

        _logger.LogDebug(
            "Persisted override record for session {SessionId}",
            record.SessionId);
    }

    // ------------------------------------------------------------------
    // Helpers for the denormalised columns on meta.json
    // and the sessions_index row. Keep them static so PersistAsync can
    // call them without re-resolving state.
    // ------------------------------------------------------------------

    private static SessionMeta BuildMeta(ScanSession session)
    {
        // The duplicate flag mirrors the DuplicateScan review reason; RecentDuplicateAlert below
        // is copied separately and not derived from it.
        var isDuplicate = session.Decision.Reasons.Contains(ReviewReason.DuplicateScan);
        var watchBan = session.WatchBanResult;
        var banEntry = watchBan?.BanEntry;
        var watchEntry = watchBan?.WatchEntry;
        var isManual = session.ScannerFamily == ScannerFamily.Manual;
        var isRemote = session.ScannerFamily == ScannerFamily.Remote;
        var realId = session.BarcodeData?.IdNumber;
        var idNumber = ResolveManualIdNumber(session, realId);

        return new SessionMeta
        {
            SessionId = session.SessionId,
            ScannerFamily = session.ScannerFamily.ToString(),
            CapturedAtUtc = session.CapturedAtUtc,
            Verdict = session.Decision.Verdict.ToString(),
            Reasons = session.Decision.Reasons.Select(r => r.ToString()).ToArray(),
            PrimaryReason = session.Decision.PrimaryReason,
            FraudScore = session.FraudScore,
            JurisdictionCode = session.Jurisdiction?.Code,
            HasFaceCrop = session.FaceResult?.HasFace ?? false,
            FirstName = session.BarcodeData?.FirstName,
            LastName = session.BarcodeData?.LastName,
            MiddleInitial = DeriveMiddleInitial(session.BarcodeData?.MiddleName),
            Dob = session.BarcodeData?.DateOfBirth?.ToString("yyyy-MM-dd"),
            ExpiryDate = session.BarcodeData?.ExpirationDate?.ToString("yyyy-MM-dd"),
            IdNumber = idNumber,
            IdState = session.BarcodeData?.JurisdictionCode,
            Sex = session.BarcodeData?.Sex,
            DocumentType = session.BarcodeData?.DocumentType,
            Nationality = session.BarcodeData?.Nationality,
            Rank = session.BarcodeData?.Rank,
            MilitaryBranch = session.BarcodeData?.Branch,
            MilitaryCardFormat = session.BarcodeData?.MilitaryCardFormat,
            OcrEngine = session.BestOcrResult?.Engine.ToString(),
            OcrConfidence = session.BestOcrResult?.Confidence,
            OrientationRotation = session.Orientation?.Rotation.ToString(),
            OrientationConfidence = session.Orientation?.AggregateConfidence,
            IsDuplicate = isDuplicate,
            RecentDuplicateAlert = session.RecentDuplicateAlert,
            HasOverride = session.Override is not null,
            OverrideVerdict = session.Override?.OverrideVerdict.ToString(),
            IsBanned = watchBan?.IsBanMatch ?? false,
            IsWatched = watchBan?.IsWatchMatch ?? false,
            BanReason = banEntry?.Reason,
            WatchReason = watchEntry?.Reason,
            BanAddedBy = banEntry?.AddedBy,
            WatchAddedBy = watchEntry?.AddedBy,
            BanSourceTenantSerial = banEntry?.SourceTenantSerial,
            WatchSourceTenantSerial = watchEntry?.SourceTenantSerial,
            BanSourceTenantDisplayName = banEntry?.SourceTenantDisplayName,
            WatchSourceTenantDisplayName = watchEntry?.SourceTenantDisplayName,
            ContentHash = ComputeContentHash(session),
            CheckinType = isManual ? "manual" : isRemote ? "remote" : null,
            UserStatus = session.IsManualCheckIn ? "Manual Check In" : isRemote ? "Remote Scanner" : null,
            ProfileId = session.CloudProfileId
        };
    }

    /// <summary>
    /// For manual-family sessions, withholds the ID number when it is blank, or when a manual
    /// check-in has no cloud profile bound and its profile was explicitly not verified.
    /// Every other scanner family passes the ID number through unchanged.
    /// </summary>
    internal static string? ResolveManualIdNumber(ScanSession session, string? realId)
    {
        if (session.ScannerFamily != ScannerFamily.Manual)
        {
            return realId;
        }

        // A whitespace-only ID number collapses to null for manual sessions only; other families
        // pass it through as given.
        if (string.IsNullOrWhiteSpace(realId))
        {
            return null;
        }

        // ProfileVerified is compared to false explicitly, so an unknown (null) verification state
        // still lets the ID number through.
        if (session.IsManualCheckIn
            && !session.CloudProfileId.HasValue
            && session.ProfileVerified == false)
        {
            return null;
        }

        return realId;
    }

    private static string? DeriveMiddleInitial(string? middleName)
    {
        if (string.IsNullOrWhiteSpace(middleName))
        {
            return null;
        }

        // Only the first non-space character is kept and upper-cased, e.g. " john" gives "J".
        return middleName.Trim().Substring(0, 1).ToUpperInvariant();
    }

    private static string? ComputeContentHash(ScanSession session)
    {
        // IR front is preferred and VIS front is the fallback, the reverse of the front.jpg choice
        // below; an empty IR array does not fall back to VIS and yields no hash.
        var bytes = session.Captured?.IrFrontImage ?? session.Captured?.VisFrontImage;
        if (bytes is null || bytes.Length == 0)
        {
            return null;
        }

        return ContentHashDuplicateDetector.ComputeHash(bytes);
    }

    private async Task PersistImagesAsync(string folderPath, ScanSession session, CancellationToken ct)
    {
        var webcam = session.WebcamImage;
        if (webcam is not null && webcam.Length > 0)
        {
            await WriteImageAsync(folderPath, "webcam.jpg", webcam, ct);
        }

        var captured = session.Captured;
        if (captured is null)
        {
            return;
        }

        await WriteImageAsync(folderPath, "ir_front.raw", captured.IrFrontImage, ct);
        await WriteImageAsync(folderPath, "ir_back.raw", captured.IrBackImage, ct);
        await WriteImageAsync(folderPath, "vis_front.raw", captured.VisFrontImage, ct);
        await WriteImageAsync(folderPath, "vis_back.raw", captured.VisBackImage, ct);
        await WriteImageAsync(folderPath, "uv_front.raw", captured.UvFrontImage, ct);
        await WriteImageAsync(folderPath, "uv_back.raw", captured.UvBackImage, ct);

        // The face crop is only shipped when the full card images are not.
        if (!IdentityLessScanPolicy.ShouldShipFullCardImages(
                captured.IsHandheldOnly, session.BarcodeSource, session.MrzData, session.BarcodeData))
        {
            var faceCrop = session.FaceResult?.CroppedJpeg;
            if (faceCrop is not null && faceCrop.Length > 0)
            {
                await WriteImageAsync(folderPath, "face_crop.jpg", faceCrop, ct);
            }
        }

        // VIS is preferred for front.jpg and back.jpg, with IR as fallback; the bytes are written
        // unchanged, so the .jpg name does not guarantee JPEG content. An empty VIS array
        // suppresses the file rather than falling back to IR.
        var front = captured.VisFrontImage ?? captured.IrFrontImage;
        if (front is not null && front.Length > 0)
        {
            await WriteImageAsync(folderPath, "front.jpg", front, ct);
        }

        var back = captured.VisBackImage ?? captured.IrBackImage;
        if (back is not null && back.Length > 0)
        {
            await WriteImageAsync(folderPath, "back.jpg", back, ct);
        }
    }

    private async Task WriteImageAsync(string folder, string name, byte[]? data, CancellationToken ct)
    {
        // Missing or empty image slices are skipped, so the folder holds only the channels the
        // scanner actually produced.
        if (data is null || data.Length == 0)
        {
            return;
        }

        // All file writes go through the session store, which defaults to the DPAPI store, so
        // on-disk bytes may not be readable as plain JSON or images without it.
        await _store.WriteBytesAsync(Path.Combine(folder, name), data, ct);
    }

    internal sealed class SessionMeta
    {
        public string? SessionId { get; set; }
        public string? ScannerFamily { get; set; }
        public DateTime CapturedAtUtc { get; set; }
        public string? Verdict { get; set; }
        public string[]? Reasons { get; set; }
        // Operator-readable companions to Verdict + Reasons. PrimaryReason
        // mirrors DecisionOutcome.PrimaryReason. FraudScore
        // is the composite [0..1] score; nullable so meta.json skips the key entirely when
        // the decision pipeline didn't compute one.
        public string? PrimaryReason { get; set; }
        public float? FraudScore { get; set; }
        // Jurisdiction code of the resolved jurisdiction. Null when none was resolved.
        public string? JurisdictionCode { get; set; }
        // Whether face detection found a face. False when no face was detected.
        public bool HasFaceCrop { get; set; }
        // Identity subset denormalised from ScanSession.BarcodeData so the
        // session detail page can render name/ID/sex/etc. without deserialising the heavy
        // per-field BarcodeData blob client-side.
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? MiddleInitial { get; set; }
        public string? Dob { get; set; }                    // ISO yyyy-MM-dd
        public string? ExpiryDate { get; set; }             // ISO yyyy-MM-dd
        public string? IdNumber { get; set; }
        public string? IdState { get; set; }                // jurisdiction code from the barcode
        public string? Sex { get; set; }
        public string? DocumentType { get; set; }
        public string? Nationality { get; set; }
        // Military ID barcode fields, copied from the barcode data; null when absent.
        public string? Rank { get; set; }
        public string? MilitaryBranch { get; set; }
        public string? MilitaryCardFormat { get; set; }
        // OCR engine + orientation diagnostics. `OcrConfidence` mirrors the selected OCR
        // result; `OrientationConfidence` mirrors OrientationDecision.AggregateConfidence
        // (null when the session carries no orientation decision).
        public string? OcrEngine { get; set; }
        public float? OcrConfidence { get; set; }
        public string? OrientationRotation { get; set; }
        public float? OrientationConfidence { get; set; }
        // Boolean mirrors so detail / list views can branch on
        // alert state without parsing the Decision.Reasons list client-side.
        public bool IsDuplicate { get; set; }
        public string? RecentDuplicateAlert { get; set; }
        // HasOverride mirrors the on-disk override.json — true when the
        // session verdict was reversed by a manual-review operator decision. OverrideVerdict
        // carries the post-override verdict for query clients; full audit lives in override.json.
        public bool HasOverride { get; set; }
        public string? OverrideVerdict { get; set; }
        // Watch / ban list match summary — denormalised from
        // ScanSession.WatchBanResult so session-detail consumers don't need a
        // second fetch to surface why a row got flagged. The Ban/Watch* fields
        // fall back to NULL for clean / non-WatchBan sessions.
        public bool IsBanned { get; set; }
        public bool IsWatched { get; set; }
        public string? BanReason { get; set; }
        public string? WatchReason { get; set; }
        public string? BanAddedBy { get; set; }
        public string? WatchAddedBy { get; set; }
        public string? BanSourceTenantSerial { get; set; }
        public string? WatchSourceTenantSerial { get; set; }
        public string? BanSourceTenantDisplayName { get; set; }
        public string? WatchSourceTenantDisplayName { get; set; }
        // Content hash of the IR front image (VIS front as fallback), computed with
        // ContentHashDuplicateDetector so detail-page badges don't need to recompute it.
        public string? ContentHash { get; set; }
        // Check-in type attestation — the companion to ScannerFamily (which carries the
        // capture transport): "manual" for the manual scanner family, "remote" for the
        // remote one. Omitted for every other family.
        public string? CheckinType { get; set; }
        // User-status descriptor: "Manual Check In" for manual check-ins, "Remote Scanner"
        // for remote scans. Omitted otherwise.
        public string? UserStatus { get; set; }
        // The cloud profile id of the check-in location. Null when no profile was bound;
        // omitted when null.
        public long? ProfileId { get; set; }
    }

    /// <summary>
    /// Sidecar shape for <c>override.json</c>. Mirrors <see cref="SessionMeta"/>
    /// in serializer conventions (snake_case fields, <c>WhenWritingNull</c> skip).
    /// The fields here are intentionally a subset of <see cref="OverrideRecord"/> rather than a
    /// raw serialisation of the record so the on-disk wire shape can evolve independently of the
    /// in-memory record.
    /// </summary>
    internal sealed class OverrideMeta
    {
        public string? SessionId { get; set; }
        public string? OriginalVerdict { get; set; }
        public string? OverrideVerdict { get; set; }
        public string? ReasonText { get; set; }
        public string? OverriddenByPinHash { get; set; }
        /// <summary>
        /// OverriddenAtUtc is non-nullable, so WhenWritingNull never drops it; an unset record
        /// still writes DateTime's default value.
        /// </summary>
        public DateTime OverriddenAtUtc { get; set; }
    }
}
