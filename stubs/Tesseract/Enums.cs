// Part of the stand-in for the Tesseract .NET wrapper: its enums, with libtesseract's values.
namespace Tesseract
{
    public enum EngineMode { Default = 3 }

    /// <summary>Page segmentation modes; 007 parses one from its settings by name.</summary>
    public enum PageSegMode
    {
        OsdOnly = 0,
        AutoOsd = 1,
        AutoOnly = 2,
        Auto = 3,
        SingleColumn = 4,
        SingleBlockVertText = 5,
        SingleBlock = 6,
        SingleLine = 7,
        SingleWord = 8,
        CircleWord = 9,
        SingleChar = 10,
        SparseText = 11,
        SparseTextOsd = 12,
        RawLine = 13,
    }

    public enum PageIteratorLevel { Block = 0, Para = 1, TextLine = 2, Word = 3, Symbol = 4 }
}
