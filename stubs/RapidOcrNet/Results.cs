// Stand-in for RapidOcrNet's options and result types: the members the core library reads and sets.
using SkiaSharp;

namespace RapidOcrNet
{
    public sealed record RapidOcrOptions
    {
        public static RapidOcrOptions Default { get; } = new();

        /// <summary>When false, text blocks carry no words.</summary>
        public bool ReturnWordBox { get; init; }

        /// <summary>Text-angle classification; libtesseract finds the orientation of lines itself.</summary>
        public bool DoAngle { get; init; }

        /// <summary>Lines that score below this (0..1) are dropped.</summary>
        public float TextScore { get; init; } = 0.5f;

        /// <summary>Longest side the detector works at; libtesseract reads the image at its own size.</summary>
        public int ImgResize { get; init; } = 1024;
    }

    public sealed class OcrResult
    {
        /// <summary>The text lines, one per block, joined by line breaks.</summary>
        public string StrRes { get; set; }

        public TextBlock[] TextBlocks { get; set; }
    }

    /// <summary>One text line.</summary>
    public sealed class TextBlock
    {
        public WordBox[] WordResults { get; set; }
    }

    public sealed class WordBox
    {
        public string Text { get; set; }

        /// <summary>Recognition score from 0 to 1.</summary>
        public float Score { get; set; }

        /// <summary>The four corners, clockwise from the top left.</summary>
        public SKPointI[] BoxPoints { get; set; }
    }
}
