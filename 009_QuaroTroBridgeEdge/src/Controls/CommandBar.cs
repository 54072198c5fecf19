/*
 * Provides a fixed-height command strip with a left-hand navigation button and a right-aligned
 * group of contextual action buttons. Clicking the navigation button raises NavigationRequested
 * with its target. The contextual group is replaced as a whole by SetContextualActions or emptied
 * by ClearContextualActions, and each change reassigns tab order and re-runs LayoutRightSide.
 * Resizing also re-runs LayoutRightSide, so the contextual group stays pinned to the right edge.
 */
using System.Drawing;
using System.Windows.Forms;
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Controls;

public sealed class CommandBar : UserControl
{
    public event EventHandler<NavigationTarget>? NavigationRequested;

    private readonly IThemeProvider _theme;
    /// <summary>
    /// This list holds only the contextual buttons, in the order the actions were given. It drives
    /// both their tab order and their right-to-left placement.
    /// </summary>
    private readonly List<Button> _contextualButtons = new();

    public CommandBar(IThemeProvider theme)
    {
        _theme = theme;
        Height = 64;
        BackColor = theme.Colors.Surface;
        Padding = new Padding(8, 0, 8, 0);

        var leftButtons = new[]
        {
            ("Close", NavigationTarget.Home),
        };

        var x = Padding.Left;
        var tabIdx = 1;
        foreach (var (text, target) in leftButtons)
        {
            var button = CreateNavButton(text, target);
            button.TabIndex = tabIdx++;
            // The buttons are 48 px tall, so in the 64 px bar they sit at y 8; the first one
            // starts at x 8.
            button.Location = new Point(x, (Height - button.Height) / 2);
            Controls.Add(button);
            x += button.Width + 4;
        }

        AssignRightSideTabOrder();

        Resize += (_, _) => LayoutRightSide();
    }

    private void AssignRightSideTabOrder()
    {
        // Numbering starts at 2, after the single left button, which holds TabIndex 1.
        var tabIdx = 2;
        foreach (var button in _contextualButtons)
        {
            button.TabIndex = tabIdx++;
        }
    }

    public void SetContextualActions(IReadOnlyList<CommandBarAction> actions)
    {
        ArgumentNullException.ThrowIfNull(actions);

        // Existing contextual buttons are removed and disposed before the new ones are added, so
        // repeated calls do not stack buttons.
        ClearContextualActions();
        foreach (var action in actions)
        {
            var button = CreateContextualButton(action);
            Controls.Add(button);
            _contextualButtons.Add(button);
        }

        AssignRightSideTabOrder();
        LayoutRightSide();
    }

    public void ClearContextualActions()
    {
        foreach (var button in _contextualButtons)
        {
            Controls.Remove(button);
            button.Dispose();
        }

        _contextualButtons.Clear();
        AssignRightSideTabOrder();
        LayoutRightSide();
    }

    private void LayoutRightSide()
    {
        var x = Width - Padding.Right;
        // The list is walked from last to first, so the final action lands at the right edge and
        // the list order reads left to right. For example, at Width 600, buttons of 100 and 80 px
        // are placed at x 408 and x 512.
        for (var i = _contextualButtons.Count - 1; i >= 0; i--)
        {
            var button = _contextualButtons[i];
            var y = (Height - button.Height) / 2;
            x -= button.Width;
            button.Location = new Point(x, y);
            x -= 4;
        }
    }

    private Button CreateNavButton(string text, NavigationTarget target)
    {
        var button = CreateButton(text);
        button.Click += (_, _) => NavigationRequested?.Invoke(this, target);
        return button;
    }

    private Button CreateContextualButton(CommandBarAction action)
    {
        var button = CreateButton(action.Label);
        button.BackColor = action.AccentColor ?? _theme.Colors.AccentPrimary;
        button.ForeColor = Color.White;
        button.Click += (_, _) =>
        {
            // Any exception thrown by the action is caught and discarded here, so it never leaves
            // the click handler.
            try { action.OnClick(); } catch { /* ignore */ }
        };
        return button;
    }

    private Button CreateButton(string text)
    {
        var font = new Font(_theme.FontFamily, _theme.FontSizeNormal, FontStyle.Bold);
        return new Button
        {
            Text = text,
            Font = font,
            ForeColor = _theme.Colors.TextPrimary,
            BackColor = _theme.Colors.SurfaceElevated,
            FlatStyle = FlatStyle.Flat,
            Size = new Size(Math.Max(80, TextRenderer.MeasureText(text, font).Width + 24), 48),
            Cursor = Cursors.Hand,
            TabStop = true,
            FlatAppearance =
            {
                BorderColor = _theme.Colors.Border,
                BorderSize = 1,
            },
        };
    }
}
