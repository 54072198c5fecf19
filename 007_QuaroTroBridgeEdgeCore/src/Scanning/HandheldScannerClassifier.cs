namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// A single keystroke from a handheld (keyboard-wedge) barcode scanner:
/// the typed character and the tick, in milliseconds, at which it arrived.
/// </summary>
public readonly record struct HandheldKeystroke(char Character, long TickMs);

/// <summary>
/// Timing thresholds used to tell a scanner burst from human typing.
/// </summary>
public sealed record HandheldClassifierSettings(
    int MaxInterKeyMs = 10,
    int MinBarcodeLength = 10,
    int SilenceTimeoutMs = 50);
