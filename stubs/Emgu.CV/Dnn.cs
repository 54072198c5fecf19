// Stand-in for Emgu.CV's Emgu.CV.Dnn: reading a Caffe network and running it, handed on to
// OpenCvSharp's dnn module.
using System;
using System.Drawing;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV.Dnn
{
    public enum Backend { OpenCV = 3 }

    public enum Target { Cpu = 0 }

    public static class DnnInvoke
    {
        static DnnInvoke() => NativeLoader.EnsureLoaded();

        public static Net ReadNetFromCaffe(string prototxt, string caffeModel) =>
            new(OpenCvSharp.Dnn.CvDnn.ReadNetFromCaffe(prototxt, caffeModel)
                ?? throw new ArgumentException("The Caffe network could not be read: " + caffeModel));

        /// <summary>Makes a 4-D NCHW blob; OpenCvSharp's blobs are always 32-bit float, the one depth asked for.</summary>
        public static Mat BlobFromImage(
            Mat image, double scaleFactor, Size size, MCvScalar mean, bool swapRB, bool crop, DepthType ddepth) =>
            new(OpenCvSharp.Dnn.CvDnn.BlobFromImage(
                image.Inner, scaleFactor, new OpenCvSharp.Size(size.Width, size.Height), mean.ToScalar(), swapRB, crop));
    }

    public class Net : IDisposable
    {
        private readonly OpenCvSharp.Dnn.Net _inner;

        internal Net(OpenCvSharp.Dnn.Net inner) => _inner = inner;

        public void SetInput(Mat blob, string name, double scaleFactor)
        {
            if (scaleFactor == 1.0)
            {
                _inner.SetInput(blob.Inner, name);
                return;
            }

            using var scaled = blob.Inner * scaleFactor;
            using var input = scaled.ToMat();
            _inner.SetInput(input, name);
        }

        public Mat Forward(string outputName) => new(_inner.Forward(string.IsNullOrEmpty(outputName) ? null : outputName));

        public void SetPreferableBackend(Backend value) => _inner.SetPreferableBackend((OpenCvSharp.Dnn.Backend)value);

        public void SetPreferableTarget(Target value) => _inner.SetPreferableTarget((OpenCvSharp.Dnn.Target)value);

        public void Dispose() => _inner.Dispose();
    }
}
