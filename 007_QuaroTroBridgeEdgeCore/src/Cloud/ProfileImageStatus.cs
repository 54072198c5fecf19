namespace QuaroTro.Bridge.Edge.Core.Cloud;

public enum ProfileImageStatus
{
    Ok,
    NotFound,
    Error,
}
