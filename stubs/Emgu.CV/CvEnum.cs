// Stand-in for Emgu.CV's Emgu.CV.CvEnum enums: only the members the core library uses,
// with OpenCV's own numeric values so they hand on to OpenCvSharp by a plain cast.
namespace Emgu.CV.CvEnum
{
    public enum ImreadModes { Unchanged = -1, Grayscale = 0, Color = 1, AnyColor = 4 }

    public enum ImwriteFlags { JpegQuality = 1 }

    public enum RotateFlags { Rotate90Clockwise = 0, Rotate180 = 1, Rotate90CounterClockwise = 2 }

    public enum ColorConversion { Bgr2Gray = 6, Gray2Bgr = 8, Bgr2YCrCb = 36, Bgr2Lab = 44, Lab2Bgr = 56 }

    public enum Inter { Cubic = 2, Area = 3 }

    [System.Flags]
    public enum ThresholdType { Binary = 0, Otsu = 8 }

    public enum DepthType { Cv8U = 0, Cv16S = 3, Cv32F = 5, Cv64F = 6 }

    public enum MorphOp { Close = 3 }

    public enum MorphShapes { Rectangle = 0 }

    public enum RetrType { External = 0 }

    public enum ChainApproxMethod { ChainApproxSimple = 2 }

    public enum BorderType { Constant = 0 }

    public enum ReduceDimension { SingleCol = 1 }

    public enum ReduceType { ReduceSum = 0 }
}
