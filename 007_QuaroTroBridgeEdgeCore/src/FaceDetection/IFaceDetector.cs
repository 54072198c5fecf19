using System.Diagnostics;
using System.Drawing;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Dnn;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.FaceDetection;

/// <summary>
/// GetModelStatus is synchronous and takes no request, unlike DetectAsync.
/// </summary>
public interface IFaceDetector
{
    Task<FaceDetectionResult> DetectAsync(FaceCropRequest request, CancellationToken ct);
    FaceModelStatus GetModelStatus();
}
