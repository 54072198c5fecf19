// Stand-in for Emgu.CV's Emgu.CV.Structure types the core library uses (MCvScalar, RotatedRect),
// kept as plain values and handed on to OpenCvSharp.
using System.Drawing;

namespace Emgu.CV.Structure
{
    public struct MCvScalar
    {
        public double V0, V1, V2, V3;

        public MCvScalar(double v0, double v1 = 0, double v2 = 0, double v3 = 0)
        {
            V0 = v0; V1 = v1; V2 = v2; V3 = v3;
        }

        internal OpenCvSharp.Scalar ToScalar() => new OpenCvSharp.Scalar(V0, V1, V2, V3);
    }

    public struct RotatedRect
    {
        private readonly OpenCvSharp.RotatedRect _inner;

        internal RotatedRect(OpenCvSharp.RotatedRect inner) => _inner = inner;

        public SizeF Size => new SizeF(_inner.Size.Width, _inner.Size.Height);

        /// <summary>The axis-aligned rectangle that holds the four corners.</summary>
        public RectangleF MinAreaRect()
        {
            var pts = _inner.Points();
            float left = float.MaxValue, top = float.MaxValue, right = float.MinValue, bottom = float.MinValue;
            foreach (var p in pts)
            {
                if (p.X < left) left = p.X;
                if (p.Y < top) top = p.Y;
                if (p.X > right) right = p.X;
                if (p.Y > bottom) bottom = p.Y;
            }
            return RectangleF.FromLTRB(left, top, right, bottom);
        }
    }
}
