using System.IO;
using System.Text.Json;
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
/// Reads meta.json (and the webcam still) of the folder named by the hint, or of
/// &lt;session base&gt;\&lt;sessionId&gt;. Null when the folder or its meta.json is missing.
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
        var folder = !string.IsNullOrWhiteSpace(folderHint) ? folderHint! : Path.Combine(_basePath, sessionId);
        var metaPath = Path.Combine(folder, "meta.json");
        if (!File.Exists(metaPath))
        {
            _logger.LogWarning("Persisted session {SessionId} has no meta.json at {Folder}", sessionId, folder);
            return null;
        }

        using var meta = JsonDocument.Parse(await _store.ReadTextAsync(metaPath, ct).ConfigureAwait(false));
        var root = meta.RootElement;
        string? Text(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        var webcamPath = Path.Combine(folder, "webcam.jpg");
        return new ScanSession
        {
            SessionId = Text("session_id") ?? sessionId,
            Stage = PipelineStage.Persisted,
            ScannerFamily = Enum.TryParse<ScannerFamily>(Text("scanner_family"), out var family) ? family : default,
            CapturedAtUtc = root.TryGetProperty("captured_at_utc", out var at) && at.TryGetDateTime(out var captured)
                ? captured.ToUniversalTime()
                : Directory.GetCreationTimeUtc(folder),
            FraudScore = root.TryGetProperty("fraud_score", out var score) && score.TryGetSingle(out var s) ? s : null,
            SessionFolderPath = folder,
            WebcamImage = File.Exists(webcamPath) ? await _store.ReadBytesAsync(webcamPath, ct).ConfigureAwait(false) : null,
        };
    }
}
