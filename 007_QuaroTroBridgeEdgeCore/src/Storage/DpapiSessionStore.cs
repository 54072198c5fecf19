using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Storage;

/// <summary>
/// Default <see cref="ISessionStore"/> for the file system. Adds transparent
/// DPAPI protection on write / unprotect-and-fall-back on read, so plaintext
/// archives remain readable without a migration.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item><c>DataProtectionScope.LocalMachine</c> is intentional, so every
/// account on the machine that runs the service can decrypt the files.</item>
///   <item>Legacy plaintext files that do not start with a DPAPI blob header
/// are returned as-is.</item>
///   <item>A <see cref="CryptographicException"/> during decryption is logged
/// and the file is treated as unavailable.</item>
/// </list>
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DpapiSessionStore : ISessionStore
{
    private readonly ILogger<DpapiSessionStore> _logger;

    public DpapiSessionStore(ILogger<DpapiSessionStore> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Static unlogged instance helper for tests and call sites that were wired
    /// before this class was DI-friendly. Prefer DI registration at runtime.
    /// </summary>
    public static ISessionStore CreateUnlogged() =>
        new DpapiSessionStore(Microsoft.Extensions.Logging.Abstractions.NullLogger<DpapiSessionStore>.Instance);

    // ---- reads ----

    public byte[]? ReadBytes(string path)
    {
        if (!TryReadRaw(path, out var raw)) return null;
        return Unprotect(raw, path);
    }

    public async Task<byte[]?> ReadBytesAsync(string path, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        byte[] raw;
        try { raw = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Unable to read session file {File}", Path.GetFileName(path));
            return null;
        }
        return Unprotect(raw, path);
    }

    public string? ReadText(string path) => Decode(ReadBytes(path));

    public async Task<string?> ReadTextAsync(string path, CancellationToken ct = default) =>
        Decode(await ReadBytesAsync(path, ct).ConfigureAwait(false));

    public Stream? OpenRead(string path)
    {
        var bytes = ReadBytes(path);
        return bytes is null ? null : new MemoryStream(bytes, writable: false);
    }

    // ---- writes ----

    public async Task WriteBytesAsync(string path, byte[] payload, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(payload);

        // An empty payload is written as an empty file unencrypted; reads treat an empty file as
        // unavailable, so an empty write reads back as null.
        var toWrite = payload.Length == 0
            ? payload
            : Protect(payload, path);

        await File.WriteAllBytesAsync(path, toWrite, ct).ConfigureAwait(false);
    }

    public Task WriteTextAsync(string path, string text, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Written without a BOM; Decode still strips one so older files that carry it read the
        // same.
        return WriteBytesAsync(path, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(text), ct);
    }

    // ---- internals ----

    private bool TryReadRaw(string path, out byte[] raw)
    {
        raw = [];
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
        try
        {
            raw = File.ReadAllBytes(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Unable to read session file {File}", Path.GetFileName(path));
            return false;
        }
    }

    // A DPAPI blob starts with a little-endian version of 1 followed by the
    // 16-byte provider GUID. Blobs no longer than this prefix are not accepted
    // as protected.
    private static readonly byte[] DpapiBlobPrefix =
    [
        0x01, 0x00, 0x00, 0x00, 0xD0, 0x8C, 0x9D, 0xDF, 0x01, 0x15, 0xD1, 0x11,
        0x8C, 0x7A, 0x00, 0xC0, 0x4F, 0xC2, 0x97, 0xEB,
    ];

    /// <summary>
    /// Equality with the prefix alone is not protected: a blob must have bytes after the header to
    /// count as DPAPI output.
    /// </summary>
    internal static bool IsProtected(byte[] raw) =>
        raw.Length > DpapiBlobPrefix.Length &&
        raw.AsSpan(0, DpapiBlobPrefix.Length).SequenceEqual(DpapiBlobPrefix);

    /// <summary>
    /// Unprotect when the blob looks like DPAPI output, otherwise return the
    /// raw bytes verbatim (legacy plaintext JSON path).
    /// </summary>
    private byte[]? Unprotect(byte[] raw, string path)
    {
        // Empty files yield null, not an empty array, so callers see them the same as missing
        // files.
        if (raw.Length == 0) return null;
        // Anything without the DPAPI header is returned verbatim, which is how plaintext files
        // keep working without a migration.
        if (!DpapiSessionStore.IsProtected(raw))
        {
            if (OperatingSystem.IsWindows()) return raw;
            // Outside Windows (Mono) ProtectedData writes its own blob without the DPAPI header,
            // so a file is tried as a blob first and read verbatim when it is not one.
            try { return ProtectedData.Unprotect(raw, optionalEntropy: null, scope: DataProtectionScope.LocalMachine); }
            catch (Exception) { return raw; }
        }

        try
        {
            // Scope must match Protect; data protected under LocalMachine is readable by any
            // account on the same machine but not on another machine.
            return ProtectedData.Unprotect(raw, optionalEntropy: null, scope: DataProtectionScope.LocalMachine);
        }
        catch (CryptographicException ex)
        {
            _logger.LogWarning(ex,
                "DPAPI decrypt failed for session file {File}; treating as unavailable",
                Path.GetFileName(path));
            // Decrypt failure, such as a file copied from another machine, returns null instead of
            // throwing, so it looks like a missing file.
            return null;
        }
    }

    private byte[] Protect(byte[] payload, string path)
    {
        try
        {
            return ProtectedData.Protect(payload, optionalEntropy: null, scope: DataProtectionScope.LocalMachine);
        }
        catch (CryptographicException ex)
        {
            _logger.LogError(ex, "DPAPI protect failed for session file {File}", Path.GetFileName(path));
            // Rethrown so no plaintext is written when encryption fails.
            throw;
        }
    }

    private static string? Decode(byte[]? content) =>
        content is null
            ? null
            : Encoding.UTF8.GetString(content).TrimStart('\uFEFF'); // strip optional BOM
}
