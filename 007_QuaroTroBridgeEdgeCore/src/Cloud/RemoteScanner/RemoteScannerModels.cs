/*
 * Immutable records for remote scanner data: a scan payload with identity details, list statuses
 * and image locations, plus result records for attach and complete steps, each reporting success
 * and an optional error message.
 */
namespace QuaroTro.Bridge.Edge.Core.Cloud.RemoteScanner;

/// <summary>
/// The last eight parameters default to null, so a payload can be built from only the ten required
/// values.
/// </summary>
public sealed record RemoteScannerScanPayload(
    long ScanId,
    string FirstName,
    string LastName,
    string Dob,
    string IdNumber,
    string Flags,
    string WatchListStatus,
    string BanListStatus,
    string SessionFolder,
    string ProfileImageUrl,
    string? Sex = null,
    string? IdState = null,
    string? ExpiryDate = null,
    string? DocumentType = null,
    long? ProfileId = null,
    bool? HasProfileImage = null,
    string? ProfileImageSource = null,
    string? BackImageUrl = null);

public sealed record RemoteScannerAttachResult(
    bool Success,
    long? ScanId,
    long? QueueId,
    string? WebcamImagePath,
    string? ErrorMessage);

public sealed record RemoteScannerCompleteResult(
    bool Success,
    string? ErrorMessage);
