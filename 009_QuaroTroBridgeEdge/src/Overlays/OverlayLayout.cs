using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Overlays;

/// <summary>The card layout the prompt overlays share: a top-down column and a right-aligned button row.</summary>
internal static class OverlayLayout
{
    public static FlowLayoutPanel Column(IThemeProvider theme) => new()
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        Padding = new Padding(24, 20, 24, 12),
        BackColor = theme.Colors.SurfaceElevated,
    };

    /// <summary>
    /// Right to left: the first button added sits at the right edge.
    /// </summary>
    public static FlowLayoutPanel ButtonRow(IThemeProvider theme) => new()
    {
        Dock = DockStyle.Bottom,
        FlowDirection = FlowDirection.RightToLeft,
        Height = 72,
        Padding = new Padding(24, 12, 24, 12),
        BackColor = theme.Colors.SurfaceElevated,
    };

    /// <summary>
    /// A height of 0 in MaximumSize lets auto-sized labels wrap at 560 px and grow downward. With
    /// UseMnemonic off, an ampersand in the text shows literally.
    /// </summary>
    public static Label Title(IThemeProvider theme, string text = "") => new()
    {
        Text = text,
        Font = new Font(theme.FontFamily, theme.FontSizeTitle, FontStyle.Bold),
        ForeColor = theme.Colors.TextPrimary,
        AutoSize = true,
        MaximumSize = new Size(560, 0),
        Margin = new Padding(0, 0, 0, 8),
        UseMnemonic = false,
    };

    public static Label Text(IThemeProvider theme, string text = "", bool secondary = false) => new()
    {
        Text = text,
        Font = new Font(theme.FontFamily, theme.FontSizeNormal),
        ForeColor = secondary ? theme.Colors.TextSecondary : theme.Colors.TextPrimary,
        AutoSize = true,
        MaximumSize = new Size(560, 0),
        Margin = new Padding(0, 4, 0, 4),
        UseMnemonic = false,
    };

    public static Button Button(IThemeProvider theme, string text, Color back, Color? fore = null)
    {
        var button = new Button { Text = text, Size = new Size(140, 44), Margin = new Padding(8, 0, 0, 0) };
        // Colours are set after the shared styling, so the caller's colours take precedence.
        ThemedDialogChrome.StyleSecondaryButton(button, theme);
        button.BackColor = back;
        // Backgrounds brighter than 0.6 get black text. White (1.0) gets black, and pure blue
        // (0.5) gets white.
        button.ForeColor = fore ?? (back.GetBrightness() > 0.6f ? Color.Black : Color.White);
        return button;
    }

    public static TextBox Input(IThemeProvider theme, int width = 420)
    {
        var box = new TextBox { Width = width, Margin = new Padding(0, 2, 0, 8) };
        ThemedDialogChrome.StyleTextInput(box, theme);
        return box;
    }
}
