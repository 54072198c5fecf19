namespace QuaroTro.Bridge.Edge.Core.UserAnnotations;

/// <summary>
/// Append-only enforcement-verification store for user flags and notes. It
/// replaces the per-subject JSON-chain implementation with this purpose-built
/// contract. Reads filter by (<see cref="UserAnnotationKey"/>); writes always
/// target a specific key.
/// </summary>
public interface IUserAnnotationStore
{
    /// <summary>
    /// Append-only: there is no update or delete, so callers correct an annotation by adding a new
    /// one.
    /// </summary>
    Task AddFlagAsync(
        UserAnnotationKey key,
        string flagType,
        string? description,
        DateTime timestampUtc,
        string? staffName,
        CancellationToken ct);

    Task AddNoteAsync(
        UserAnnotationKey key,
        string text,
        DateTime timestampUtc,
        string? author,
        CancellationToken ct);

    Task<IReadOnlyList<UserFlagEntry>> GetFlagsAsync(UserAnnotationKey key, CancellationToken ct);

    Task<IReadOnlyList<UserNoteEntry>> GetNotesAsync(UserAnnotationKey key, CancellationToken ct);
}
