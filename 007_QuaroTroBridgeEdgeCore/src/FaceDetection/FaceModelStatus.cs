/*
 * Model mode plus the DNN and Haar file names reported by the detector.
 */
namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

public sealed record FaceModelStatus(
    FaceDetectionModelMode Mode,
    string DnnModelFile,
    string HaarCascadeFile);
