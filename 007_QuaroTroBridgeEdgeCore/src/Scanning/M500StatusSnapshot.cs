namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// One sensor/state read from the M500. Pure data so the decisions built on it can live in the core.
/// </summary>
public sealed record M500StatusSnapshot(
    DateTime CapturedAtUtc,
    bool CoverOpen,
    bool CardPresent,
    bool CardJammed,
    bool EjectButtonPressed,
    ushort RawRunState,
    ushort RawScanState,
    ushort RawSensors)
{
    /// <summary>Snapshot value used when the scanner has never been polled successfully.</summary>
    public static M500StatusSnapshot Empty { get; } = new(
        DateTime.MinValue, CoverOpen: false, CardPresent: false, CardJammed: false,
        EjectButtonPressed: false, RawRunState: 0, RawScanState: 0, RawSensors: 0);

    /// <summary>
    /// An operator-actionable reason the unit cannot proceed — the cover is open or a card is
    /// jammed in the channel.
    /// </summary>
    public bool HasOperatorFault => CoverOpen || CardJammed;
}
