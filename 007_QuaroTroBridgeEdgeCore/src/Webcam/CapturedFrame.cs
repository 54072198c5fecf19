using System.Drawing;

namespace QuaroTro.Bridge.Edge.Core.Webcam;

/// <summary>
/// Event args carrying a captured frame <see cref="Bitmap"/>.
/// </summary>
public sealed class CapturedFrame : EventArgs
{
    /// <summary>
    /// The bitmap is passed through as it is, with no copy made here.
    /// </summary>
    public CapturedFrame(Bitmap frame)
    {
        Frame = frame;
    }

    public Bitmap Frame { get; }
}
