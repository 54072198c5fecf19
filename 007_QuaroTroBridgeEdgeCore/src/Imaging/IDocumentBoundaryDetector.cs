using System;
using System.Collections.Generic;
using System.Drawing;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Imaging;

/// <summary>
/// Both methods take encoded image bytes; Crop takes floating-point bounds.
/// </summary>
public interface IDocumentBoundaryDetector
{
    DocumentBoundaryResult Detect(byte[] jpeg, DocumentBoundaryOptions options);
    byte[] Crop(byte[] jpeg, RectangleF bounds);
}
