namespace QuaroTro.Bridge.Edge.Forms;

/// <summary>Steps of the chargeback documentation capture.</summary>
public enum ChargebackCaptureStep
{
    WaitingForId,
    WaitingForCard,
    Processing,
    Completed,
    Failed,
}
