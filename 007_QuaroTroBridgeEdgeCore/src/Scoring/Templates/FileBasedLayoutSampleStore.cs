/*
 * Keeps layout samples as JSON lines on disk and hands back the ones newer than a given upload
 * time as a single JSON array. Append groups samples into one file per jurisdiction and
 * orientation pair under a root folder and serializes the writes with an instance lock.
 * DrainPendingJson scans every .jsonl file under that root. It keeps lines whose CapturedAtUtc is
 * strictly later than the watermark and joins their text without re-serializing. Draining neither
 * deletes nor rewrites files, so the caller's watermark alone decides what counts as new.
 */
namespace QuaroTro.Bridge.Edge.Core.Scoring.Templates;

using System.Text;
using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Cloud;
using Microsoft.Extensions.Logging;

/// <summary>
/// Default file-backed implementation. Each (jurisdiction, orientation) bucket
/// gets its own JSONL file under <c>%ProgramData%\QuaroTro\fraud_template_samples\</c>.
/// Concurrent appenders are guarded by a coarse per-store lock.
/// </summary>
public sealed class FileBasedLayoutSampleStore : ILayoutSampleStore, IFraudFeedbackProducer
{
    /// <summary>
    /// A null naming policy keeps property names in their declared casing; the drain looks up the
    /// exact name CapturedAtUtc, so a naming policy here could hide the timestamp.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOpts = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = false,
    };

    private readonly string _rootDir;
    private readonly ILogger<FileBasedLayoutSampleStore> _logger;

    /// <inheritdoc />
    public FraudFeedbackChannel Channel => FraudFeedbackChannel.LayoutSamples;

    public void MarkUploaded(string uploadedAtUtc, CancellationToken ct) { }

    public FileBasedLayoutSampleStore(ILogger<FileBasedLayoutSampleStore> logger)
        : this(DefaultRoot(), logger)
    {
    }

    /// <summary>
    /// Lets a caller choose the root folder instead of the per-machine default; the folder is not
    /// created until the first append.
    /// </summary>
    internal FileBasedLayoutSampleStore(string rootDir, ILogger<FileBasedLayoutSampleStore> logger)
    {
        _rootDir = rootDir;
        _logger = logger;
    }

    /// <summary>Default per-machine root.</summary>
    public static string DefaultRoot() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuaroTro",
            "fraud_template_samples");

    /// <summary>
    /// Guards directory creation and appends for this instance only; other instances or processes
    /// writing the same folder are not covered by it.
    /// </summary>
    private readonly object _writeLock = new();

    public void Append(LayoutSample sample)
    {
        // A null sample is dropped silently, without a log entry.
        if (sample is null) return;

        try
        {
            lock (_writeLock)
            {
                if (!Directory.Exists(_rootDir))
                {
                    Directory.CreateDirectory(_rootDir);
                }

                // Characters other than letters, digits, '-' and '_' are removed, so "U.S." with
                // "Portrait" gives the file US_Portrait.jsonl.
                var key = SanitizeKey(sample.Jurisdiction + "_" + sample.Orientation);
                var path = Path.Combine(_rootDir, key + ".jsonl");
                var line = JsonSerializer.Serialize(sample, WriteOpts);

                // JSONL append — robust to torn writes (next reader skips a malformed tail).
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
        catch (Exception ex)
        {
            // Failures are logged, not thrown, so that sample is lost and the caller carries on.
            _logger.LogWarning(ex,
                "Failed to append layout sample for {Jurisdiction}_{Orientation}",
                sample.Jurisdiction, sample.Orientation);
        }
    }

    public string? DrainPendingJson(string lastUploadUtc)
        => DrainPendingJson(lastUploadUtc, CancellationToken.None);

    /// <summary>
    /// Cancellation-aware overload. The token is checked at the per-file
    /// boundary of the scan loop; cancellation throws
    /// <see cref="OperationCanceledException"/>.
    /// </summary>
    public string? DrainPendingJson(string lastUploadUtc, CancellationToken ct)
    {
        // No folder means nothing has been appended yet, and null is returned just as it is when
        // no line is new.
        if (!Directory.Exists(_rootDir)) return null;

        var watermark = ParseWatermark(lastUploadUtc);
        var sb = new StringBuilder();
        sb.Append('[');
        var first = true;
        var any = false;

        string[] files;
        try
        {
            files = Directory.GetFiles(_rootDir, "*.jsonl");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to enumerate layout sample files");
            return null;
        }

        foreach (var file in files)
        {
            // Cancellation is checked only between files, so a large file is always read and
            // scanned in full.
            ct.ThrowIfCancellationRequested();
            string[] lines;
            try
            {
                // An unreadable file is skipped with a warning, and lines from other files are
                // still returned.
                lines = File.ReadAllLines(file);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read layout sample file {File}", file);
                continue;
            }

            foreach (var raw in lines)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;

                // Read only the CapturedAtUtc field to decide whether the sample is new.
                var capturedAt = TryReadCapturedAt(raw);
                if (capturedAt is null)
                {
                    // Unparseable — skip it.
                    continue;
                }

                // The comparison is strict: with a watermark of 10:00:00Z, a sample captured at
                // 10:00:00Z is left out and one at 10:00:01Z is included.
                if (capturedAt.Value <= watermark)
                {
                    continue;
                }

                if (!first) sb.Append(',');
                sb.Append(raw.Trim());
                first = false;
                any = true;
            }
        }

        // Null rather than "[]" tells the caller there is nothing to upload.
        if (!any) return null;
        sb.Append(']');
        return sb.ToString();
    }

    private static DateTime ParseWatermark(string? lastUploadUtc)
    {
        // An empty or blank watermark becomes the minimum time, so every parseable line counts as
        // new.
        if (string.IsNullOrWhiteSpace(lastUploadUtc))
        {
            return DateTime.MinValue.ToUniversalTime();
        }

        // Round-trip parsing honours an explicit offset or Z; an unmarked time is taken as UTC
        // rather than local.
        if (DateTime.TryParse(
                lastUploadUtc,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var dt)
            || DateTime.TryParse(
                lastUploadUtc,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal,
                out dt))
        {
            // Unspecified kind is marked as UTC without shifting the clock, so an unmarked time is
            // not read as local time.
            return dt.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(dt, DateTimeKind.Utc)
                : dt.ToUniversalTime();
        }

        // An unparseable watermark also falls back to the minimum, so all stored samples are sent
        // again.
        return DateTime.MinValue.ToUniversalTime();
    }

    private static DateTime? TryReadCapturedAt(string json)
    {
        try
        {
            // The whole line is parsed, so a torn or truncated line throws and yields null.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("CapturedAtUtc", out var capEl)) return null;
            // A timestamp stored as a number or object is treated like a missing one.
            if (capEl.ValueKind != JsonValueKind.String) return null;
            var s = capEl.GetString();
            if (s is null) return null;
            if (DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
                || DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out dt))
            {
                return dt.ToUniversalTime();
            }
        }
        catch
        {
            // ignore — malformed lines are skipped by the caller
        }
        return null;
    }

    private static string SanitizeKey(string key)
    {
        // Filesystem-safe: alphanumerics, dashes, and underscores only.
        var sb = new StringBuilder(key.Length);
        foreach (var c in key)
        {
            // char.IsLetterOrDigit also accepts non-ASCII letters and digits, so those are kept.
            if (char.IsLetterOrDigit(c) || c == '-' || c == '_') sb.Append(c);
        }
        // A key with no allowed characters still maps to a fixed file name, so such samples share
        // one file.
        return sb.Length == 0 ? "UNKNOWN_H" : sb.ToString();
    }
}
