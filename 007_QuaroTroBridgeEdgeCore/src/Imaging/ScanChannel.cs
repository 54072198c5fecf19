namespace QuaroTro.Bridge.Edge.Core.Imaging;

/// <summary>
/// Vis is the zero value and so the default channel.
/// </summary>
public enum ScanChannel
{
    Vis,
    Ir,
    Uv,
}
