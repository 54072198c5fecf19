namespace QuaroTro.Bridge.Edge.Core.Cloud;

public enum UploadShape
{
    Auto,
    NormalScan,
    QualityGateUnknown,
    UnknownSingle,
}
