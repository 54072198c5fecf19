namespace QuaroTro.Bridge.Edge.Core.Cloud;

public enum ScanIssueKind
{
    None,
    Failed,
    Unknown,
    Ocr,
    StaffCheck,
    PartialIdentity,
}
