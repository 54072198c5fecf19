/*
 * Looks for the newest earlier scan folder under a session base path whose saved identity matches
 * the current barcode, and returns that folder's stored webcam and face-crop JPEGs. Find rejects
 * unusable input first, then walks the subfolders newest first by last-write time, up to a cap. In
 * each folder it reads meta.json through an ISessionStore and compares identities with
 * IdentityMatches. The first folder that matches and holds at least one non-empty image wins.
 * Unreadable folders, metadata or timestamps are logged at debug level and skipped rather than
 * thrown.
 */
using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Storage;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Cloud.RemoteScanner;

/// <summary>
/// Edge-only fallback for identity duplicate photo matching when the cloud prior-correlation
/// endpoint has no local-scanner correlate, or remote uploads nothing.
/// </summary>
public static class RemoteLocalPriorImageLookup
{
    /// <summary>
    /// Snake-case naming maps meta.json keys such as captured_at_utc and id_number onto
    /// MetaSnapshot properties, and case-insensitive matching also accepts differently cased keys.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Find only builds this when at least one image is non-null. WebcamCapturedAtUtc stays null
    /// whenever WebcamJpeg is null.
    /// </summary>
    public sealed record PriorImages(
        byte[]? WebcamJpeg,
        DateTimeOffset? WebcamCapturedAtUtc,
        byte[]? FaceCropJpeg,
        string PriorSessionId);

    /// <summary>
    /// Finds the most recent prior scan on this edge node whose identity keys match <paramref name="barcode"/>,
    /// reading archived JPEGs from disk when available (metadata-only journal).
    /// </summary>
    /// <param name="maxFolders">Skip very large local archives on busy gates.</param>
    public static PriorImages? Find(
        string? basePath,
        string currentSessionId,
        ExtractedBarcodeData? barcode,
        ILogger? logger = null,
        int maxFolders = 200,
        ISessionStore? store = null)
    {
        // A missing or non-existent base path means there is nothing to scan, so the result is
        // null rather than an exception.
        if (string.IsNullOrWhiteSpace(basePath) || !Directory.Exists(basePath))
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(currentSessionId))
        {
            return null;
        }

        // Without an ID number, or else a full first name, last name and DOB, no prior folder
        // could be matched, so the directory walk is skipped.
        if (!HasMatchKey(barcode, out string? idNumber, out string? first, out string? last, out string? dob))
        {
            return null;
        }

        // Metadata and JPEGs are read through the store rather than with File, so how the on-disk
        // bytes are read is up to the store.
        ISessionStore sessionStore = store ?? DpapiSessionStore.CreateUnlogged();

        string[] dateDirs;
        try
        {
            dateDirs = Directory.GetDirectories(basePath);
        }
        catch (Exception ex)
        {
            logger?.LogDebug(ex, "Remote local prior: cannot enumerate session base path");
            return null;
        }

        int folders = 0;
        // Newest folders are visited first, so the first match returned is the most recent one.
        // Folders whose timestamp cannot be read get DateTime.MinValue and sort last.
        foreach (string dateDir in dateDirs.OrderByDescending(SafeLastWriteUtc))
        {
            // The counter also counts folders that are skipped. With maxFolders 200, folders 0 to
            // 199 are examined and the 201st stops the loop. Zero or negative values are raised to
            // 1.
            if (folders++ >= Math.Max(1, maxFolders))
            {
                break;
            }

            string priorId = Path.GetFileName(dateDir);
            // The folder name is used as the session id, so the current session's own folder is
            // excluded and can't match itself.
            if (string.Equals(priorId, currentSessionId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string metaPath = Path.Combine(dateDir, "meta.json");
            if (!File.Exists(metaPath))
            {
                continue;
            }

            MetaSnapshot? meta = TryReadMeta(sessionStore, metaPath, logger);
            if (meta is null || !IdentityMatches(meta, idNumber, first, last, dob))
            {
                continue;
            }

            string webcamPath = Path.Combine(dateDir, "webcam.jpg");
            string facePath = Path.Combine(dateDir, "face_crop.jpg");

            byte[]? webcam = NonEmpty(sessionStore.ReadBytes(webcamPath));
            byte[]? face = NonEmpty(sessionStore.ReadBytes(facePath));

            // NonEmpty has already turned zero-length arrays into null, so this skips folders
            // where neither image exists.
            if (webcam is null or { Length: 0 } && face is null or { Length: 0 })
            {
                continue;
            }

            DateTimeOffset? capturedAt = null;
            if (webcam is not null && webcam.Length > 0)
            {
                // The stored capture time is relabelled as UTC without shifting its clock value.
                // File last-write time is used only when meta has no capture time.
                if (meta.CapturedAtUtc is { } utc)
                {
                    capturedAt = new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc));
                }
                else
                {
                    try
                    {
                        capturedAt = new DateTimeOffset(File.GetLastWriteTimeUtc(webcamPath), TimeSpan.Zero);
                    }
                    catch (Exception ex)
                    {
                        logger?.LogDebug(ex, "Remote local prior: webcam timestamp unavailable");
                    }
                }
            }

            logger?.LogInformation(
                "Remote local prior images from {PriorSessionId} for {SessionId} (webcam={HasWebcam} face={HasFace})",
                priorId,
                currentSessionId,
                webcam is { Length: > 0 },
                face is { Length: > 0 });

            // Returning here ends the walk at the first usable match, so any older matching
            // folders are never read.
            return new PriorImages(webcam, capturedAt, face, priorId);
        }

