// Stand-in for RapidOcrNet's RapidOcr engine. The real engine runs PaddleOCR's ONNX models, which have
// no .NET Framework build; this one checks that the model files it is given are there, then hands
// detection and recognition to the system libtesseract (through the Tesseract stand-in), with the
// English data of the system's default tessdata folder. Each text line becomes a TextBlock, each word
// a WordBox with its 0..1 score and its four corners.
using System;
using System.Collections.Generic;
using System.IO;
using SkiaSharp;
using Tesseract;

namespace RapidOcrNet
{
    public sealed class RapidOcr : IDisposable
    {
        private TesseractEngine _engine;

        public void InitModels(string detPath, string clsPath, string recPath, string keysPath, int numThread)
        {
            foreach (var path in new[] { detPath, clsPath, recPath, keysPath })
            {
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException("OCR model file not found", path);
                }
            }

            _engine?.Dispose();
            _engine = new TesseractEngine(null, "eng", EngineMode.Default);
        }

        public OcrResult Detect(SKBitmap image, RapidOcrOptions options)
        {
            if (_engine is null)
            {
                throw new InvalidOperationException("InitModels has not been called.");
            }

            using var png = SKImage.FromBitmap(image).Encode(SKEncodedImageFormat.Png, 100);
            using var pix = Pix.LoadFromMemory(png.ToArray());
            using var page = _engine.Process(pix, PageSegMode.Auto);

            // Walks the words in reading order; a word that begins a text line opens a new block when
            // the line's score reaches options.TextScore.
            var lines = new List<string>();
            var blocks = new List<List<WordBox>>();
            using var iterator = page.GetIterator();
            if (iterator is not null)
            {
                iterator.Begin();
                var keep = false;
                do
                {
                    if (iterator.IsAtBeginningOf(PageIteratorLevel.TextLine))
                    {
                        var line = iterator.GetText(PageIteratorLevel.TextLine)?.Trim();
                        keep = !string.IsNullOrEmpty(line) && iterator.GetConfidence(PageIteratorLevel.TextLine) / 100f >= options.TextScore;
                        if (keep)
                        {
                            lines.Add(line);
                            blocks.Add(new List<WordBox>());
                        }
                    }

                    var text = iterator.GetText(PageIteratorLevel.Word);
                    if (keep && options.ReturnWordBox && !string.IsNullOrWhiteSpace(text)
                        && iterator.TryGetBoundingBox(PageIteratorLevel.Word, out var box))
                    {
                        blocks[blocks.Count - 1].Add(new WordBox
                        {
                            Text = text.Trim(),
                            Score = iterator.GetConfidence(PageIteratorLevel.Word) / 100f,
                            BoxPoints = new[]
                            {
                                new SKPointI(box.X1, box.Y1), new SKPointI(box.X2, box.Y1),
                                new SKPointI(box.X2, box.Y2), new SKPointI(box.X1, box.Y2),
                            },
                        });
                    }
                }
                while (iterator.Next(PageIteratorLevel.Word));
            }

            return new OcrResult
            {
                TextBlocks = blocks.ConvertAll(words => new TextBlock { WordResults = words.ToArray() }).ToArray(),
                StrRes = string.Join("\n", lines),
            };
        }

        public void Dispose()
        {
            _engine?.Dispose();
            _engine = null;
        }
    }
}
