// Part of the stand-in for the Tesseract .NET wrapper: the libtesseract C API (capi.h) and the few
// leptonica functions it needs. Leptonica is reached through libtesseract, which links it, so the
// leptonica soname of the system does not matter.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Tesseract
{
    internal static class Native
    {
        private const string Lib = "libtesseract.so.5";

        [DllImport(Lib)] internal static extern IntPtr TessBaseAPICreate();
        [DllImport(Lib)] internal static extern void TessBaseAPIDelete(IntPtr handle);
        [DllImport(Lib)] internal static extern int TessBaseAPIInit2(IntPtr handle, string datapath, string language, int oem);
        [DllImport(Lib)] internal static extern int TessBaseAPISetVariable(IntPtr handle, string name, string value);
        [DllImport(Lib)] internal static extern void TessBaseAPISetPageSegMode(IntPtr handle, int mode);
        [DllImport(Lib)] internal static extern void TessBaseAPISetImage2(IntPtr handle, IntPtr pix);
        [DllImport(Lib)] internal static extern int TessBaseAPIRecognize(IntPtr handle, IntPtr monitor);
        [DllImport(Lib)] internal static extern IntPtr TessBaseAPIGetUTF8Text(IntPtr handle);
        [DllImport(Lib)] internal static extern IntPtr TessBaseAPIGetIterator(IntPtr handle);
        [DllImport(Lib)] internal static extern void TessBaseAPIClear(IntPtr handle);
        [DllImport(Lib)] internal static extern void TessDeleteText(IntPtr text);

        [DllImport(Lib)] internal static extern void TessResultIteratorDelete(IntPtr iterator);
        [DllImport(Lib)] internal static extern IntPtr TessResultIteratorGetPageIterator(IntPtr iterator);
        [DllImport(Lib)] internal static extern int TessResultIteratorNext(IntPtr iterator, int level);
        [DllImport(Lib)] internal static extern IntPtr TessResultIteratorGetUTF8Text(IntPtr iterator, int level);
        [DllImport(Lib)] internal static extern float TessResultIteratorConfidence(IntPtr iterator, int level);
        [DllImport(Lib)] internal static extern void TessPageIteratorBegin(IntPtr iterator);
        [DllImport(Lib)] internal static extern int TessPageIteratorIsAtBeginningOf(IntPtr iterator, int level);
        [DllImport(Lib)]
        internal static extern int TessPageIteratorBoundingBox(IntPtr iterator, int level, out int left, out int top, out int right, out int bottom);

        [DllImport(Lib)] internal static extern IntPtr pixReadMem(byte[] data, UIntPtr size);
        [DllImport(Lib)] internal static extern int pixGetWidth(IntPtr pix);
        [DllImport(Lib)] internal static extern int pixGetHeight(IntPtr pix);
        [DllImport(Lib)] internal static extern void pixDestroy(ref IntPtr pix);

        /// <summary>Reads a UTF-8 string that tesseract allocated, then frees it; null for a null pointer.</summary>
        internal static string TakeText(IntPtr text)
        {
            if (text == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                var length = 0;
                while (Marshal.ReadByte(text, length) != 0)
                {
                    length++;
                }
                var bytes = new byte[length];
                Marshal.Copy(text, bytes, 0, length);
                return Encoding.UTF8.GetString(bytes);
            }
            finally
            {
                TessDeleteText(text);
            }
        }
    }
}
