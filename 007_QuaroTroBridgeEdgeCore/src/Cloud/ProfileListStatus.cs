namespace QuaroTro.Bridge.Edge.Core.Cloud;

public enum ProfileListStatus
{
    Ok,
    NotDeployed,
    Error,
}
