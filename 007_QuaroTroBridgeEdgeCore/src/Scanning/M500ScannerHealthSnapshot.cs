/*
 * Immutable record combining the SDK lifecycle state, USB presence, the connection flag, and the
 * last scan and heartbeat times.
 */
using System;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

public sealed record M500ScannerHealthSnapshot(
    M500SdkResult SdkState,
    bool UsbPresent,
    bool IsConnected,
    DateTime? LastScanCompletedUtc,
    DateTime? LastHeartbeatUtc);
