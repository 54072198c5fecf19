namespace QuaroTro.Bridge.Edge.Views.Settings;

/// <summary>
/// Reusable container for WinForms categories in the Settings window.
/// The host window provides the card chrome and bounds for each pane.
/// </summary>
public abstract class SettingsPane : UserControl
{
    public abstract SettingsCategory Category { get; }
    public abstract string Title { get; }
    public abstract string Icon { get; }

    /// <summary>
    /// True when this pane exposes profile data, reveal buttons, or other
    /// content that should require password-manager unlock before the user
    /// can switch to this category.
    /// </summary>
    public virtual bool IsSensitive => false;

    protected SettingsPane()
    {
        // The pane fills whatever bounds the host card gives it. AutoScroll lets taller content
        // scroll inside those bounds.
        Dock = DockStyle.Fill;
        AutoScroll = true;
    }
}
