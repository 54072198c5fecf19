/*
 * Records a watch/ban entry by first trimming the request fields and rejecting it unless it
 * carries an ID or a full name. It then writes the entry to the in-memory cache and, when one is
 * configured, to the SQLite store, before any network work. Inline notes go to the annotation
 * store and the note outbox on a separate path, so they are kept whatever the cloud call does. One
 * sync request is built and then either sent through the cloud operations or handed to the outbox.
 * Each return after validation carries the local entry, and only a successful cloud result sets
 * the second flag.
 */
using System.Globalization;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Storage;
using QuaroTro.Bridge.Edge.Core.UserAnnotations;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.WatchBan;

/// <summary>
/// Default <see cref="IWatchBanEntryAddService"/>. Local insert first, then cloud sync with
/// identical request body + headers as the manual Edge UI path. Cloud failures queue into
/// the SQLite outbox for the existing replay loop to retry.
///
/// No direct QuaroTro.BridgeApi dependency — composes existing edge services.
/// </summary>
public sealed class WatchBanEntryAddService : IWatchBanEntryAddService
{
    private readonly InMemoryWatchBanListService _localCache;
    private readonly IWatchBanCloudOperations _cloudOps;
    /// <summary>
    /// The four nullable dependencies are optional, and each step that uses one is skipped when it
    /// is null. A service built with only the cache and the cloud operations keeps entries in
    /// memory and queues no retries.
    /// </summary>
    private readonly ISqliteWatchBanStore? _store;
    private readonly SqliteWatchBanOutboxStore? _outbox;
    private readonly IUserAnnotationStore? _annotations;
    private readonly INoteSyncService? _noteSync;
    private readonly ILogger<WatchBanEntryAddService> _logger;

    public WatchBanEntryAddService(
        InMemoryWatchBanListService localCache,
        IWatchBanCloudOperations cloudOps,
        ILogger<WatchBanEntryAddService> logger,
        ISqliteWatchBanStore? store = null,
        SqliteWatchBanOutboxStore? outbox = null,
        IUserAnnotationStore? annotations = null,
        INoteSyncService? noteSync = null)
    {
        _localCache = localCache ?? throw new ArgumentNullException(nameof(localCache));
        _cloudOps = cloudOps ?? throw new ArgumentNullException(nameof(cloudOps));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _store = store;
        _outbox = outbox;
        _annotations = annotations;
        _noteSync = noteSync;
    }

