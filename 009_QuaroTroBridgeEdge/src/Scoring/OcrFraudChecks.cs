using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Ocr;
using QuaroTro.Bridge.Edge.Core.Ocr.Layout;
using QuaroTro.Bridge.Edge.Core.Scoring.OcrFieldSearch;

namespace QuaroTro.Bridge.Edge.Core.Scoring;

// Fraud checks that compare what the barcode says with what is printed on the card (the OCR of
// the winning image). Each is not applicable without a barcode or without OCR words.

/// <summary>
/// Field-by-field comparison of the barcode with the printed card: a barcode value that the OCR
/// cannot find on the card counts against it. The comparison is handed to the scoring engine for
/// telemetry and shown in the scan analysis console.
/// </summary>
public sealed class FieldComparerFraudCheck : IFraudCheck
{
    private const float MaxScore = 60f;
    private readonly IOcrFieldSearch _search;

    public FieldComparerFraudCheck(IOcrFieldSearch search) => _search = search;

    public string Name => "FieldComparer";

    public Task<FraudCheckResult> EvaluateAsync(FraudCheckContext context, CancellationToken ct)
    {
        var barcode = context.BarcodeData;
        var words = context.BestOcr?.Words;
        if (barcode is null || words is null || words.Count == 0)
        {
            return Task.FromResult(FraudCheckResult.NotApplicable);
        }

        var fields = new List<FieldMatch>();
        void Compare(string name, int tier, string? value, Func<OcrSearchHit?> find)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            var hit = find();
            fields.Add(new FieldMatch(name, tier, hit is null ? FieldMatchVerdict.Missing : FieldMatchVerdict.Match,
                hit is null ? "not found in the printed text" : null, value, hit?.NormalizedText));
        }

        Compare("LastName", 1, barcode.LastName, () => _search.FindName(barcode.LastName!, words, 0, 0.65));
        Compare("FirstName", 1, barcode.FirstName, () => _search.FindName(barcode.FirstName!, words, 0, 0.65));
        Compare("DateOfBirth", 1, barcode.DateOfBirth?.ToString("yyyy-MM-dd"), () => _search.FindDate(barcode.DateOfBirth, words, 0));
        Compare("IdNumber", 1, barcode.IdNumber, () => _search.FindIdNumber(barcode.IdNumber!, words, 0, 0.85));
        Compare("ExpirationDate", 2, barcode.ExpirationDate?.ToString("yyyy-MM-dd"), () => _search.FindDate(barcode.ExpirationDate, words, 0, fieldCode: AamvaFieldCode.Unknown));
        if (fields.Count == 0)
        {
            return Task.FromResult(FraudCheckResult.NotApplicable);
        }

        var matches = fields.Count(f => f.Verdict == FieldMatchVerdict.Match);
        var missing = fields.Count - matches;
        var comparison = new FieldComparisonResult(fields, matches, 0, 0, missing, false, Array.Empty<string>());
        context.FieldComparisonCapture?.Invoke(comparison);

        var detail = JsonSerializer.Serialize(new
        {
            fields = fields.Select(f => new
            {
                field = f.FieldName,
                tier = f.Tier.ToString(System.Globalization.CultureInfo.InvariantCulture),
                verdict = f.Verdict.ToString(),
                reason = f.Reason,
                barcode = f.BarcodeValue,
                ocr = f.OcrValue,
                mrz = f.MrzValue,
            }),
        });
        return Task.FromResult(new FraudCheckResult(MaxScore * missing / fields.Count, 1f, IsApplicable: true, DetailJson: detail));
    }
}

/// <summary>
/// How many of the five identity fields of the barcode the printed text shows (the OCR field
/// projection): a card whose print carries few of them scores higher.
/// </summary>
public sealed class OcrFieldSearchFraudCheck : IFraudCheck
{
    private const float MaxScore = 40f;

    public string Name => "OcrFieldSearch";

    public Task<FraudCheckResult> EvaluateAsync(FraudCheckContext context, CancellationToken ct)
    {
        var projection = context.OcrFields;
        if (context.BarcodeData is null || projection is null || string.IsNullOrWhiteSpace(context.BestOcr?.Text))
        {
            return Task.FromResult(FraudCheckResult.NotApplicable);
        }

        var found = projection.FieldsFound;
        var detail = JsonSerializer.Serialize(new { fieldsFound = found, fieldsExpected = 5 });
        return Task.FromResult(new FraudCheckResult(MaxScore * (5 - found) / 5, 0.5f, IsApplicable: true, DetailJson: detail));
    }
}

/// <summary>
/// The printed layout of a barcoded licence: when the OCR words cannot be placed on any known
/// licence layout although a barcode was read, the card scores as suspect.
/// </summary>
public sealed class OcrLayoutFraudCheck : IFraudCheck
{
    private const float UnknownLayoutScore = 30f;
    private readonly IOcrLayoutClassifier _classifier;

    public OcrLayoutFraudCheck(IOcrLayoutClassifier classifier) => _classifier = classifier;

    public string Name => "OcrLayout";

    public Task<FraudCheckResult> EvaluateAsync(FraudCheckContext context, CancellationToken ct)
    {
        var words = context.BestOcr?.Words;
        if (context.BarcodeData is null || words is null || words.Count == 0)
        {
            return Task.FromResult(FraudCheckResult.NotApplicable);
        }

        var layout = _classifier.Classify(words, context.Jurisdiction?.Code ?? string.Empty, hasBarcodeEvidence: true);
        var detail = JsonSerializer.Serialize(new { layout = layout.ToString() });
        return Task.FromResult(new FraudCheckResult(layout == AamvaLayout.Unknown ? UnknownLayoutScore : 0f, 0.5f, IsApplicable: true, DetailJson: detail));
    }
}
