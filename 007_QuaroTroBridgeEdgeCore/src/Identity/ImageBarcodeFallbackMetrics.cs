/*
 * Keeps three running counts: image decode wins, soft rescans and final unknowns. Interlocked
 * increments and reads make concurrent updates atomic, and 64-bit reads stay whole even on 32-bit
 * platforms. The counts only grow, since nothing here resets them.
 */
using System.Threading;
using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Core.Identity;

public sealed class ImageBarcodeFallbackMetrics
{
    private long _imageDecodeWins;
    private long _softRescans;
    private long _finalUnknowns;

    public long ImageDecodeWins => Interlocked.Read(ref _imageDecodeWins);
    public long SoftRescans => Interlocked.Read(ref _softRescans);
    public long FinalUnknowns => Interlocked.Read(ref _finalUnknowns);

    public void RecordImageDecodeWin(ScannerFamily family)
    {
        Interlocked.Increment(ref _imageDecodeWins);
    }

    public void RecordSoftRescan(ScannerFamily family)
    {
        Interlocked.Increment(ref _softRescans);
    }

    public void RecordFinalUnknown(ScannerFamily family)
    {
        Interlocked.Increment(ref _finalUnknowns);
    }
}