    public async Task<WatchBanEntryAddResult> AddEntryAsync(WatchBanEntryAddRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Whitespace-only fields become null and the others are trimmed. For example, "  Smith "
        // becomes "Smith" and "   " becomes null, so the checks and the stored entry never see
        // padding.
        var idNumber = Nullify(request.IdNumber);
        var firstName = Nullify(request.FirstName);
        var lastName = Nullify(request.LastName);
        var reason = Nullify(request.Reason);
        // Validation runs before any write. A rejected request leaves the cache, store and outbox
        // untouched and returns both flags false with no entry.
        if (!HasIdentifyingFields(idNumber, firstName, lastName))
        {
            return new WatchBanEntryAddResult(false, false,
                "At least an ID number or first and last name is required.", null);
        }

        var now = DateTime.UtcNow;
        // A blank AddedBy falls back to the OS account name of the running process. That author is
        // used for the entry, the inline note and the sync request.
        var addedBy = string.IsNullOrWhiteSpace(request.AddedBy) ? Environment.UserName : request.AddedBy.Trim();
        // The normalized retention pair goes only on the local entry. BuildAddSyncRequest below is
        // given the raw RetentionDays and IsPermanent from the request.
        var (normalizedRetention, normalizedIsPermanent) = WatchBanWireHelper.NormalizeRetention(request.RetentionDays, request.IsPermanent);

        var localEntry = new WatchBanEntry(
            IdNumber: idNumber,
            LastName: lastName,
            FirstName: firstName,
            DateOfBirth: request.DateOfBirth,
            ListType: request.ListType,
            Reason: reason,
            AddedAtUtc: now,
            AddedBy: addedBy,
            RetentionDays: normalizedRetention,
            IsPermanent: normalizedIsPermanent);

        // The cache is written before the store upsert, which has no catch. If the upsert throws,
        // the exception leaves the method with the entry already in memory, and the note, cloud
        // and outbox steps never run.
        _localCache.AddEntry(localEntry);

        if (_store is not null)
        {
            await _store.UpsertEntryAsync(localEntry, ct).ConfigureAwait(false);
        }

        // Optional inline notes — write to the local Stage-1 annotation store immediately and
        // enqueue a cloud-sync outbox row. The local write is independent of whether the
        // watch/ban cloud POST succeeds, so notes survive an offline / server-rejected add.
        await TryPersistInlineNoteAsync(request.InlineNotes, idNumber, firstName, lastName, request.DateOfBirth, request.ListType, addedBy, ct)
            .ConfigureAwait(false);

        // Built once and reused for the direct call and for every outbox enqueue, so a later
        // replay sends the same body, including the original timestamp.
        var syncRequest = WatchBanWireHelper.BuildAddSyncRequest(
            idNumber, firstName, lastName, request.DateOfBirth,
            reason, request.RetentionDays, request.IsPermanent,
            now, addedBy);

        if (!IsCloudEligible(idNumber, firstName, lastName, request.DateOfBirth))
        {
            _logger.LogInformation(
                "Watch/ban {ListType} add saved locally; cloud sync deferred until ID or DOB is provided",
                request.ListType);
            await EnqueueOutboxAsync(request.ListType, syncRequest, ct).ConfigureAwait(false);
            return new WatchBanEntryAddResult(true, false,
                "Saved locally. Cloud sync needs an ID number or date of birth.", localEntry);
        }

        WatchBanSyncResult cloudResult;
        // Any exception from the cloud call is caught here rather than propagated. It becomes a
        // queued retry with a saved-locally result.
        try
        {
            cloudResult = await _cloudOps.SyncEntryAsync(request.ListType, syncRequest, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Watch/ban cloud add threw for {ListType}", request.ListType);
            await EnqueueOutboxAsync(request.ListType, syncRequest, ct).ConfigureAwait(false);
            return new WatchBanEntryAddResult(true, false,
                "Could not reach the cloud. Entry saved locally and will retry.", localEntry);
        }

        if (cloudResult.Success)
        {
            _logger.LogInformation("Watch/ban cloud add ok for {ListType}", request.ListType);
            return new WatchBanEntryAddResult(true, true, null, localEntry);
        }

        _logger.LogWarning(
            "Watch/ban cloud add rejected for {ListType}: {Error}",
            request.ListType, cloudResult.ErrorMessage);
        await EnqueueOutboxAsync(request.ListType, syncRequest, ct).ConfigureAwait(false);
        // A server error message is passed through in preference to the generic text.
        return new WatchBanEntryAddResult(true, false,
            cloudResult.ErrorMessage ?? "The cloud rejected the entry. It is saved locally and will retry.",
            localEntry);
    }

    /// <summary>
    /// With no outbox configured this returns at once, so the sync is not queued anywhere. Enqueue
    /// errors are logged and swallowed so the caller still gets its result.
    /// </summary>
    private async Task EnqueueOutboxAsync(WatchBanListType listType, WatchBanSyncRequest request, CancellationToken ct)
    {
        if (_outbox is null)
        {
            return;
        }

        try
        {
            await _outbox.EnqueueAsync(listType, request, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Outbox enqueue failing should not undo the local insert. Log and continue.
            _logger.LogWarning(ex, "Failed to enqueue watch/ban outbox row for {ListType}", listType);
        }
    }

    private async Task TryPersistInlineNoteAsync(
        string? notesText,
        string? idNumber,
        string? firstName,
        string? lastName,
        DateOnly? dateOfBirth,
        WatchBanListType listType,
        string author,
        CancellationToken ct)
    {
        // A note is written only when there is non-blank text, an annotation store and a key
        // derivable from the identity; each missing piece ends the method early. The text itself
        // is stored untrimmed.
        if (string.IsNullOrWhiteSpace(notesText))
        {
            return;
        }
        if (_annotations is null)
        {
            return;
        }

        var key = QuaroTro.Bridge.Edge.Core.UserAnnotations.UserAnnotationKey.FromIdentity(idNumber, firstName, lastName, dateOfBirth);
        if (key is null)
        {
            _logger.LogInformation(
                "Watch/ban {ListType} inline note skipped: identity too weak to derive annotation key",
                listType);
            return;
        }

        // One timestamp is shared by the local note and its outbox row.
        var now = DateTime.UtcNow;
        var note = new UserNoteEntry(Text: notesText, TimestampUtc: now, Author: author);

        try
        {
            await _annotations.AppendNoteAsync(key.Value, note, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Only up to the first eight characters of the key are logged. Math.Min keeps the
            // slice valid for shorter keys.
            _logger.LogWarning(ex,
                "Watch/ban {ListType} inline note local write failed (annotation_key={KeyPrefix}...)",
                listType, key.Value.Value[..Math.Min(8, key.Value.Value.Length)]);
            // A failed local write returns before the sync enqueue, so no outbox row is made for a
            // note that was never stored locally.
            return;
        }

        if (_noteSync is null)
        {
            return;
        }

        try
        {
            await _noteSync.EnqueueAsync(new NoteOutboxEntry(
                    AnnotationKey: key.Value.Value,
                    IdNumber: idNumber,
                    FirstName: firstName,
                    LastName: lastName,
                    DateOfBirth: dateOfBirth?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Author: author,
                    Body: notesText,
                    CreatedAtUtc: now),
                ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Watch/ban {ListType} inline note outbox enqueue failed (annotation_key={KeyPrefix}...)",
                listType, key.Value.Value[..Math.Min(8, key.Value.Value.Length)]);
        }
    }

    /// <summary>
    /// True with an ID alone, or with both first and last name. For example, last name "Smith" with
    /// no first name and no ID gives false.
    /// </summary>
    internal static bool HasIdentifyingFields(string? idNumber, string? firstName, string? lastName)
        => !string.IsNullOrEmpty(idNumber)
            || (!string.IsNullOrEmpty(firstName) && !string.IsNullOrEmpty(lastName));

    /// Mirror of WatchBanPageViewModel.IsCloudEligible exactly. Server NuGet enforces the same
    /// rule and edge cannot reference the server's internal source files.
    internal static bool IsCloudEligible(string? idNumber, string? firstName, string? lastName, DateOnly? dateOfBirth)
    {
        // With an ID the entry is eligible. Without one, it passes when last name and DOB are both
        // present, or when first and last name are both present. For example, no ID, last "Smith",
        // DOB set and no first name gives true, while no ID and a first name only gives false.
        if (string.IsNullOrEmpty(idNumber))
        {
            if (string.IsNullOrEmpty(lastName) || !dateOfBirth.HasValue)
            {
                return !string.IsNullOrEmpty(firstName) && !string.IsNullOrEmpty(lastName);
            }
        }

        return true;
    }

    private static string? Nullify(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
