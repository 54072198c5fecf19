using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Views.Settings.Panes;

/// <summary>
/// Health category. Wraps the existing <see cref="HealthDashboardView"/> rather
/// than re-implementing the panels — the goal is to surface the dashboard as a peer of the
/// other settings panes without rewriting the metrics-rendering work.
/// </summary>
public sealed class HealthPane : SettingsPane
{
    /// <summary>Initializes a new instance of the <see cref="HealthPane"/> class.</summary>
    public HealthPane(HealthDashboardView healthDashboard)
    {
        // Null is rejected before the dashboard is docked and reparented.
        ArgumentNullException.ThrowIfNull(healthDashboard);

        // Embed the existing dashboard rather than rebuild it. Docking it Fill keeps
        // its visual layout intact.
        healthDashboard.Dock = DockStyle.Fill;
        // Adding the control reparents it to this pane. A control has only one parent, so adding
        // the same dashboard to another container would take it out of this pane.
        Controls.Add(healthDashboard);
    }

    /// <inheritdoc />
    public override SettingsCategory Category => SettingsCategory.Health;

    /// <inheritdoc />
    public override string Title => "Health";

    /// <inheritdoc />
    public override string Icon => "♥";
}
