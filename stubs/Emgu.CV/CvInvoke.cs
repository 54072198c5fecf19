// Stand-in for Emgu.CV's CvInvoke: the OpenCV functions the core library calls, each handed on to
// OpenCvSharp's Cv2 with the same arguments.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;

namespace Emgu.CV
{
    public static class CvInvoke
    {
        private static OpenCvSharp.Size Cv(Size s) => new(s.Width, s.Height);

        private static OpenCvSharp.Point Cv(Point p) => new(p.X, p.Y);

        /// <summary>Decodes an encoded image into <paramref name="dst"/>; an undecodable buffer leaves it empty.</summary>
        public static void Imdecode(byte[] buf, ImreadModes loadType, Mat dst)
        {
            using var decoded = OpenCvSharp.Cv2.ImDecode(buf, (OpenCvSharp.ImreadModes)loadType);
            decoded.CopyTo(dst.Inner);
        }

        public static bool Imencode(string ext, Mat image, VectorOfByte buf, params KeyValuePair<ImwriteFlags, int>[] parameters)
        {
            var prms = parameters.SelectMany(p => new[] { (int)p.Key, p.Value }).ToArray();
            var ok = OpenCvSharp.Cv2.ImEncode(ext, image.Inner, out var bytes, prms);
            buf.Data = bytes ?? new byte[0];
            return ok;
        }

        public static void Rotate(Mat src, Mat dst, RotateFlags rotateCode) =>
            OpenCvSharp.Cv2.Rotate(src.Inner, dst.Inner, (OpenCvSharp.RotateFlags)rotateCode);

        public static void CvtColor(Mat src, Mat dst, ColorConversion code, int dstCn = 0) =>
            OpenCvSharp.Cv2.CvtColor(src.Inner, dst.Inner, (OpenCvSharp.ColorConversionCodes)code, dstCn);

        public static void Resize(Mat src, Mat dst, Size dsize, double fx, double fy, Inter interpolation) =>
            OpenCvSharp.Cv2.Resize(src.Inner, dst.Inner, Cv(dsize), fx, fy, (OpenCvSharp.InterpolationFlags)interpolation);

        public static void CLAHE(Mat src, double clipLimit, Size tileGridSize, Mat dst)
        {
            using var clahe = OpenCvSharp.Cv2.CreateCLAHE(clipLimit, Cv(tileGridSize));
            clahe.Apply(src.Inner, dst.Inner);
        }

        public static double Threshold(Mat src, Mat dst, double threshold, double maxValue, ThresholdType thresholdType) =>
            OpenCvSharp.Cv2.Threshold(src.Inner, dst.Inner, threshold, maxValue, (OpenCvSharp.ThresholdTypes)thresholdType);

        public static void MeanStdDev(Mat src, Mat mean, Mat stdDev, Mat mask = null) =>
            OpenCvSharp.Cv2.MeanStdDev(src.Inner, mean.Inner, stdDev.Inner, mask?.Inner);

        public static void Canny(Mat image, Mat edges, double threshold1, double threshold2) =>
            OpenCvSharp.Cv2.Canny(image.Inner, edges.Inner, threshold1, threshold2);

        public static void Split(Mat src, VectorOfMat mv) => mv.Fill(OpenCvSharp.Cv2.Split(src.Inner));

        public static void Merge(VectorOfMat mv, Mat dst) => OpenCvSharp.Cv2.Merge(mv.ToInner(), dst.Inner);

        public static void Reduce(Mat src, Mat dst, ReduceDimension dim, ReduceType type, DepthType dtype) =>
            OpenCvSharp.Cv2.Reduce(src.Inner, dst.Inner, (OpenCvSharp.ReduceDimension)dim, (OpenCvSharp.ReduceTypes)type, (int)dtype);

        public static void MorphologyEx(
            Mat src, Mat dst, MorphOp operation, Mat kernel, Point anchor, int iterations, BorderType borderType, MCvScalar borderValue) =>
            OpenCvSharp.Cv2.MorphologyEx(
                src.Inner, dst.Inner, (OpenCvSharp.MorphTypes)operation, kernel.Inner, Cv(anchor), iterations, (OpenCvSharp.BorderTypes)borderType, borderValue.ToScalar());

        public static Mat GetStructuringElement(MorphShapes shape, Size ksize, Point anchor) =>
            new(OpenCvSharp.Cv2.GetStructuringElement((OpenCvSharp.MorphShapes)shape, Cv(ksize), Cv(anchor)));

        public static Structure.RotatedRect MinAreaRect(VectorOfPoint points) => new(OpenCvSharp.Cv2.MinAreaRect(points.Points));

        public static double ContourArea(VectorOfPoint contour, bool oriented = false) => OpenCvSharp.Cv2.ContourArea(contour.Points, oriented);

        public static void Laplacian(Mat src, Mat dst, DepthType ddepth, int ksize) =>
            OpenCvSharp.Cv2.Laplacian(src.Inner, dst.Inner, OpenCvSharp.MatType.MakeType((int)ddepth, 1), ksize);

        public static void InRange(Mat src, ScalarArray lower, ScalarArray upper, Mat dst) =>
            OpenCvSharp.Cv2.InRange(src.Inner, lower.Value.ToScalar(), upper.Value.ToScalar(), dst.Inner);

        /// <summary>Standard Hough transform; each line is stored as (rho, theta).</summary>
        public static void HoughLines(Mat image, VectorOfPointF lines, double rho, double theta, int threshold)
        {
            lines.Items.Clear();
            foreach (var line in OpenCvSharp.Cv2.HoughLines(image.Inner, rho, theta, threshold))
            {
                lines.Items.Add(new PointF(line.Rho, line.Theta));
            }
        }

        public static void GaussianBlur(Mat src, Mat dst, Size ksize, double sigmaX) =>
            OpenCvSharp.Cv2.GaussianBlur(src.Inner, dst.Inner, Cv(ksize), sigmaX);

        /// <summary>Finds the contours of a binary image; the hierarchy is not kept.</summary>
        public static void FindContours(Mat image, VectorOfVectorOfPoint contours, Mat hierarchy, RetrType mode, ChainApproxMethod method)
        {
            // The hierarchy argument is never written in this stub, unlike Emgu.CV, which fills it
            // with the contour hierarchy.
            OpenCvSharp.Cv2.FindContours(image.Inner, out var points, out _, (OpenCvSharp.RetrievalModes)mode, (OpenCvSharp.ContourApproximationModes)method);
            contours.Contours = points;
        }

        public static void EqualizeHist(Mat src, Mat dst) => OpenCvSharp.Cv2.EqualizeHist(src.Inner, dst.Inner);

        public static int CountNonZero(Mat arr) => OpenCvSharp.Cv2.CountNonZero(arr.Inner);

        public static void ConvertScaleAbs(Mat src, Mat dst, double alpha, double beta) =>
            OpenCvSharp.Cv2.ConvertScaleAbs(src.Inner, dst.Inner, alpha, beta);

        public static void Blur(Mat src, Mat dst, Size ksize, Point anchor) =>
            OpenCvSharp.Cv2.Blur(src.Inner, dst.Inner, Cv(ksize), Cv(anchor));
    }
}
