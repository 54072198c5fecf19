namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// One indexed profile row as the cloud returns it. PII fields are split
/// (FirstName / LastName / DateOfBirth) - the cloud does not pre-compose
/// ReadName or ComparableId; the Mapper composes those locally.
/// </summary>
/// <remarks>
/// The Edge does not consume the cloud-side columns for
/// SanctionScreening, Verification, ResidencySegments, IsMinor, or
/// SanctionsClear - those stay on the cloud's column list.
/// </remarks>
public sealed record ProfileRow(
    long           ProfileId,
    string?        FirstName,
    string?        LastName,
    DateOnly?      DateOfBirth,
    string?        PreferredIdNumber,
    string?        PreferredIdState,
    DateTime?      LastSeenUtc,
    string?        LastSeenSerial,
    string?        LastSeenStation,
    bool?          ProfileVerified = null);
