namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Five-slot container for chargeback evidence: ID front + back from the
/// first feed, card front + back from the second feed, and a webcam
/// snapshot. Any slot can be <c>null</c> if the corresponding capture
/// failed.
/// </summary>
public sealed record ChargebackImageSet(
    byte[]? IdFront,
    byte[]? IdBack,
    byte[]? CardFront,
    byte[]? CardBack,
    byte[]? Webcam)
{
    /// <summary>
    /// True when at least one slot is populated. Used to decide whether the
    /// coordinator should write a record at all.
    /// </summary>
    public bool HasAny =>
        (IdFront is { Length: > 0 }) ||
        (IdBack is { Length: > 0 }) ||
        (CardFront is { Length: > 0 }) ||
        (CardBack is { Length: > 0 }) ||
        (Webcam is { Length: > 0 });

    /// <summary>
    /// Shared instance with all five slots null; HasAny is false.
    /// </summary>
    public static ChargebackImageSet Empty { get; } = new(null, null, null, null, null);
}
