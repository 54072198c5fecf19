using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Core.Scoring.Uv;

public interface IUvSampleRecorder
{
    /// <summary>
    /// visBytes and uvBytes are byte counts of the visible and UV images.
    /// </summary>
    void Record(ScannerFamily family, string jurisdictionCode, int visBytes, int uvBytes, bool uvPresent, string? liveVerdict = null, UvZoneMeasurement? measurement = null);
}
