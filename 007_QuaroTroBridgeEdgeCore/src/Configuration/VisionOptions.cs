using System;
using System.Collections.Generic;
using System.IO;

namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
/// Vision settings bound from the "Vision" section; list defaults are replaced, not merged, when a
/// list is configured.
/// </summary>
public sealed class VisionOptions
{
    public const string SectionName = "Vision";
    public bool UseNoOp { get; set; }
    public bool IrClaheEnabled { get; set; }
    public float DnnEarlyExitConfidenceThreshold { get; set; }
    /// <summary>
    /// Resolved against the application base directory, not the working directory, so paths hold
    /// however the process is started.
    /// </summary>
    public string TessDataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "tessdata");
    public string TessDataModelSet { get; set; } = string.Empty;
    public string FaceModelPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "models", "face");
    /// <summary>
    /// Searched after FaceModelPath when a model file is not found there.
    /// </summary>
    public IList<string> FaceModelFallbackPaths { get; set; } = new List<string>
    {
        Path.Combine(AppContext.BaseDirectory, "libs", "Norvevo")
    };
    public IList<string> DnnProtoFileNames { get; set; } = new List<string>
    {
        "deploy.prototxt"
    };
    public IList<string> DnnModelFileNames { get; set; } = new List<string>
    {
        "res10_300x300_ssd_iter_140000.caffemodel"
    };
    /// <summary>
    /// Ordered candidates; the first name is tried before the second.
    /// </summary>
    public IList<string> HaarCascadeFileNames { get; set; } = new List<string>
    {
        "haarcascade_frontalface_default.xml",
        "haarcascade_face.xml"
    };
    public bool YuNetEnabled { get; set; } = true;
    public IList<string> YuNetModelFileNames { get; set; } = new List<string>
    {
        "face_detection_yunet_2023mar.onnx"
    };
    /// <summary>
    /// YuNet detections scoring below 0.8 are dropped; the portrait check separately needs only
    /// 0.45 raw score.
    /// </summary>
    public float YuNetScoreThreshold { get; set; } = 0.8f;

    /// <summary>
    /// Minimum raw detector score required for a portrait candidate.
    /// </summary>
    public float PortraitMinDetectorScore { get; set; } = 0.45f;
    public float YuNetNmsThreshold { get; set; } = 0.3f;
    public int YuNetTopK { get; set; } = 50;
    /// <summary>
    /// Bounds the longest image side fed to YuNet, for example a 4000x3000 frame would be scaled to
    /// 1024x768.
    /// </summary>
    public int YuNetDetectionMaxDimension { get; set; } = 1024;

    /// <summary>
    /// Minimum detected face area, as a fraction of source frame area.
    /// </summary>
    public float PortraitMinAreaFraction { get; set; } = 0.001f;

    /// <summary>
    /// Minimum face-region contrast before a detected face is trusted as a real headshot.
    /// </summary>
    public float PortraitMinContrast { get; set; } = 0.035f;
    /// <summary>
    /// With PortraitMinAreaFraction this gives an accepted face size range of 0.1% to 15% of the
    /// frame.
    /// </summary>
    public float PortraitMaxAreaFraction { get; set; } = 0.15f;
    public float PortraitCandidateMinAreaFraction { get; set; } = 0.2f;
    public bool PortraitEscalationEnabled { get; set; } = true;
    /// <summary>
    /// Const so it can be referenced from the property default and its documentation.
    /// </summary>
    public const int DefaultPortraitEscalationBudgetMs = 700;

    /// <summary>
    /// Soft time budget, in milliseconds, for portrait escalation.
    /// Defaults to <see cref="DefaultPortraitEscalationBudgetMs"/>.
    /// </summary>
    public int PortraitEscalationBudgetMs { get; set; } = DefaultPortraitEscalationBudgetMs;
    public float MinDnnConfidence { get; set; } = 0.5f;
    public float MinFaceWidthFraction { get; set; } = 0.05f;
    public float MinFaceHeightFraction { get; set; } = 0.05f;
    /// <summary>
    /// 0.01 of a 1000x1000 frame is 10000 pixels, for example a 100x100 face.
    /// </summary>
    public float MinFaceAreaFraction { get; set; } = 0.01f;
    /// <summary>
    /// A face whose top lies below 60% of the frame height is rejected on the front side.
    /// </summary>
    public float MaxFaceTopFractionFront { get; set; } = 0.6f;
    public bool PortraitCropToneEnhancementEnabled { get; set; } = true;
    public bool FaceOrientationVerificationEnabled { get; set; } = true;
    public float FaceOrientationMinConfidence { get; set; } = 0.55f;
    /// <summary>
    /// Minimum winning-vs-runner-up margin for a confident orientation verdict. Default 0.10.
    /// </summary>
    public float FaceOrientationMinMargin { get; set; } = 0.10f;
    /// <summary>
    /// Orientation margin used for YuNet verdicts. Default 0.02.
    /// </summary>
    public float YuNetFaceOrientationMinMargin { get; set; } = 0.02f;
    /// <summary>
    /// Strong-confidence threshold for orientation verdicts. Default 0.7.
    /// </summary>
    public float FaceOrientationStrongConfidence { get; set; } = 0.7f;
    /// <summary>
    /// Strong-confidence threshold for YuNet orientation verdicts. Default 0.8.
    /// </summary>
    public float YuNetFaceOrientationStrongConfidence { get; set; } = 0.8f;
    /// <summary>
    /// When true, arbitrate a face-orientation verdict against an OpenCV Haar cascade read.
    /// </summary>
    public bool FaceOrientationHaarArbitrationEnabled { get; set; } = true;
}
