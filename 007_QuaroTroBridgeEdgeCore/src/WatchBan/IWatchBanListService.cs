using System.Collections.Generic;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Identity;

namespace QuaroTro.Bridge.Edge.Core.WatchBan;

/// <summary>
/// Selects which list a call targets. Ban and Watch are kept as separate lists throughout these
/// stores and services.
/// </summary>
public enum WatchBanListType
{
    Ban,
    Watch
}

public interface IWatchBanListService
{
    /// <summary>
    /// ocrIdNumber is nullable, so a check can run on barcode data alone when OCR produced no ID
    /// number.
    /// </summary>
    WatchBanCheckResult Check(ExtractedBarcodeData barcodeData, string? ocrIdNumber = null);

    /// <summary>
    /// Wall-clock age of the most recent successful Ban list sync (in-memory
    /// fact, persisted on <see cref="QuaroTro.Bridge.Edge.Core.Persistence.SettingsStore"/>).
    /// Drives the freshness badge in the kiosk header.
    /// </summary>
    SyncFreshness BanListFreshness { get; }

    /// <summary>
    /// Wall-clock age of the most recent successful Watch list sync.
    /// </summary>
    SyncFreshness WatchListFreshness { get; }

    /// <summary>
    /// Returns only the entries of the requested list type.
    /// </summary>
    IReadOnlyList<WatchBanEntry> GetEntries(WatchBanListType listType);
    /// <summary>
    /// maxResults caps how many matches are returned.
    /// </summary>
    IReadOnlyList<WatchBanEntry> SearchByName(string query, int maxResults);

    /// <summary>
    /// Fires after Ban/Watch entries are added, removed, or replaced (sync, load, or add service).
    /// Subscribers should debounce — this is not throttled.
    /// </summary>
    event System.Action? ListUpdated;
}
