/*
 * Event payload pairing a scan session with the cross-Bridge alert raised for it.
 */
using System;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

public sealed class CrossBridgeAlertEventArgs : EventArgs
{
    public required ScanSession Session { get; init; }
    public required CrossBridgeAlert Alert { get; init; }
}
