using Microsoft.Extensions.Logging;
using System;
using System.Drawing;
using System.Windows.Forms;
using QuaroTro.Bridge.Edge.Core.Configuration;

namespace QuaroTro.Bridge.Edge.Controls;

/// <summary>
/// IMessageFilter that turns a vertical left-button drag into scrolling of
/// the row list or scrollable container under the pointer. Only left-button
/// down/up and mouse-move messages are looked at; everything else passes
/// through untouched.
/// </summary>
/// <remarks>
/// A window-scoped filter sees every mouse message regardless of WinForms
/// event priority. Down events land on <c>Control.FromHandle(m.HWnd)</c>,
/// so the pressed control is known for releasing capture when a pan ends.
/// The drag threshold follows the user's touch-mode setting and is updated
/// whenever the settings change.
/// </remarks>
internal sealed class TouchPanScrollFilter : IMessageFilter
{
    private const int WM_MOUSEMOVE = 0x0200;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_LBUTTONUP = 0x0202;

    private readonly IUserSettingsStore _userSettingsStore;
    private readonly ILogger<TouchPanScrollFilter> _logger;
    private readonly TouchPanGesture _gesture = new();
    private Control? _target;
    private Control? _pressed;
    private bool _touchMode;

    public TouchPanScrollFilter(
        IUserSettingsStore userSettingsStore,
        ILogger<TouchPanScrollFilter> logger)
    {
        _userSettingsStore = userSettingsStore ?? throw new ArgumentNullException(nameof(userSettingsStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // The threshold is set before subscribing, so a load failure still leaves the desktop slop
        // in place.
        ApplyTouchMode(SafeLoadTouchMode());
        _userSettingsStore.Changed += OnUserSettingsChanged;
    }

    public bool PreFilterMessage(ref Message m)
    {
        try
        {
            switch (m.Msg)
            {
                case WM_LBUTTONDOWN:
                    OnButtonDown(m.HWnd);
                    // The press always reaches the control (focus, selection, capture). Whether
                    // the stroke is a pan is only decided on later moves.
                    return false;
                case WM_MOUSEMOVE:
                    return OnMouseMove();
                case WM_LBUTTONUP:
                    return OnButtonUp();
                default:
                    return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "TouchPanScrollFilter threw handling message {Msg}", m.Msg);
            // Clearing the target means a gesture that failed halfway cannot consume later moves
            // or the button-up.
            ResetGesture();
            return false;
        }
    }

    private void OnButtonDown(nint hwnd)
    {
        _pressed = Control.FromHandle(hwnd);
        _target = ResolvePanTarget(_pressed);
        if (_target is null) return;

        if (_target is RowListView rowList)
        {
            // The list gets the current touch mode before its pan starts, so a settings change
            // takes effect on the next stroke.
            rowList.TouchMode = _touchMode;
            rowList.BeginPan();
        }

        _gesture.Begin(Cursor.Position);
    }

    /// <returns>True when the move entered a live pan, so the caller consumes it.</returns>
    private bool OnMouseMove()
    {
        if (_target is null) return false;

        int step = _gesture.Move(Cursor.Position, out bool panning);
        if (step != 0) ApplyPan(_target, step);
        // Moves still inside the slop return false and reach the control as normal hover or drag
        // input.
        return panning;
    }

    /// <returns>True when the gesture had been a pan and the button-up is consumed.</returns>
    private bool OnButtonUp()
    {
        if (_target is null) return false;
        bool wasPanning = _gesture.End();

        // Kept before ResetGesture clears the field, because capture is released only after the
        // state is reset.
        Control? pressed = _pressed;
        ResetGesture();

        if (!wasPanning) return false;

        // Consuming the button-up means the pressed control never sees it. Any mouse capture it
        // took on the press is therefore released here, but only if it still exists and holds it.
        if (pressed is not null && !pressed.IsDisposed && pressed.Capture)
        {
            pressed.Capture = false;
        }
        return true;
    }

    private void ResetGesture()
    {
        _target = null;
        _pressed = null;
    }

    private static void ApplyPan(Control target, int step)
    {
        if (target is RowListView rowList)
        {
            rowList.PanByPixels(step);
            return;
        }

        if (target is not ScrollableControl scrollable) return;
        Point location = scrollable.AutoScrollPosition;
        // This is zero when the content fits, so the clamp pins the offset at the top.
        int maxY = Math.Max(0, scrollable.DisplayRectangle.Height - scrollable.ClientSize.Height);
        // AutoScrollPosition reads back negative but is set with positive values. For example, a
        // reading of -40 with step 15 and maxY 100 gives 55.
        int newY = Math.Clamp(-location.Y + step, 0, maxY);
        scrollable.AutoScrollPosition = new Point(-location.X, newY);
    }

    /// <summary>
    /// Walks up from the control under the pointer to the nearest row list
    /// that can pan or auto-scrolling container with a visible vertical
    /// scrollbar. Scrollbars, track bars and text boxes never start a pan.
    /// </summary>
    private static Control? ResolvePanTarget(Control? start)
    {
        // Only the control actually pressed is checked here. A pan may still start inside such a
        // control's ancestors.
        if (start is ThemedVScrollBar or ScrollBar or TrackBar or TextBoxBase) return null;

        for (Control? walk = start; walk is not null; walk = walk.Parent)
        {
            if (walk is RowListView rowList)
            {
                // A list that can't pan passes the stroke on to an enclosing scrollable.
                if (rowList.IsPannable) return rowList;
                continue;
            }
            if (walk is ScrollableControl scrollable && scrollable.AutoScroll)
            {
                if (scrollable.VerticalScroll.Visible) return scrollable;
            }
        }

        return null;
    }

    private void OnUserSettingsChanged(object? sender, UserSettings settings)
    {
        ApplyTouchMode(settings.TouchMode);
    }

    private void ApplyTouchMode(bool touchMode)
    {
        _touchMode = touchMode;
        // A finger needs a larger dead zone than a mouse: 12 pixels in touch mode, 8 otherwise.
        _gesture.SlopPixels = touchMode ? 12 : 8;
    }

    private bool SafeLoadTouchMode()
    {
        try
        {
            return _userSettingsStore.Load().TouchMode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load touch-mode preference; defaulting to desktop slop");
            return false;
        }
    }
}
