// Stand-in for Emgu.CV's Emgu.CV.Util vectors the core library uses: managed lists that the
// CvInvoke stand-in fills from OpenCvSharp results.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Emgu.CV.Util
{
    public class VectorOfByte : IDisposable
    {
        internal byte[] Data = Array.Empty<byte>();

        public byte[] ToArray() => (byte[])Data.Clone();

        public void Dispose() => Data = Array.Empty<byte>();
    }

    public class VectorOfPoint : IDisposable
    {
        internal readonly OpenCvSharp.Point[] Points;

        internal VectorOfPoint(OpenCvSharp.Point[] points) => Points = points;

        public int Size => Points.Length;

        public void Dispose()
        {
        }
    }

    public class VectorOfPointF : IDisposable
    {
        internal readonly List<PointF> Items = new();

        public int Size => Items.Count;

        public PointF this[int index] => Items[index];

        public void Dispose() => Items.Clear();
    }

    public class VectorOfVectorOfPoint : IDisposable
    {
        internal OpenCvSharp.Point[][] Contours = Array.Empty<OpenCvSharp.Point[]>();

        public int Size => Contours.Length;

        public VectorOfPoint this[int index] => new VectorOfPoint(Contours[index]);

        public void Dispose() => Contours = Array.Empty<OpenCvSharp.Point[]>();
    }

    /// <summary>
    /// A list of matrices. Matrices handed to the constructor stay their owner's; those that
    /// <see cref="CvInvoke.Split"/> puts here are disposed with the vector.
    /// </summary>
    public class VectorOfMat : IDisposable
    {
        internal readonly List<Mat> Items = new();
        private bool _owns;

        public VectorOfMat()
        {
        }

        public VectorOfMat(params Mat[] mats) => Items.AddRange(mats);

        public Mat this[int index] => Items[index];

        internal void Fill(OpenCvSharp.Mat[] mats)
        {
            Dispose();
            foreach (var m in mats)
            {
                Items.Add(new Mat(m));
            }
            _owns = true;
        }

        internal OpenCvSharp.Mat[] ToInner() => Items.ConvertAll(m => m.Inner).ToArray();

        public void Dispose()
        {
            if (_owns)
            {
                Items.ForEach(m => m.Dispose());
            }
            Items.Clear();
            _owns = false;
        }
    }
}
