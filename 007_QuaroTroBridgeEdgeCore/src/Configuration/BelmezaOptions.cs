namespace QuaroTro.Bridge.Edge.Core.Configuration;

public sealed class BelmezaOptions
{
    /// <summary>
    /// Binding section nested under Scanner; BelmezaOptionsValidator reports keys with this prefix.
    /// </summary>
    public const string SectionName = "Scanner:Belmeza";

    /// <summary>
    ///     Legacy setting, retained so existing configuration does not start failing on an unknown key.
    /// </summary>
    public bool BeepOnCapture { get; set; }
    /// <summary>
    /// Must not be blank; the validator rejects an empty or whitespace name.
    /// </summary>
    public string DeviceName { get; set; } = "A64";
    public string AviScanDirectory { get; set; } = string.Empty;
    /// <summary>
    /// Comma-separated list; each trimmed token must be "ir", matched case-insensitively.
    /// </summary>
    public string ExtCaptureType { get; set; } = "ir";
    /// <summary>
    /// Validator range [1000, 120000] ms.
    /// </summary>
    public int ScanTimeoutMs { get; set; } = 30000;
    public bool AutoScan { get; set; } = true;
    /// <summary>
    /// Validator range [200, 5000] ms.
    /// </summary>
    public int PaperPollIntervalMs { get; set; } = 500;

    /// <summary>
    ///     When true, a scan only works with a clean platen transition. After a document leaves or is
    ///     withdrawn, the loop stays disarmed until the worker has seen an empty-platen baseline again, so
    ///     a still-resting document is never scanned twice.
    /// </summary>
    public bool RequireClearPlatenBetweenScans { get; set; } = true;

    /// <summary>
    ///     How long a detected document may sit unscanned before the failure is escalated from
    ///     a transient internal retry to a user-facing flip request.
    /// </summary>
    public int FlipEscalationMs { get; set; } = 6000;

    /// <summary>
    ///     How many times a recognised document may fail to produce a usable frame in a row before the
    ///     station is put into an explicit not-ready state.
    /// </summary>
    public int MaxConsecutiveWorkerFaults { get; set; } = 5;

    /// <summary>
    ///     How long the reader stays out of service once the fault bound is reached.
    /// </summary>
    public int WorkerFaultCooldownSeconds { get; set; } = 60;

    /// <summary>
    ///     Deskew and crop the captured frame to the detected document quad before it is saved
    ///     or offered for OCR. The platen is much larger than an ID card, so the raw frame carries the
    ///     whole bed around the card.
    /// </summary>
    public bool CropToDocument { get; set; } = true;

    /// <summary>
    ///     Long-side over short-side ratios an ID card is accepted at. A quad is accepted if its ratio
    ///     falls within <see cref="CropAspectTolerance" /> of one of these.
    /// </summary>
    public double[] CropAspectRatios { get; set; } = { 1.585, 1.42 };

    /// <summary>
    ///     Tolerance either side of a <see cref="CropAspectRatios" /> value to accept.
    /// </summary>
    public double CropAspectTolerance { get; set; } = 0.08;

    /// <summary>
    ///     Smallest fraction of the frame the quad may cover, so a small object is not mistaken for a document.
    /// </summary>
    public double CropMinAreaFraction { get; set; } = 0.1;

    /// <summary>Largest fraction of the frame the quad may cover, for the same false-positive guard.</summary>
    public double CropMaxAreaFraction { get; set; } = 0.97;

    /// <summary>
    ///     Padding beyond the detected quad as a percentage of the output short side, so a document whose
    ///     edge grazes the quad boundary is never clipped.
    /// </summary>
    public double CropMarginPercent { get; set; } = 1.5;

    /// <summary>Minimum quad area as a fraction of its own bounding box, to reject loose shapes.</summary>
    public double CropMinRectangularity { get; set; } = 0.85;
}
