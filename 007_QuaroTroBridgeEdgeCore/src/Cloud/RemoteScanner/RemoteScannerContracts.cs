/*
 * Immutable records carrying the outcomes of pairing with and polling a remote scanner service,
 * each pairing a success flag and error text with an optional HTTP status that stays null when
 * omitted.
 */
using System;
using System.Collections.Generic;

namespace QuaroTro.Bridge.Edge.Core.Cloud.RemoteScanner;

public sealed record RemoteScannerPairingResult(
    bool Success,
    string LoginUrl,
    string MachineFingerprint,
    string StationName,
    long? ExpiresUnix,
    string ErrorMessage,
    int? HttpStatusCode = null);

/// <summary>
/// PendingCount is a separate value and is not derived from the Pending list.
/// </summary>
public sealed record RemoteScannerPollResult(
    bool Success,
    int PendingCount,
    int? PollIntervalMs,
    int? CaptureTtlSec,
    IReadOnlyList<RemoteScannerPendingItem> Pending,
    string ErrorMessage,
    int? HttpStatusCode = null);

/// <summary>
/// Either timestamp may be null.
/// </summary>
public sealed record RemoteScannerPendingItem(
    long QueueId,
    string QueueStatus,
    DateTime? CreatedAtUtc,
    DateTime? ExpiresAtUtc,
    string StationName,
    RemoteScannerScanPayload Scan);
