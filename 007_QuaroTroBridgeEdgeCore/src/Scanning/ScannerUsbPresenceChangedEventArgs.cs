/*
 * Event data reporting a scanner family's USB presence change.
 */
namespace QuaroTro.Bridge.Edge.Core.Scanning;

public sealed class ScannerUsbPresenceChangedEventArgs : EventArgs
{
    public required ScannerFamily Family { get; init; }
    public required bool IsPresent { get; init; }
}
