// Stand-in for the Tesseract .NET wrapper's Page, ResultIterator and Rect: the recognised text of one
// image, and a walk over its paragraphs, lines and words with their confidences and boxes.
using System;

namespace Tesseract
{
    public class Page : IDisposable
    {
        private readonly IntPtr _api;
        private bool _recognised;

        internal Page(IntPtr api) => _api = api;

        private void Recognise()
        {
            if (!_recognised)
            {
                if (Native.TessBaseAPIRecognize(_api, IntPtr.Zero) != 0)
                {
                    throw new InvalidOperationException("Tesseract failed to recognise the image.");
                }
                _recognised = true;
            }
        }

        public string GetText()
        {
            Recognise();
            return Native.TakeText(Native.TessBaseAPIGetUTF8Text(_api));
        }

        /// <summary>An iterator over the results; null when nothing was recognised.</summary>
        public ResultIterator GetIterator()
        {
            Recognise();
            var iterator = Native.TessBaseAPIGetIterator(_api);
            return iterator == IntPtr.Zero ? null : new ResultIterator(iterator);
        }

        public void Dispose() => Native.TessBaseAPIClear(_api);
    }

    public class ResultIterator : IDisposable
    {
        private IntPtr _handle;
        private readonly IntPtr _page;

        internal ResultIterator(IntPtr handle)
        {
            _handle = handle;
            _page = Native.TessResultIteratorGetPageIterator(handle);
        }

        public void Begin() => Native.TessPageIteratorBegin(_page);

        public bool Next(PageIteratorLevel level) => Native.TessResultIteratorNext(_handle, (int)level) != 0;

        public bool IsAtBeginningOf(PageIteratorLevel level) => Native.TessPageIteratorIsAtBeginningOf(_page, (int)level) != 0;

        public string GetText(PageIteratorLevel level) => Native.TakeText(Native.TessResultIteratorGetUTF8Text(_handle, (int)level));

        /// <summary>Confidence from 0 to 100.</summary>
        public float GetConfidence(PageIteratorLevel level) => Native.TessResultIteratorConfidence(_handle, (int)level);

        public bool TryGetBoundingBox(PageIteratorLevel level, out Rect bounds)
        {
            var found = Native.TessPageIteratorBoundingBox(_page, (int)level, out var left, out var top, out var right, out var bottom) != 0;
            bounds = found ? new Rect(left, top, right, bottom) : default;
            return found;
        }

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                Native.TessResultIteratorDelete(_handle);
                _handle = IntPtr.Zero;
            }
        }
    }

    /// <summary>A box given by its left-top (X1, Y1) and right-bottom (X2, Y2) corners, in pixels.</summary>
    public readonly struct Rect
    {
        public Rect(int x1, int y1, int x2, int y2)
        {
            X1 = x1; Y1 = y1; X2 = x2; Y2 = y2;
        }

        public int X1 { get; }

        public int Y1 { get; }

        public int X2 { get; }

        public int Y2 { get; }
    }
}
