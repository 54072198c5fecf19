using System.Collections.Generic;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Cloud;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud.RemoteScanner;

public interface IRemoteScannerClient
{
    Task<RemoteScannerPairingResult> GetPairingTokenAsync(string machineFingerprint, string computerName, CancellationToken ct);
    Task<RemoteScannerPollResult> PollAsync(string machineFingerprint, int limit, CancellationToken ct);
    Task<RemoteScannerAttachResult> AttachWebcamAsync(string machineFingerprint, long scanId, long? queueId, byte[] jpegBytes, CancellationToken ct);
    Task<RemoteScannerCompleteResult> CompleteFailedAsync(string machineFingerprint, long scanId, long? queueId, string? errorMessage, CancellationToken ct);
}
