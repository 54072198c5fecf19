using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Imaging;

public interface IImageNormalizer
{
    /// <summary>
    /// The signature allows null in and null out.
    /// </summary>
    byte[]? Rotate(byte[]? imageBytes, RotateFlipType rotation);
}
