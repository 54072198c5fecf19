using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>Operator-requested exit or restart: asks to confirm, then hands on to the tray actions.</summary>
public sealed class ExitWorkflow
{
    private readonly Func<ITrayMenuActions> _actions;
    private readonly ILogger<ExitWorkflow> _logger;

    public ExitWorkflow(Func<ITrayMenuActions> actions, ILogger<ExitWorkflow> logger)
    {
        _actions = actions;
        _logger = logger;
    }

    /// <summary>Returns true when the operator confirmed and the exit or restart was started.</summary>
    public bool Run(string surface, bool restart, IWin32Window? owner)
    {
        var verb = restart ? "restart" : "close";
        var answer = MessageBox.Show(
            owner,
            $"Do you want to {verb} QuaroTro Bridge? Scanning stops until it is running again.",
            restart ? "Restart QuaroTro Bridge" : "Exit QuaroTro Bridge",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (answer != DialogResult.Yes)
        {
            _logger.LogInformation("Operator cancelled {Verb} from {Surface}", verb, surface);
            return false;
        }

        _logger.LogInformation("Operator confirmed {Verb} from {Surface}", verb, surface);
        if (restart)
        {
            _actions().RestartApplication();
        }
        else
        {
            _actions().ShutdownApplication();
        }

        return true;
    }
}
