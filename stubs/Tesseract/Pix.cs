// Stand-in for the Tesseract .NET wrapper's Pix: a leptonica image decoded from an encoded buffer
// (JPEG, PNG, TIFF, BMP, PNM, ...).
using System;

namespace Tesseract
{
    public class Pix : IDisposable
    {
        internal IntPtr Handle;

        private Pix(IntPtr handle) => Handle = handle;

        public static Pix LoadFromMemory(byte[] bytes)
        {
            var handle = Native.pixReadMem(bytes, (UIntPtr)bytes.Length);
            if (handle == IntPtr.Zero)
            {
                throw new ArgumentException("The image could not be decoded.", nameof(bytes));
            }
            return new Pix(handle);
        }

        public int Width => Native.pixGetWidth(Handle);

        public int Height => Native.pixGetHeight(Handle);

        public void Dispose()
        {
            if (Handle != IntPtr.Zero)
            {
                Native.pixDestroy(ref Handle);
            }
        }
    }
}
