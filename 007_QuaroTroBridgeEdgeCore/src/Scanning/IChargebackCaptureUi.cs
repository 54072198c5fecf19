namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// The operator-facing side of an armed chargeback capture; <see cref="ChargebackCaptureCoordinator"/>
/// reports each step of the capture to it.
/// </summary>
public interface IChargebackCaptureUi
{
    void ReportIdCaptured();

    void ReportProcessing(string? message = null);

    void ReportCompleted();

    void ReportFailed(string message);
}
