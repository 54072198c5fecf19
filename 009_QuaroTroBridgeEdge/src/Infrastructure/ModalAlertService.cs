using QuaroTro.Bridge.Edge.Overlays;
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>Shows an <see cref="AlertOverlay"/> in its own modal dialog over the active window.</summary>
public interface IModalAlertService
{
    Task ShowAsync(string title, string message, AlertOverlay.AlertIcon icon);

    Task<string> ShowWithActionsAsync(
        string title,
        string message,
        AlertOverlay.AlertIcon icon,
        string leftLabel,
        Color leftColor,
        string leftResult,
        string rightLabel,
        Color rightColor,
        string rightResult,
        bool autoDismiss = true);
}

/// <summary>
/// Both methods block in ShowDialog until the dialog closes, then return an already completed task.
/// </summary>
public sealed class ModalAlertService : IModalAlertService
{
    private readonly IThemeProvider _theme;

    public ModalAlertService(IThemeProvider theme) => _theme = theme;

    public Task ShowAsync(string title, string message, AlertOverlay.AlertIcon icon)
    {
        using var overlay = new AlertOverlay(_theme);
        overlay.ShowAlert(title, message, icon);
        using var host = CreateHost(title, overlay);
        // The overlay's own dismiss closes the dialog; the caption's close button closes it as
        // well.
        overlay.DismissRequested += (_, _) => host.Close();
        host.ShowDialog(Owner());
        return Task.CompletedTask;
    }

    public Task<string> ShowWithActionsAsync(
        string title,
        string message,
        AlertOverlay.AlertIcon icon,
        string leftLabel,
        Color leftColor,
        string leftResult,
        string rightLabel,
        Color rightColor,
        string rightResult,
        bool autoDismiss = true)
    {
        using var overlay = new AlertOverlay(_theme);
        // The action task is created before the dialog is shown and is read only after ShowDialog
        // returns.
        var result = overlay.ShowWithActionsAsync(title, message, icon, leftLabel, leftColor, leftResult,
            rightLabel, rightColor, rightResult, autoDismiss);
        using var host = CreateHost(title, overlay);
        overlay.DismissRequested += (_, _) => host.Close();
        host.ShowDialog(Owner());
        // Closed from its caption: the left (cancel) action.
        return Task.FromResult(result.IsCompleted ? result.Result : leftResult);
    }

    private Form CreateHost(string title, UserControl overlay)
    {
        // The dialog is sized to the overlay's MinimumSize, and the overlay then fills it.
        var host = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = overlay.MinimumSize,
            BackColor = _theme.Colors.Background,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
        };
        overlay.Dock = DockStyle.Fill;
        host.Controls.Add(overlay);
        return host;
    }

    /// <summary>
    /// The active form, else the first visible open form, else null for no explicit owner.
    /// </summary>
    private static IWin32Window? Owner() => Form.ActiveForm ?? Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
}
