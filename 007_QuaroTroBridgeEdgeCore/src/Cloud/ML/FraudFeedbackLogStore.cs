using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Cloud.ML;

/// <summary>
/// One fraud-feedback row, in the shape written to the JSONL log and uploaded.
/// </summary>
public sealed record FraudFeedbackEntry
{
    /// <summary>The feature vector.</summary>
    [JsonPropertyName("features")]
    public required double[] Features { get; init; }

    /// <summary>The outcome label of the scan.</summary>
    [JsonPropertyName("label")]
    public required int Label { get; init; }

    /// <summary>UTC capture time, ISO-8601.</summary>
    [JsonPropertyName("ts")]
    public required string Ts { get; init; }

    /// <summary>
    /// Jurisdiction key, if one is known at capture time.
    /// <b>Omitted - not written - when null.</b>
    /// </summary>
    [JsonPropertyName("jurisdiction")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Jurisdiction { get; init; }

    /// <summary>Scanner family, or <c>null</c> if unknown (then omitted).</summary>
    [JsonPropertyName("scanner_family")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ScannerFamily { get; init; }
}

/// <summary>
/// Durable store for fraud-feedback rows: one fixed <c>*.jsonl</c> file per
/// channel, under <c>%ProgramData%\QuaroTro\fraud_models\</c>. Pending rows
/// are read back by <see cref="IFraudFeedbackLog.DrainPendingJson"/>.
///
/// The concrete subclasses only fix the file name + the
/// <see cref="FraudFeedbackChannel"/> tag - the append / drain logic lives here.
/// </summary>
public abstract class FraudFeedbackLogStore : IFraudFeedbackLog, IFraudFeedbackProducer
{
    private static readonly JsonSerializerOptions WriteOpts = new()
    {
        PropertyNamingPolicy = null, // explicit snake_case [JsonPropertyName] above is the contract - never let a naming policy drift it.
        WriteIndented = false,
    };

    private readonly string _path;
    private readonly ILogger _logger;
    private readonly object _writeLock = new();

    public abstract FraudFeedbackChannel Channel { get; }

    public void MarkUploaded(string uploadedAtUtc, CancellationToken ct) { }

    protected FraudFeedbackLogStore(string path, ILogger logger)
    {
        _path = path;
        _logger = logger;
    }

    /// <summary>
    /// <c>%ProgramData%\QuaroTro\fraud_models</c>.
    /// </summary>
    public static string DefaultRoot() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaroTro", "fraud_models");

    /// <summary>
    /// Writes one entry as one compact JSON line. The lock covers only this instance, so two stores
    /// on the same path are not serialized against each other.
    /// </summary>
    public void Append(FraudFeedbackEntry entry)
    {
        // A null entry is silently dropped rather than written as a "null" line.
        if (entry is null)
        {
            return;
        }
        try
        {
            lock (_writeLock)
            {
                // Re-resolved on every append, so a directory created after construction is still used.
                var dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                var json = JsonSerializer.Serialize(entry, WriteOpts);
                // The newline terminator keeps one entry per line, which DrainPendingJson relies
                // on when it reads the file line by line.
                File.AppendAllText(_path, json + Environment.NewLine);
            }
        }
        catch (Exception ex)
        {
            // A feedback write failing is only logged; it never propagates to the caller.
            _logger.LogWarning(ex, "Failed to append fraud feedback to {Path}", _path);
        }
    }

    /// <summary>
    /// Returns the lines in the feedback file whose <c>ts</c> is strictly
    /// greater than <paramref name="lastUploadUtc"/> (an ISO-8601 UTC string;
    /// null/unparseable -> no watermark, treat every line as pending),
    /// comma-joined inside <c>[ ]</c>.
    ///
    /// Returns <c>null</c> when there is nothing at all pending - file absent,
    /// unreadable, empty, or every parsed <c>ts</c> is at/before the watermark.
    ///
    /// Lines whose <c>ts</c> cannot be read at all (malformed JSON, missing
    /// field) are skipped.
    /// </summary>
    public string? DrainPendingJson(string? lastUploadUtc) => DrainPendingJson(lastUploadUtc, default);

    /// <summary>
    /// Cancellable overload - the token is checked before every line.
    /// </summary>
    public string? DrainPendingJson(string? lastUploadUtc, CancellationToken ct)
    {
        // A missing file means nothing was ever appended, so the result is the same as an empty
        // one.
        if (!File.Exists(_path))
        {
            return null;
        }
        var watermark = ParseWatermark(lastUploadUtc);
        string[] allLines;
        try
        {
            // The read does not take _writeLock, so an append that is in progress can leave a
            // partial last line. That line then fails to parse and is skipped.
            allLines = File.ReadAllLines(_path);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read fraud feedback file {Path}", _path);
            return null;
        }
        // Lines are copied verbatim after trimming, not re-serialized. Whatever fields were
        // written are uploaded unchanged.
        var sb = new StringBuilder();
        sb.Append('[');
        var first = true;
        foreach (var ln in allLines)
        {
            // Cancellation throws OperationCanceledException partway through, and no partial batch
            // is returned.
            ct.ThrowIfCancellationRequested();
            var t = ln.Trim();
            if (string.IsNullOrWhiteSpace(t))
            {
                continue;
            }
            var ts = TryReadTs(t);
            if (ts is null)
            {
                continue;
            }
            // The comparison is strict, so a row stamped exactly at the watermark counts as
            // already uploaded. For example, with rows at T1 < T2 < T3 and the watermark at T2,
            // only the T3 line is returned, as "[line3]".
            if (ts.Value <= watermark)
            {
                continue;
            }
            if (!first)
            {
                sb.Append(',');
            }
            sb.Append(t);
            first = false;
        }
        // Nothing was appended after '[', so null is returned instead of "[]".
        if (first)
        {
            return null;
        }
        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>
    /// Parses the last-upload ISO-8601 watermark as UTC: RoundtripKind covers an
    /// offset-bearing timestamp; AssumeUniversal is the fallback for a bare,
    /// offset-less one.
    ///
    /// Falls back to "no watermark" (oldest representable) on any unparseable
    /// input, so a corrupted watermark can never strand every pending row.
    /// </summary>
    private static DateTime ParseWatermark(string? lastUploadUtc)
    {
        // A null or blank watermark means no upload has happened yet, so every parsable line is
        // pending.
        if (string.IsNullOrWhiteSpace(lastUploadUtc))
        {
            return DateTime.MinValue.ToUniversalTime();
        }
        var s = lastUploadUtc.Trim();
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            && parsed.Kind != DateTimeKind.Unspecified)
        {
            return parsed.ToUniversalTime();
        }
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsedBare))
        {
            return parsedBare.ToUniversalTime();
        }
        return DateTime.MinValue.ToUniversalTime(); // garbage watermark -> no watermark ("send everything")
    }