        return null;
    }

    /// <summary>
    /// An ID number alone is enough. Otherwise all three of first, last and DOB are needed. For
    /// example, a blank ID with "Ann", "Lee" and a DOB returns true, while a blank ID with a
    /// missing DOB returns false. The out values are trimmed, and the DOB is passed through
    /// NormalizeDob so it compares with the prior DOB normalized the same way.
    /// </summary>
    private static bool HasMatchKey(
        ExtractedBarcodeData? barcode,
        out string? idNumber,
        out string? first,
        out string? last,
        out string? dob)
    {
        idNumber = barcode?.IdNumber?.Trim();
        first = barcode?.FirstName?.Trim();
        last = barcode?.LastName?.Trim();
        string? normalizedDob = barcode?.DateOfBirth is { } d
            ? IdentityDuplicateDetector.NormalizeDob(d)
            : null;
        dob = normalizedDob;

        if (!string.IsNullOrWhiteSpace(idNumber))
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(first)
               && !string.IsNullOrWhiteSpace(last)
               && !string.IsNullOrWhiteSpace(dob);
    }

    /// <summary>
    /// The ID numbers are compared first, trimmed and case-insensitive, so "D123 " matches "d123".
    /// If the IDs differ or either is blank, the check falls back to first name, last name and DOB,
    /// and all six values must be non-blank and equal.
    /// </summary>
    private static bool IdentityMatches(
        MetaSnapshot meta,
        string? idNumber,
        string? first,
        string? last,
        string? dob)
    {
        string? priorId = meta.IdNumber?.Trim();
        if (!string.IsNullOrWhiteSpace(idNumber)
            && !string.IsNullOrWhiteSpace(priorId)
            && string.Equals(priorId, idNumber, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        string? priorFirst = meta.FirstName?.Trim();
        string? priorLast = meta.LastName?.Trim();
        string? priorDob = IdentityDuplicateDetector.NormalizeDob(meta.Dob);

        if (string.IsNullOrWhiteSpace(first)
            || string.IsNullOrWhiteSpace(last)
            || string.IsNullOrWhiteSpace(dob)
            || string.IsNullOrWhiteSpace(priorFirst)
            || string.IsNullOrWhiteSpace(priorLast)
            || string.IsNullOrWhiteSpace(priorDob))
        {
            return false;
        }

        return string.Equals(priorFirst, first, StringComparison.OrdinalIgnoreCase)
               && string.Equals(priorLast, last, StringComparison.OrdinalIgnoreCase)
               && string.Equals(priorDob, dob, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null stream, malformed JSON or any read error gives null, so the caller skips that folder
    /// instead of stopping the search.
    /// </summary>
    private static MetaSnapshot? TryReadMeta(ISessionStore store, string metaPath, ILogger? logger)
    {
        try
        {
            using Stream? stream = store.OpenRead(metaPath);
            return stream is null ? null : JsonSerializer.Deserialize<MetaSnapshot>(stream, JsonOpts);
        }
        catch (Exception ex)
        {
            logger?.LogDebug(ex, "Remote local prior: skip unreadable meta {MetaFile}", Path.GetFileName(metaPath));
            return null;
        }
    }

    /// <summary>
    /// Turns empty arrays into null so that later presence checks only need to test for null.
    /// </summary>
    private static byte[]? NonEmpty(byte[]? bytes) => bytes is { Length: > 0 } ? bytes : null;

    /// <summary>
    /// Any exception becomes DateTime.MinValue, so one unreadable folder cannot break the sort in
    /// Find.
    /// </summary>
    private static DateTime SafeLastWriteUtc(string path)
    {
        try
        {
            return Directory.GetLastWriteTimeUtc(path);
        }
        catch
        {
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Only these five fields are read from meta.json, and any other keys in the file are ignored.
    /// </summary>
    private sealed class MetaSnapshot
    {
        public DateTime? CapturedAtUtc { get; set; }

        public string? FirstName { get; set; }

        public string? LastName { get; set; }

        public string? Dob { get; set; }

        public string? IdNumber { get; set; }
    }
}
