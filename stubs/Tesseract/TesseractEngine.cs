// Stand-in for the Tesseract .NET wrapper's TesseractEngine: one libtesseract instance, read from a
// tessdata folder that holds <language>.traineddata.
using System;

namespace Tesseract
{
    public class TesseractEngine : IDisposable
    {
        private IntPtr _handle;

        public TesseractEngine(string datapath, string language, EngineMode engineMode)
        {
            _handle = Native.TessBaseAPICreate();
            if (Native.TessBaseAPIInit2(_handle, datapath, language, (int)engineMode) != 0)
            {
                Dispose();
                throw new InvalidOperationException(
                    $"Tesseract could not load language '{language}' from '{datapath}'.");
            }
        }

        public bool SetVariable(string name, string value) => Native.TessBaseAPISetVariable(_handle, name, value) != 0;

        /// <summary>Reads the image with the engine's default page segmentation, <see cref="PageSegMode.Auto"/>.</summary>
        public Page Process(Pix image) => Process(image, PageSegMode.Auto);

        /// <summary>Sets the image up for reading; the text is recognised when the page is first asked for it.</summary>
        public Page Process(Pix image, PageSegMode pageSegMode)
        {
            Native.TessBaseAPISetPageSegMode(_handle, (int)pageSegMode);
            Native.TessBaseAPISetImage2(_handle, image.Handle);
            return new Page(_handle);
        }

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                Native.TessBaseAPIDelete(_handle);
                _handle = IntPtr.Zero;
            }
        }
    }
}
