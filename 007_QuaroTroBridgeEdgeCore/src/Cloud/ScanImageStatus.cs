namespace QuaroTro.Bridge.Edge.Core.Cloud;

public enum ScanImageStatus
{
    Ok,
    NotFound,
    NotImage,
    Skipped,
    Error,
}
