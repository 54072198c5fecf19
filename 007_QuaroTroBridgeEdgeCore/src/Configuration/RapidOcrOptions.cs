namespace QuaroTro.Bridge.Edge.Core.Configuration;

public sealed class RapidOcrOptions
{
    /// <summary>
    /// Binding section for the RapidOCR engine.
    /// </summary>
    public const string SectionName = "RapidOcr";

    /// <summary>
    ///     Upper bound on the thread count the automatic setting resolves to.
    /// </summary>
    public const int AutoThreadCeiling = 4;

    /// <summary>
    ///     Master switch for the RapidOCR engine.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    ///     Directory containing the ONNX models and the character dictionary.
    /// </summary>
    public string ModelDirectory { get; set; } = string.Empty;

    /// <summary>
    ///     Native thread count. A value of zero or below resolves automatically, see
    ///     <see cref="ResolveNumThreads" />.
    /// </summary>
    public int NumThreads { get; set; }

    /// <summary>
    ///     Minimum recognition confidence for a returned text line.
    /// </summary>
    public float TextScoreThreshold { get; set; } = 0.5f;

    /// <summary>
    ///     Normalized longest-side target the detection model resizes to.
    /// </summary>
    public int ImageResize { get; set; } = 1024;

    /// <summary>
    ///     When true the angle classification model runs per detected box.
    /// </summary>
    public bool DetectAngle { get; set; }

    /// <summary>Returns the thread count to hand the native engine.</summary>
    public int ResolveNumThreads(int processorCount)
    {
        // An explicit positive count is used as given, even above AutoThreadCeiling.
        if (NumThreads > 0)
        {
            return NumThreads;
        }

        // Auto: processor count capped at 4 and floored at 1, so 16 cores give 4 and 0 reported
        // gives 1.
        return Math.Max(1, Math.Min(AutoThreadCeiling, processorCount));
    }
}
