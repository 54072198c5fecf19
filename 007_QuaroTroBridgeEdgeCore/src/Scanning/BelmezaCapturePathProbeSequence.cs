namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Names the capture path probe sequences. ExportSurvey is the default value.
/// </summary>
public enum BelmezaCapturePathProbeSequence
{
    ExportSurvey,
    BaselineNoStop,
    BaselineWithStop,
    CameraStream,
    AviScanStartScan,
    AviScanPauseResume,
    CameraRegister,
}
