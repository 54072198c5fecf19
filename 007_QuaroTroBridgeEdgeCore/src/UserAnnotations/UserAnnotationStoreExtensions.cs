namespace QuaroTro.Bridge.Edge.Core.UserAnnotations;

/// <summary>
/// Identity-shaped convenience readers on top of an
/// <see cref="IUserAnnotationStore"/>. UI callers that know
/// (idNumber, firstName, lastName, dateOfBirth) and don't want to materialise
/// the surrogate key themselves use these.
/// </summary>
public static class UserAnnotationStoreExtensions
{
    /// <summary>
    /// Union of flags across every emittable candidate key, sorted ascending by
    /// timestamp.
    /// </summary>
    public static async Task<IReadOnlyList<UserFlagEntry>> GetFlagsForIdentityAsync(
        this IUserAnnotationStore store,
        string? idNumber,
        string firstName,
        string lastName,
        DateOnly? dateOfBirth,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(store);

        // One identity can map to several keys; annotations written under any of them belong to
        // it.
        var candidates = UserAnnotationKey.LookupCandidates(idNumber, firstName, lastName, dateOfBirth);
        if (candidates.Count == 0)
        {
            return [];
        }

        // With one key the store's result is returned directly, keeping whatever order the store
        // uses.
        if (candidates.Count == 1)
        {
            return await store.GetFlagsAsync(candidates[0], ct).ConfigureAwait(false);
        }

        var merged = new List<UserFlagEntry>();
        foreach (var key in candidates)
        {
            merged.AddRange(await store.GetFlagsAsync(key, ct).ConfigureAwait(false));
        }

        // Only the merged path sorts; entries with equal timestamps have no defined relative
        // order.
        merged.Sort(static (a, b) => a.TimestampUtc.CompareTo(b.TimestampUtc));
        return merged;
    }

    /// <summary>
    /// Union of notes across every emittable candidate key, sorted ascending by
    /// timestamp.
    /// </summary>
    public static async Task<IReadOnlyList<UserNoteEntry>> GetNotesForIdentityAsync(
        this IUserAnnotationStore store,
        string? idNumber,
        string firstName,
        string lastName,
        DateOnly? dateOfBirth,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(store);

        // Same key expansion and ordering rules as the flag reader.
        var candidates = UserAnnotationKey.LookupCandidates(idNumber, firstName, lastName, dateOfBirth);
        if (candidates.Count == 0)
        {
            return [];
        }

        if (candidates.Count == 1)
        {
            return await store.GetNotesAsync(candidates[0], ct).ConfigureAwait(false);
        }

        var merged = new List<UserNoteEntry>();
        foreach (var key in candidates)
        {
            merged.AddRange(await store.GetNotesAsync(key, ct).ConfigureAwait(false));
        }

        merged.Sort(static (a, b) => a.TimestampUtc.CompareTo(b.TimestampUtc));
        return merged;
    }
}
