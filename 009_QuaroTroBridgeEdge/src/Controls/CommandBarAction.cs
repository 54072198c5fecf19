namespace QuaroTro.Bridge.Edge.Controls;

/// <summary>A contextual button the command bar shows for the mounted view.</summary>
public sealed record CommandBarAction(string Label, Action OnClick, Color? AccentColor);

/// <summary>A view that offers contextual actions to the shell's command bar.</summary>
public interface IContextualActions
{
    IReadOnlyList<CommandBarAction> GetContextualActions();
}
