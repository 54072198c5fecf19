// Stand-in for Emgu.CV's Mat: the members the core library calls, each handed on to an OpenCvSharp Mat.
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Emgu.CV
{
    public class Mat : IDisposable
    {
        internal readonly OpenCvSharp.Mat Inner;

        static Mat() => NativeLoader.EnsureLoaded();

        public Mat() => Inner = new OpenCvSharp.Mat();

        /// <summary>A view of <paramref name="mat"/>'s region; it shares the pixels.</summary>
        public Mat(Mat mat, Rectangle roi) =>
            Inner = new OpenCvSharp.Mat(mat.Inner, new OpenCvSharp.Rect(roi.X, roi.Y, roi.Width, roi.Height));

        internal Mat(OpenCvSharp.Mat inner) => Inner = inner;

        public int Rows => Inner.Rows;

        public int Cols => Inner.Cols;

        public Size Size => new Size(Inner.Cols, Inner.Rows);

        public bool IsEmpty => Inner.Empty();

        public int NumberOfChannels => Inner.Channels();

        public Mat Clone() => new Mat(Inner.Clone());

        public void CopyTo(Mat destination) => Inner.CopyTo(destination.Inner);

        /// <summary>Copies the pixel data, in order, into <paramref name="data"/> (as much as fits).</summary>
        public void CopyTo<T>(T[] data) where T : struct
        {
            var bytes = RawBytes();
            Buffer.BlockCopy(bytes, 0, data, 0, Math.Min(bytes.Length, data.Length * Marshal.SizeOf(typeof(T))));
        }

        /// <summary>
        /// The data as an array of the element type, one rank per dimension (rows and columns of a 2-D
        /// matrix) plus one for the channels when there is more than one; null for an empty matrix.
        /// </summary>
        public Array GetData(bool copy = true)
        {
            if (Inner.Empty())
            {
                return null;
            }

            var dims = Inner.Dims;
            var channels = Inner.Channels();
            var lengths = new int[dims + (channels > 1 ? 1 : 0)];
            for (var i = 0; i < dims; i++)
            {
                lengths[i] = Inner.Size(i);
            }
            if (channels > 1)
            {
                lengths[dims] = channels;
            }

            var type = Inner.Depth() switch
            {
                0 => typeof(byte),
                1 => typeof(sbyte),
                2 => typeof(ushort),
                3 => typeof(short),
                4 => typeof(int),
                5 => typeof(float),
                _ => typeof(double),
            };
            var result = Array.CreateInstance(type, lengths);
            var bytes = RawBytes();
            Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);
            return result;
        }

        private byte[] RawBytes()
        {
            using var continuous = Inner.IsContinuous() ? null : Inner.Clone();
            var source = continuous ?? Inner;
            var bytes = new byte[(long)source.Total() * source.ElemSize()];
            if (bytes.Length > 0)
            {
                Marshal.Copy(source.Data, bytes, 0, bytes.Length);
            }
            return bytes;
        }

        public void Dispose() => Inner.Dispose();
    }
}
