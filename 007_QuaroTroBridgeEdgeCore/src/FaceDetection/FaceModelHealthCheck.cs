using QuaroTro.Bridge.Edge.Core.Health;

namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
/// Readiness of the face-detection stack.
/// </summary>
public sealed class FaceModelHealthCheck : IHealthCheck
{
    private readonly DnnFaceDetector _detector;

    public FaceModelHealthCheck(DnnFaceDetector detector)
    {
        _detector = detector;
    }

    public string Name => "Face Models";

    /// <summary>
    /// Every mode maps to a verdict, and the switch's fallback arm makes any unrecognised mode
    /// report unhealthy.
    /// </summary>
    public HealthCheckResult Check() => Map(_detector.GetModelStatus());

    /// <summary>Pure status-to-verdict mapping so every tier state is unit-testable.</summary>
    internal static HealthCheckResult Map(FaceModelStatus status)
    {
        // Only the two DNN modes are healthy, because only they can produce a portrait; a missing
        // Haar file is reported in their message but never changes the verdict.
        return status.Mode switch
        {
            // Healthy even though Haar may be absent: YuNet serves both the portrait crop and
            // the orientation probe.
            FaceDetectionModelMode.YuNetOnly => HealthCheckResult.Healthy(
                $"YuNet active ({status.DnnModelFile}), serving both the portrait crop and the " +
                $"orientation probe; Haar arbiter {(status.HaarCascadeFile is not null ? "available" : "unavailable")}"),
            FaceDetectionModelMode.Dnn => HealthCheckResult.Healthy(
                $"DNN SSD active ({status.DnnModelFile}), Haar orientation arbiter " +
                (status.HaarCascadeFile is not null ? "available" : "unavailable")),
            // The Haar cascade alone arbitrates orientation but cannot produce a portrait, so
            // this must surface on the health page.
            FaceDetectionModelMode.Haar => HealthCheckResult.Unhealthy(
                "DNN face model missing - only the Haar cascade loaded (" + status.HaarCascadeFile +
                "), which arbitrates orientation but cannot produce a portrait. No scan will capture " +
                "a profile photo in this state. Reinstall the bridge to restore models/face.", null),
            _ => HealthCheckResult.Unhealthy(
                "No face-detection model loaded. Face crops and the orientation probe are inoperable. " +
                "Reinstall the bridge to restore models/face.", null),
        };
    }
}