    /// <summary>
    /// Reads a line's <c>ts</c> field, or <see langword="null"/> if it cannot be
    /// read at all. Invariant-culture parsing only.
    /// </summary>
    private static DateTime? TryReadTs(string json)
    {
        try
        {
            // Each line is parsed independently. A malformed line throws here and is caught below,
            // so it is skipped without aborting the drain.
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("ts", out var tsEl))
            {
                return null;
            }
            // A non-string ts, such as a number or null, counts as unreadable and the line is
            // skipped.
            if (tsEl.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            var raw = tsEl.GetString();
            if (raw is null)
            {
                return null;
            }
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
            {
                return parsed.ToUniversalTime();
            }
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsedBare))
            {
                return parsedBare.ToUniversalTime();
            }
            return null;
        }
        catch
        {
            // Any parse failure maps to null, so one bad line never hides the lines after it.
            return null;
        }
    }
}

/// <summary>
/// Scoring-feedback store -
/// <c>%ProgramData%\QuaroTro\fraud_models\scoring_feedback.jsonl</c>.
/// </summary>
public sealed class FileBasedScoringFeedbackStore : FraudFeedbackLogStore, IScoringFeedbackStore
{
    /// <summary>
    /// The subclass fixes only the channel tag and the file name. All append and drain behaviour is
    /// inherited.
    /// </summary>
    public override FraudFeedbackChannel Channel => FraudFeedbackChannel.ScoringFeedback;

    public FileBasedScoringFeedbackStore(ILogger<FileBasedScoringFeedbackStore> logger)
        : base(Path.Combine(DefaultRoot(), "scoring_feedback.jsonl"), logger)
    {
    }

    /// <summary>
    /// Lets callers choose an explicit path instead of the fixed default under DefaultRoot.
    /// </summary>
    internal FileBasedScoringFeedbackStore(string path, ILogger<FileBasedScoringFeedbackStore> logger)
        : base(path, logger)
    {
    }
}

/// <summary>
/// Tamper-feedback store -
/// <c>%ProgramData%\QuaroTro\fraud_models\tamper_feedback.jsonl</c>.
/// </summary>
public sealed class FileBasedTamperFeedbackStore : FraudFeedbackLogStore, ITamperFeedbackStore
{
    /// <summary>
    /// The subclass fixes only the channel tag and the file name. All append and drain behaviour is
    /// inherited.
    /// </summary>
    public override FraudFeedbackChannel Channel => FraudFeedbackChannel.TamperFeedback;

    public FileBasedTamperFeedbackStore(ILogger<FileBasedTamperFeedbackStore> logger)
        : base(Path.Combine(DefaultRoot(), "tamper_feedback.jsonl"), logger)
    {
    }

    /// <summary>
    /// Lets callers choose an explicit path instead of the fixed default under DefaultRoot.
    /// </summary>
    internal FileBasedTamperFeedbackStore(string path, ILogger<FileBasedTamperFeedbackStore> logger)
        : base(path, logger)
    {
    }
}
