namespace QuaroTro.Bridge.Edge.Core.Scanning;

internal interface ConfigurableAviScanDirectory
{
    /// <summary>
    /// The parameter is nullable, so null may be passed as the directory.
    /// </summary>
    void SetAviScanDirectory(string? directory);
}
