/*
 * Holds init-only settings for a text-input overlay, covering labels, starting text, trimming,
 * casing, masking, length limits, a character-pattern string and an optional string-to-string
 * validator, with a default on every property so callers set only what differs.
 */
namespace QuaroTro.Bridge.Edge.Forms;

/// <summary>
/// Options for the ShowGeneric input overlay.
/// </summary>
public sealed class InputOverlayOptions
{
    /// <summary>
    /// Returns a fresh instance on every read, so two callers using the defaults never share one
    /// object.
    /// </summary>
    public static InputOverlayOptions Default => new();

    public string Title { get; init; } = "Input Required";
    public string Message { get; init; } = "Enter value";
    public string InitialValue { get; init; } = string.Empty;
    public string Placeholder { get; init; } = string.Empty;
    public string Hint { get; init; } = string.Empty;
    public string OkLabel { get; init; } = "OK";
    public string CancelLabel { get; init; } = "Cancel";
    public bool Required { get; init; } = true;
    public string RequiredMessage { get; init; } = string.Empty;
    public bool TrimInput { get; init; } = true;
    public string AllowedCharsRegex { get; init; } = string.Empty;
    public string FormatErrorMessage { get; init; } = string.Empty;
    public bool UsePasswordChar { get; init; }
    public System.Windows.Forms.CharacterCasing CharacterCasing { get; init; } = System.Windows.Forms.CharacterCasing.Normal;
    public int MinLength { get; init; }
    public int MaxLength { get; init; }
    public Func<string, string>? Validator { get; init; }
}
