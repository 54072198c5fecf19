using System.Drawing;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Util;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Imaging;

public interface IOcrImagePreprocessor
{
    /// <summary>
    /// IsEnabled lets callers skip Prepare, whose result may also be null.
    /// </summary>
    bool IsEnabled { get; }
    byte[]? Prepare(byte[] source);
}
