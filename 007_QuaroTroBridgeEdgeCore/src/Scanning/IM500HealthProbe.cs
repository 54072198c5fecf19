namespace QuaroTro.Bridge.Edge.Core.Scanning;

public interface IM500HealthProbe
{
    /// <summary>
    /// Exposes the M500 scanner health to readers as one snapshot.
    /// </summary>
    M500ScannerHealthSnapshot HealthSnapshot { get; }
}
