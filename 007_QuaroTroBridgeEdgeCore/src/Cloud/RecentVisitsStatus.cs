namespace QuaroTro.Bridge.Edge.Core.Cloud;

public enum RecentVisitsStatus
{
    Ok,
    Unavailable,
}
