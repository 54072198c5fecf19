namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
/// DockOnly is the zero value and so the default when unset.
/// </summary>
public enum IdlePresentationMode
{
    DockOnly,
    Dashboard,
}
