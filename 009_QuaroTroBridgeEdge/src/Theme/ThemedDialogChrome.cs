using System.Drawing;

namespace QuaroTro.Bridge.Edge.Theme;

/// <summary>Shared look of the modal dialogs: a borderless themed card and its button and input styles.</summary>
public static class ThemedDialogChrome
{
    /// <summary>Borderless, centred card with a one-pixel border; <paramref name="title"/> names the window.</summary>
    public static void ApplyBorderlessCard(Form form, IThemeProvider theme, string title)
    {
        form.Text = title;
        form.FormBorderStyle = FormBorderStyle.None;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.ShowInTaskbar = false;
        form.TopMost = true;
        form.BackColor = theme.Colors.Surface;
        form.ForeColor = theme.Colors.TextPrimary;
        form.Font = new Font(theme.FontFamily, theme.FontSizeNormal);
        var border = theme.Colors.Border;
        form.Paint += (_, e) =>
        {
            using var pen = new Pen(border);
            e.Graphics.DrawRectangle(pen, 0, 0, form.ClientSize.Width - 1, form.ClientSize.Height - 1);
        };
    }

    public static void StylePrimaryButton(Button button, IThemeProvider theme)
        => Style(button, theme, theme.Colors.AccentPrimary, Color.White);

    public static void StyleSecondaryButton(Button button, IThemeProvider theme)
        => Style(button, theme, theme.Colors.SurfaceElevated, theme.Colors.TextPrimary);

    public static void StyleWarningButton(Button button, IThemeProvider theme)
        => Style(button, theme, theme.Colors.VerdictDeny, Color.White);

    public static void StyleTextInput(TextBox input, IThemeProvider theme)
    {
        input.BorderStyle = BorderStyle.FixedSingle;
        input.BackColor = theme.Colors.SurfaceElevated;
        input.ForeColor = theme.Colors.TextPrimary;
        input.Font = new Font(theme.FontFamily, theme.FontSizeLarge);
    }

    public static void StyleNumericInput(NumericUpDown input, IThemeProvider theme)
    {
        input.BorderStyle = BorderStyle.FixedSingle;
        input.BackColor = theme.Colors.SurfaceElevated;
        input.ForeColor = theme.Colors.TextPrimary;
        input.Font = new Font(theme.FontFamily, theme.FontSizeLarge);
    }

    private static void Style(Button button, IThemeProvider theme, Color back, Color fore)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = back;
        button.ForeColor = fore;
        button.Font = new Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold);
        button.Cursor = Cursors.Hand;
        button.UseVisualStyleBackColor = false;
    }
}
