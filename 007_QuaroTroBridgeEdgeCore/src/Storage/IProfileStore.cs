/*
 * Contract for a local store of ProfileRow records keyed by long profile id: upserts stamped with
 * a UTC sync time, deletion by ids or cutoff, counts, lookups and a verified flag.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuaroTro.Bridge.Edge.Core.Cloud;

namespace QuaroTro.Bridge.Edge.Core.Storage;

public interface IProfileStore
{
    Task UpsertAsync(ProfileRow row, DateTime syncedAtUtc, CancellationToken ct);
    Task UpsertManyAsync(IReadOnlyList<ProfileRow> rows, DateTime syncedAtUtc, CancellationToken ct);
    Task DeleteAsync(IReadOnlyCollection<long> profileIds, CancellationToken ct);
    Task<int> DeleteStaleAsync(DateTime cutoffUtc, CancellationToken ct);
    Task<int> CountAsync(CancellationToken ct);
    Task<IReadOnlyList<ProfileRow>> GetRecentAsync(int limit, CancellationToken ct);
    /// <summary>
    /// The return type is nullable, so callers must handle an unknown id.
    /// </summary>
    Task<ProfileRow?> GetByIdAsync(long profileId, CancellationToken ct);
    Task SetVerifiedAsync(long profileId, bool verified, CancellationToken ct);
    Task<ProfileRow?> GetByPreferredIdNumberAsync(string idNumber, CancellationToken ct);
}
