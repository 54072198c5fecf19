using System.Text.Json;
using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Cloud;

namespace QuaroTro.Bridge.Edge.Core.Scoring.Uv;

/// <summary>
/// Thread-safe in-memory ring of UV observations pending upload. Capped at
/// <see cref="MaxBuffered"/>; once full, the oldest sample is dropped FIFO.
/// <see cref="DrainAll"/> returns a snapshot and clears the buffer atomically
/// under the lock.
///
/// Implemented as a <see cref="LinkedList{T}"/> so FIFO eviction is O(1)
/// (head removal) rather than the O(n) of <c>List.RemoveAt(0)</c>.
/// </summary>
public sealed class UvTelemetryBuffer : IFraudFeedbackProducer, IUvTelemetrySink
{
    /// <summary>
    /// Hard ceiling on buffered samples between drains.
    /// </summary>
    public const int MaxBuffered = 500;

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = false
    };

    private readonly ILogger<UvTelemetryBuffer> _logger;
    private readonly object _lock = new();
    private readonly LinkedList<UvTelemetrySample> _buffer = new();

    public UvTelemetryBuffer(ILogger<UvTelemetryBuffer> logger)
    {
        _logger = logger;
    }

    public FraudFeedbackChannel Channel => FraudFeedbackChannel.UvTelemetry;

    public void MarkUploaded(string uploadedAtUtc, CancellationToken ct) { }

    /// <summary>
    /// Number of samples currently buffered.
    /// </summary>
    public int Count
    {
        get
        {
            lock (_lock)
            {
                return _buffer.Count;
            }
        }
    }

    /// <summary>
    /// Append a sample. When the buffer is full the oldest sample is dropped
    /// to make room for the newer observation.
    /// </summary>
    public void Add(UvTelemetrySample sample)
    {
        ArgumentNullException.ThrowIfNull(sample);

        lock (_lock)
        {
            // At 500 samples the head node is dropped before the append, so the buffer never
            // exceeds MaxBuffered and the newest scans survive a long gap between drains.
            if (_buffer.Count >= MaxBuffered)
            {
                _buffer.RemoveFirst();
            }

            _buffer.AddLast(sample);
        }
    }

    /// <summary>
    /// Atomically snapshot and clear the buffer. Returns an empty array when
    /// there is nothing pending.
    /// </summary>
    public UvTelemetrySample[] DrainAll()
    {
        lock (_lock)
        {
            if (_buffer.Count == 0)
            {
                return [];
            }

            // The copy and the clear happen under one lock. A concurrent Add lands either in this
            // snapshot or in the next drain, never lost between the two.
            var snapshot = _buffer.ToArray();
            _buffer.Clear();
            return snapshot;
        }
    }

    /// <summary>
    /// Drain and serialize to a JSON array for upload payload. Returns null
    /// when the buffer is empty or serialization fails.
    /// </summary>
    public string? DrainPendingJson(string? lastUploadUtc, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // The buffer is drained before serializing. If serialization fails, the batch is already
        // removed and is dropped, not retried.
        var batch = DrainAll();
        if (batch.Length == 0)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Serialize(batch, SerializerOptions);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to serialize UV telemetry batch ({Count} rows); dropping", batch.Length);
            return null;
        }
    }

    /// <summary>
    /// Format a UTC timestamp in ISO-8601 round-trip format with fractional seconds.
    /// </summary>
    internal static string FormatTimestamp(DateTime utc) =>
        utc.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
}
