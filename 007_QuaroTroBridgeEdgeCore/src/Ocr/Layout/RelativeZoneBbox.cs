using System.Drawing;

namespace QuaroTro.Bridge.Edge.Core.Ocr.Layout;

/// <summary>
/// Fractional (0-1, resolution-independent) region within a card raster.
/// </summary>
public readonly record struct RelativeZoneBbox(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// Whether <paramref name="box"/>'s centre falls inside this fractional
    /// region of a card laid out at <paramref name="imageSize"/>.
    /// </summary>
    public bool ContainsCenter(OcrRect box, Size imageSize)
    {
        // A zero or negative size would divide by zero, so no box counts as inside.
        if (imageSize.Width <= 0 || imageSize.Height <= 0) return false;

        // Centre in fractions of the image, e.g. X=100, W=50 on a 500-wide image gives 0.25.
        double centerX = (box.X + (box.W / 2.0)) / imageSize.Width;
        double centerY = (box.Y + (box.H / 2.0)) / imageSize.Height;
        // Edges are inclusive, so a centre exactly on the zone border counts as inside.
        return centerX >= X && centerX <= X + Width && centerY >= Y && centerY <= Y + Height;
    }
}
