namespace QuaroTro.Bridge.Edge.Controls;

/// <summary>A contextual button the command bar shows for the mounted view.</summary>
public sealed record CommandBarAction(string Label, Action OnClick, Color? AccentColor);

/// <summary>A view that offers contextual actions to the shell's command bar.</summary>
public interface IContextualActions
{
    /// <summary>Raised when the actions the view offers change; the shell asks again.</summary>
    event EventHandler? ContextualActionsChanged;

    IReadOnlyList<CommandBarAction> GetContextualActions();
}
