using System.Threading;
using System.Threading.Tasks;

namespace QuaroTro.Bridge.Edge.Core.WatchBan;

/// <summary>
/// Persists a single ban or watch entry to
/// the cloud BanListEntries / WatchListEntries table.
///
/// <para>
/// Sourced from the Admin Search "+" affordance — the operator widens to a
/// richer reason (specific NameOnIdCardMismatch text, etc.) and the
/// classifier kind explicitly (the previous quick-action auto-routed via
/// <see cref="WatchBanReasonClassifier.Classify"/>; this surfaces an explicit
/// ban-vs-watch choice).
/// </para>
/// </summary>
public interface IWatchBanEntryAddService
{
    /// <summary>
    /// Adds one entry per call. The outcome comes back as a result object; the interface declares
    /// no exception for failure.
    /// </summary>
    Task<WatchBanEntryAddResult> AddEntryAsync(WatchBanEntryAddRequest request, CancellationToken ct);
}
