using System.IO;
using System.Text.Json;
using System.Globalization;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Storage;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>Loads a persisted scan session back from its session folder.</summary>
public interface IPersistedSessionLoader
{
    Task<ScanSession?> LoadAsync(string sessionId, string? folderHint, CancellationToken ct);
}

/// <summary>
/// Reads meta.json (verdict and reasons, identity, fraud score) and the webcam still of the folder named by the hint,
/// or of &lt;session base&gt;\&lt;sessionId&gt;. Null when the folder or its meta.json is missing.
/// </summary>
public sealed class PersistedSessionLoader : IPersistedSessionLoader
{
    private readonly ISessionStore _store;
    private readonly ILogger<PersistedSessionLoader> _logger;
    private readonly string _basePath;

    public PersistedSessionLoader(ISessionStore store, Microsoft.Extensions.Options.IOptions<QuaroTro.Bridge.Edge.Core.Configuration.SessionStorageOptions> storage, ILogger<PersistedSessionLoader> logger)
    {
        _store = store;
        _logger = logger;
        _basePath = storage.Value.BasePath;
    }

    public async Task<ScanSession?> LoadAsync(string sessionId, string? folderHint, CancellationToken ct)
    {
        // A non-blank hint is used as the folder as given; sessionId is then only the fallback id.
        var folder = !string.IsNullOrWhiteSpace(folderHint) ? folderHint! : Path.Combine(_basePath, sessionId);
        var metaPath = Path.Combine(folder, "meta.json");
        if (!File.Exists(metaPath))
        {
            _logger.LogWarning("Persisted session {SessionId} has no meta.json at {Folder}", sessionId, folder);
            return null;
        }

        // Malformed JSON throws from Parse; only a missing meta.json returns null.
        using var meta = JsonDocument.Parse(await _store.ReadTextAsync(metaPath, ct).ConfigureAwait(false));
        var root = meta.RootElement;
        // Missing keys and non-string values both read as null, so a field of the wrong type is
        // dropped rather than failing the load.
        string? Text(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        // Dates must be exactly four-digit year, two-digit month and two-digit day,
        // dash-separated; any other shape reads as null.
        DateOnly? Date(string name) => DateOnly.TryParseExact(Text(name), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
        // An identity is built only if a first name, last name or id number is present; the other
        // fields alone do not create one.
        var identity = Text("first_name") is null && Text("last_name") is null && Text("id_number") is null
            ? null
            : new ExtractedBarcodeData(
                Text("first_name"), Text("last_name"), Text("middle_initial"), Date("dob"), Date("expiry_date"),
                Text("id_number"), Text("id_state"), null, null, Text("id_state"), null, string.Empty,
                Sex: Text("sex"), DocumentType: Text("document_type"), Nationality: Text("nationality"),
                Rank: Text("rank"), Branch: Text("military_branch"), MilitaryCardFormat: Text("military_card_format"));

        var webcamPath = Path.Combine(folder, "webcam.jpg");
        // A missing or unknown scanner family becomes the enum's default value.
        var family = Enum.TryParse<ScannerFamily>(Text("scanner_family"), out var f) ? f : default;
        // Without a readable captured_at_utc, the folder's creation time is used instead.
        var capturedAt = root.TryGetProperty("captured_at_utc", out var at) && at.TryGetDateTime(out var captured)
            ? captured.ToUniversalTime()
            : Directory.GetCreationTimeUtc(folder);
        float? fraudScore = root.TryGetProperty("fraud_score", out var score) && score.TryGetSingle(out var fs) ? fs : null;
        // Reasons that do not parse are dropped, and a missing array gives an empty list.
        var reasons = root.TryGetProperty("reasons", out var r) && r.ValueKind == JsonValueKind.Array
            ? r.EnumerateArray().Select(e => Enum.TryParse<ReviewReason>(e.GetString(), out var reason) ? reason : (ReviewReason?)null)
                .Where(e => e is not null).Select(e => e!.Value).ToList()
            : new List<ReviewReason>();
        var listFreshness = SyncFreshness.Fresh(capturedAt, TimeSpan.MaxValue);
        // Flags not stored in meta.json are false and the confidence is 0; fraud evidence counts
        // as present only when fraud_score was read.
        var evidence = new EvidenceProfile(
            family, identity is not null, false, false, fraudScore is not null,
            root.TryGetProperty("has_face_crop", out var face) && face.ValueKind == JsonValueKind.True,
            false, false, File.Exists(webcamPath), 0f, fraudScore ?? 0f, listFreshness, listFreshness);
        // The session_id stored in meta.json wins over the requested id, and a verdict that cannot
        // be read falls back to ManualReview.
        return new ScanSession
        {
            SessionId = Text("session_id") ?? sessionId,
            Stage = PipelineStage.Persisted,
            ScannerFamily = family,
            CapturedAtUtc = capturedAt,
            Decision = new DecisionOutcome(
                Enum.TryParse<DecisionVerdict>(Text("verdict"), out var verdict) ? verdict : DecisionVerdict.ManualReview,
                reasons, evidence, capturedAt),
            BarcodeData = identity,
            FraudScore = fraudScore,
            SessionFolderPath = folder,
            WebcamImage = File.Exists(webcamPath) ? await _store.ReadBytesAsync(webcamPath, ct).ConfigureAwait(false) : null,
        };
    }
}
