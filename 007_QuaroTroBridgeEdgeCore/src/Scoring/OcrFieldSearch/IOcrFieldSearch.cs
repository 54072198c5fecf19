using System.Globalization;
using System.Drawing;
using System.Text.RegularExpressions;
using QuaroTro.Bridge.Edge.Core.Ocr.Layout;

namespace QuaroTro.Bridge.Edge.Core.Scoring.OcrFieldSearch;

/// <summary>
/// Searches OCR words for an expected field value and returns null when nothing matches. Each
/// method defaults fieldCode to its own field.
/// </summary>
public interface IOcrFieldSearch
{
    /// <summary>
    /// Only FindName leaves fieldCode as Unknown by default.
    /// </summary>
    OcrSearchHit? FindName(string target, IReadOnlyList<Ocr.OcrWord> words, int confidenceFloor, double similarityThreshold, AamvaLayout layout = AamvaLayout.Unknown, Size? imageSize = null, AamvaFieldCode fieldCode = AamvaFieldCode.Unknown);
    OcrSearchHit? FindCity(string target, IReadOnlyList<Ocr.OcrWord> words, int confidenceFloor, double similarityThreshold, AamvaLayout layout = AamvaLayout.Unknown, Size? imageSize = null, AamvaFieldCode fieldCode = AamvaFieldCode.City);
    OcrSearchHit? FindZip(string target, IReadOnlyList<Ocr.OcrWord> words, int confidenceFloor, double similarityThreshold, AamvaLayout layout = AamvaLayout.Unknown, Size? imageSize = null, AamvaFieldCode fieldCode = AamvaFieldCode.PostalCode);
    OcrSearchHit? FindIdNumber(string target, IReadOnlyList<Ocr.OcrWord> words, int confidenceFloor, double similarityThreshold, AamvaLayout layout = AamvaLayout.Unknown, Size? imageSize = null, AamvaFieldCode fieldCode = AamvaFieldCode.IdNumber);
    /// <summary>
    /// Dates and sex take no similarity threshold, and the target date may be null.
    /// </summary>
    OcrSearchHit? FindDate(DateOnly? target, IReadOnlyList<Ocr.OcrWord> words, int confidenceFloor, AamvaLayout layout = AamvaLayout.Unknown, Size? imageSize = null, AamvaFieldCode fieldCode = AamvaFieldCode.DateOfBirth);
    OcrSearchHit? FindSex(string target, IReadOnlyList<Ocr.OcrWord> words, int confidenceFloor, AamvaLayout layout = AamvaLayout.Unknown, Size? imageSize = null, AamvaFieldCode fieldCode = AamvaFieldCode.Sex);
}
