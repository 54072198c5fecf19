using System.Collections.Concurrent;
using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.UserAnnotations;

/// <summary>
/// IUserAnnotationStore backed by one JSON file per user under
/// <c>{SessionStorage.BasePath}\user_annotations\{key}.json</c>.
/// A SQLite implementation can be swapped in without changing callers.
///
/// Thread-safety: each key acquires its own SemaphoreSlim; reads never block
/// writes, but a Get racing a Mutate may return the pre-write snapshot. The
/// UI is append-only and the next lookup will see the new entry.
/// </summary>
public sealed class FileBasedUserAnnotationStore : IUserAnnotationStore, IDisposable
{
    private const string DirName = "user_annotations";

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    private readonly IOptions<SessionStorageOptions> _storage;
    private readonly ILogger<FileBasedUserAnnotationStore> _logger;
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();
    private bool _disposed;

    public FileBasedUserAnnotationStore(
        IOptions<SessionStorageOptions> storage,
        ILogger<FileBasedUserAnnotationStore> logger)
    {
        _storage = storage;
        _logger = logger;
    }

    public Task<IReadOnlyList<UserFlagEntry>> GetFlagsAsync(UserAnnotationKey key, CancellationToken ct)
        => Task.Run(() => (IReadOnlyList<UserFlagEntry>)ReadFile(key).Flags, ct);

    public Task<IReadOnlyList<UserNoteEntry>> GetNotesAsync(UserAnnotationKey key, CancellationToken ct)
        => Task.Run(() => (IReadOnlyList<UserNoteEntry>)ReadFile(key).Notes, ct);

    public Task AppendFlagAsync(UserAnnotationKey key, UserFlagEntry entry, CancellationToken ct)
        => MutateAsync(key, file => file.Flags.Add(entry), ct);

    public Task AppendNoteAsync(UserAnnotationKey key, UserNoteEntry entry, CancellationToken ct)
        => MutateAsync(key, file => file.Notes.Add(entry), ct);

    /// <summary>
    /// Serialises read-modify-write per key so two concurrent appends for the same user cannot both
    /// read the old file and lose one entry; different keys proceed in parallel.
    /// </summary>
    private async Task MutateAsync(UserAnnotationKey key, Action<AnnotationFile> mutate, CancellationToken ct)
    {
        // One semaphore per key value, created on first write and kept until Dispose; the
        // dictionary grows with the number of distinct keys written.
        var gate = _locks.GetOrAdd(key.Value, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var file = ReadFile(key, propagateFailure: true);
            mutate(file);
            WriteFile(key, file);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Any read or parse failure yields an empty file, unless propagateFailure is set: MutateAsync
    /// sets it so that a file it cannot read is not overwritten.
    /// </summary>
    private AnnotationFile ReadFile(UserAnnotationKey key, bool propagateFailure = false)
    {
        var path = BuildPath(key);
        if (!File.Exists(path))
        {
            return new AnnotationFile();
        }

        try
        {
            using var stream = File.OpenRead(path);
            var dto = JsonSerializer.Deserialize<AnnotationFileDto>(stream, JsonOpts);
            if (dto == null)
            {
                return new AnnotationFile();
            }

            // Copies the lists so the caller's mutation never touches the deserialised object;
            // null arrays in the JSON become empty lists.
            return new AnnotationFile
            {
                Flags = dto.Flags == null
                    ? new List<UserFlagEntry>()
                    : new List<UserFlagEntry>(dto.Flags),
                Notes = dto.Notes == null
                    ? new List<UserNoteEntry>()
                    : new List<UserNoteEntry>(dto.Notes),
            };
        }
        catch (Exception ex) when (!propagateFailure)
        {
            _logger.LogWarning(ex,
                "Failed to read user annotation file at {Path}; treating as empty", path);
            return new AnnotationFile();
        }
    }

    private void WriteFile(UserAnnotationKey key, AnnotationFile file)
    {
        var path = BuildPath(key);
        var dir = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(dir);

        // Write to a temp file, then replace the original with it.
        var tmp = path + ".tmp";
        var dto = new AnnotationFileDto { Flags = file.Flags, Notes = file.Notes };
        using (var stream = File.Create(tmp))
        {
            JsonSerializer.Serialize(stream, dto, JsonOpts);
        }

        // File.Move without overwrite throws if the target exists, hence the delete first; between
        // delete and move no file exists and a concurrent read returns empty.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
        File.Move(tmp, path);
    }

    /// <summary>
    /// The key value is hex from SHA-256, so it contains only characters valid in a file name.
    /// </summary>
    private string BuildPath(UserAnnotationKey key)
        => Path.Combine(_storage.Value.BasePath, DirName, $"{key.Value}.json");

    /// <summary>
    /// Repeated calls are no-ops; disposing while a MutateAsync is waiting on a gate is not
    /// guarded.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var gate in _locks.Values)
        {
            gate.Dispose();
        }
        _locks.Clear();
    }

    private sealed class AnnotationFile
    {
        public List<UserFlagEntry> Flags { get; set; } = new();
        public List<UserNoteEntry> Notes { get; set; } = new();
    }

    private sealed class AnnotationFileDto
    {
        public List<UserFlagEntry>? Flags { get; set; }
        public List<UserNoteEntry>? Notes { get; set; }
    }
}
