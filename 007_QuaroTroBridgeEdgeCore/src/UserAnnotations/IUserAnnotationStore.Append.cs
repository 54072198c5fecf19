using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuaroTro.Bridge.Edge.Core.UserAnnotations;

/// <summary>
/// Persists per-identity rich flags + a single typed note.
///
/// <para>
/// Implementations may be backed by SQLite (production — proper FK + transactional
/// rename atomicity) or by a flat fan-out of <c>sessions/&lt;sid&gt;/user-edit.json</c>
/// files (test offline fixtures). The two paths are interchangeable from the
/// caller's perspective — production wires <c>UserAnnotationSqliteStore</c>;
/// <c>UserAnnotationFileStoreAdapter</c> wraps the legacy
/// <c>SessionEditMerger</c>-style fan-out for tests.
/// </para>
/// </summary>
public interface IUserAnnotationStore
{
    /// <summary>
    /// Flags may hold several entries per key. Notes follow the single-note contract described on
    /// GetNotesAsync.
    /// </summary>
    Task<IReadOnlyList<UserFlagEntry>> GetFlagsAsync(UserAnnotationKey key, CancellationToken ct);

    /// <summary>
    /// Returns the single note for <paramref name="key"/>, or an empty list when
    /// no note exists. Single-note contract: at most one element. Returning a
    /// list keeps the cross-repo flat-snapshot serializer unchanged.
    /// </summary>
    Task<IReadOnlyList<UserNoteEntry>> GetNotesAsync(UserAnnotationKey key, CancellationToken ct);

    /// <summary>
    /// Appends a flag entry. Idempotent on <c>(FlagKey, IdempotencyKey)</c> —
    /// retried uploads with the same key return without writing a duplicate row.
    /// </summary>
    Task AppendFlagAsync(UserAnnotationKey key, UserFlagEntry entry, CancellationToken ct);

    /// <summary>
    /// Replaces the single note for <paramref name="key"/>, bumping <c>version</c>
    /// on conflict. The caller supplies <c>entry.Version = current + 1</c>; the
    /// server-side OCC check rejects stale writes.
    /// </summary>
    Task AppendNoteAsync(UserAnnotationKey key, UserNoteEntry entry, CancellationToken ct);
}
