using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>Screen on which a stored scan or its ID images were opened.</summary>
public enum SessionViewSurface
{
    EdgeScanResult,
    ChargebackViewer,
    VoucherHistory,
}

/// <summary>What the operator passed before the ID images were shown.</summary>
public enum SessionViewGate
{
    None,
    IdImageReview,
}

/// <summary>Audit trail of who looked at stored scans and ID images.</summary>
public interface ISessionViewAuditor
{
    void RecordScanRecordView(string sessionId, SessionViewSurface surface, ScannerFamily family, DecisionVerdict? verdict);

    void RecordIdImageAccess(string sessionId, SessionViewSurface surface, SessionViewGate gate);
}

/// <summary>Queues view events on the audit service, which flushes them to the cloud.</summary>
public sealed class SessionViewAuditor : ISessionViewAuditor
{
    private readonly AuditService _audit;

    public SessionViewAuditor(AuditService audit) => _audit = audit;

    public void RecordScanRecordView(string sessionId, SessionViewSurface surface, ScannerFamily family, DecisionVerdict? verdict)
        => _audit.Log(new AuditEntry(
            "scan_record_view", sessionId, $"surface={surface} family={family} verdict={verdict?.ToString() ?? "none"}", null, DateTime.UtcNow));

    public void RecordIdImageAccess(string sessionId, SessionViewSurface surface, SessionViewGate gate)
        => _audit.Log(new AuditEntry("id_image_access", sessionId, $"surface={surface} gate={gate}", null, DateTime.UtcNow));
}
