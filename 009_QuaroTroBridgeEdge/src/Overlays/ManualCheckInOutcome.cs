using QuaroTro.Bridge.Edge.Core.VisitHistory;

namespace QuaroTro.Bridge.Edge.Overlays;

/// <summary>
/// Coarse result from <see cref="ManualCheckInOverlay"/>.
/// </summary>
public enum ManualCheckInOutcomeKind
{
    /// <summary>
    /// The operator dismissed the overlay without selecting a result.
    /// </summary>
    Cancelled,

    /// <summary>
    /// The operator selected a result.
    /// </summary>
    CheckedIn,
}

/// <summary>
/// Outcome returned by <see cref="ManualCheckInOverlay.GetResultAsync"/>
/// after the operator either selects a result (CheckedIn) or dismisses
/// the overlay (Cancelled).
/// </summary>
/// <param name="Kind">Cancelled vs CheckedIn.</param>
/// <param name="Entry">Selected visit-history row, populated only when
/// <see cref="Kind"/> is <see cref="ManualCheckInOutcomeKind.CheckedIn"/>.</param>
public sealed record ManualCheckInOutcome(
    ManualCheckInOutcomeKind Kind,
    VisitHistoryEntry? Entry = null)
{
    /// <summary>
    /// Cancelled never carries an Entry, so callers check Kind before reading it.
    /// </summary>
    public static ManualCheckInOutcome Cancelled() => new(ManualCheckInOutcomeKind.Cancelled);

    /// <summary>
    /// Pairs CheckedIn with the chosen entry; the overlay only builds it from a row in its current
    /// results.
    /// </summary>
    public static ManualCheckInOutcome CheckedIn(VisitHistoryEntry entry) =>
        new(ManualCheckInOutcomeKind.CheckedIn, entry);
}
