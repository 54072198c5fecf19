using System.Drawing;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Util;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Imaging;

public interface IMrzImagePreprocessor
{
    /// <summary>
    /// The result may be null; the rotation is chosen by the caller.
    /// </summary>
    byte[]? BuildCandidate(byte[] source, RotateFlipType rotation, bool cropBottomBand, float bottomBandFraction, int upscaleWidth);
}
