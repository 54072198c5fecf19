namespace QuaroTro.Bridge.Edge.Controls;

/// <summary>Row tag of a list that has nothing to show: the row paints <see cref="Message"/>.</summary>
public sealed class EmptyStatePlaceholder
{
    public EmptyStatePlaceholder(string message) => Message = message;

    public string Message { get; }
}
