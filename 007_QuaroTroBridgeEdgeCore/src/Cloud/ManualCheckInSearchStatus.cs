namespace QuaroTro.Bridge.Edge.Core.Cloud;

public enum ManualCheckInSearchStatus
{
    Ok,
    /// <summary>
    /// Only two outcomes: the search ran, or it could not.
    /// </summary>
    Unavailable,
}
