using System.ComponentModel;
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Controls;

/// <summary>
/// Custom-painted vertical scroll lane for the modal panels in this assembly.
///
/// The native scroll bar ignores BackColor, which conflicts with the per-theme surface treatment the rest of the app applies.
/// This control paints its own lane and a theme-tinted thumb, and draws no thumb whenever the content fits.
/// </summary>
internal sealed class ThemedVScrollBar : Control
{
    // Compact lane width; the wider Touch-mode sizing supersedes this width via TouchMode below.
    private const int ScrollBarWidth = 12;

    // Touch-kiosk drag grip width so the themed lane keeps a wider drag target on touch screens.
    private const int TouchScrollBarWidth = 24;

    private const int ThumbCornerRadiusPx = 4;      // Subtle rounded thumb corners so the lane stops looking like a native scrollbar clone.

    private const int MinThumbHeightPx = 24;
    private const int WheelLineCount = 3;           // Matches the native scroll bar's three-line step so mouse-wheel feel is unchanged after the swap.

    // Only widens the lane, never changes Minimum/Maximum.
    private bool _touchMode;

    private int _minimum;                       // Inclusive; matches the WinForms ScrollBar.Minimum contract callers already bind to.
    private int _maximum;                       // Inclusive; same as _minimum but for the upper bound.
    private int _value;                         // Clamped to [_minimum, _maximum] on every mutator.

    private bool _trackHovered;                 // Drives the lane background tint so the supervisor sees a hover affordance.
    private bool _thumbHovered;                 // Drives the thumb tint.
    private bool _dragging;                     // Tracks an in-flight thumb drag so move events translate to Value mutations.
    private int _dragStartY;                    // Mouse Y at the start of the drag, in client coordinates.
    private int _dragStartValue;                // Value at the start of the drag.

    private IThemeProvider? _theme;             // Null before a theme is assigned so OnPaint can fall through to WinForms system colors without throwing.
    private int _largeChange = 1;               // Page step used by track clicks.
    private int _smallChange = 1;               // Single-step delta carried through but currently unused except as a public value (callers also set it).

    public ThemedVScrollBar()
    {
        // UserPaint with AllPaintingInWmPaint and double buffering lets OnPaint draw the whole
        // lane without flicker. ResizeRedraw repaints after TouchMode changes Width.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        // The lane is not selectable, so clicking it never takes focus from the content it
        // scrolls.
        SetStyle(ControlStyles.Selectable, false);
        UpdateStyles();
        Width = ScrollBarWidth;
        TabStop = false;
    }

    /// <summary>
    /// Toggles between the compact (12 px) and touch-mode (24 px) lane widths without mutating Minimum / Maximum so the
    /// scrollable range stays intact.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool TouchMode
    {
        get => _touchMode;
        set
        {
            // Returning early avoids setting Width again, which would otherwise relayout the
            // parent.
            if (_touchMode == value) return;
            _touchMode = value;
            Width = value ? TouchScrollBarWidth : ScrollBarWidth;
            Invalidate();
        }
    }

    /// <summary>
    /// Theme provider used to tint the lane and thumb. Null renders against WinForms SystemColors so the control never throws
    /// in DI-less test harnesses.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IThemeProvider? Theme
    {
        get => _theme;
        set
        {
            if (ReferenceEquals(_theme, value)) return;
            _theme = value;
            Invalidate();
        }
    }

    /// <summary>Lower bound for the scrollable range. Editing this re-clamps Value back into range and invalidates the layout.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Minimum
    {
        get => _minimum;
        set
        {
            if (_minimum == value) return;
            _minimum = value;
            ClampValue();
            Invalidate();
        }
    }

    /// <summary>Upper bound for the scrollable range. Editing this re-clamps Value too, so callers don't need a separate clamp pass.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Maximum
    {
        get => _maximum;
        set
        {
            if (_maximum == value) return;
            _maximum = value;
            ClampValue();
            Invalidate();
        }
    }

    /// <summary>
    /// Current scroll position, clamped to [Minimum, Maximum]. Setter raises ValueChanged only when the clamped value actually
    /// changed so callers chaining value sources (mouse wheel, drag, external Value=) never spam handlers.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Value
    {
        get => _value;
        set
        {
            // Clamping before the comparison means an out-of-range request that lands on the
            // current value raises nothing.
            var clamped = ClampToRange(value);
            if (clamped == _value) return;
            _value = clamped;
            ValueChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();
        }
    }

    /// <summary>Page step used by track-click jumps. Negative or zero values clamp to 1 so the thumb still tracks a hit.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int LargeChange
    {
        get => _largeChange;
        set
        {
            var clamped = Math.Max(1, value);
            if (_largeChange == clamped) return;
            _largeChange = clamped;
            Invalidate();
        }
    }

    /// <summary>Single-step delta. Stored for API parity; the mouse wheel uses its fixed three-line step instead.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int SmallChange
    {
        get => _smallChange;
        set
        {
            var clamped = Math.Max(1, value);
            if (_smallChange == clamped) return;
            _smallChange = clamped;
        }
    }

    public event EventHandler? ValueChanged;

    /// <summary>True whenever Maximum exceeds Minimum, i.e. the content overflows.</summary>
    public bool IsScrollable => _maximum > _minimum;

    /// <summary>
    /// Math.Clamp throws when Minimum exceeds Maximum, so callers must change the bounds in an
    /// order that keeps Minimum &lt;= Maximum.
    /// </summary>
    private int ClampToRange(int value) => Math.Clamp(value, _minimum, _maximum);

    // Re-clamps the current _value into the new [Minimum, Maximum] range and raises ValueChanged only when the clamped value
    // actually moved, so a range change doesn't fire spurious handler chains.
    private void ClampValue()
    {
        var clamped = ClampToRange(_value);
        if (clamped != _value)
        {
            _value = clamped;
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    // Computes the thumb rect from current Value, range, and viewport height. The empty-range branch returns
    // the full client rect so the thumb fills the lane when there's nothing to scroll.
    private Rectangle GetThumbRect()
    {
        var viewportHeight = Height;
        // Height can be 0 before the first layout. The empty rect then hit-tests nothing.
        if (viewportHeight <= 0) return Rectangle.Empty;

        var range = _maximum - _minimum;
        if (range <= 0)
        {
            return new Rectangle(0, 0, Width, viewportHeight);
        }

        // Example: Height 300, range 0 to 90, LargeChange 10 gives totalRange 100 and a thumb of
        // 300*10/100 = 30 px. Value 45 then puts the thumb top at (300-30)*45/90 = 135.
        var totalRange = range + _largeChange;
        // The long arithmetic keeps Height*LargeChange from overflowing int. The floor is
        // MinThumbHeightPx unless the lane itself is shorter.
        var thumbHeight = (int)Math.Clamp((long)viewportHeight * _largeChange / totalRange, Math.Min(MinThumbHeightPx, viewportHeight), viewportHeight);
        // At Value == Maximum the thumb's bottom sits on the lane's bottom edge.
        var thumbTop = (int)((long)(viewportHeight - thumbHeight) * (_value - _minimum) / range);
        return new Rectangle(0, thumbTop, Width, thumbHeight);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var theme = _theme;
        var graphics = e.Graphics;

        // Lane fill: surface tint, with SurfaceElevated on hover so the supervisor sees the scroll affordance activate.
        using (var trackBrush = new SolidBrush(theme is null
            ? SystemColors.ControlDark
            : (_trackHovered ? theme.Colors.SurfaceElevated : theme.Colors.Surface)))
        {
            graphics.FillRectangle(trackBrush, ClientRectangle);
        }

        // When the modal content fits the viewport no thumb is needed, only the flat lane reads against the panel.
        if (!IsScrollable || theme is null) return;

        var thumbRect = GetThumbRect();
        // A thumb that spans the whole lane would add nothing, so only the lane is drawn.
        if (thumbRect.Height <= 0 || thumbRect.Height >= Height) return;

        // Inset the thumb 2 px on each side and 1 px on top/bottom so the lane reads as still-present behind it.
        var renderRect = thumbRect;
        // The inset narrows the thumb by 4 px, to 8 px on the compact lane and 20 px in touch
        // mode.
        renderRect.Inflate(-2, -1);
        if (renderRect.Width <= 0 || renderRect.Height <= 0) return;

        // Active drag and hover both bump the thumb to a theme accent so the grip is visibly interactive; idle drop to a subtle
        // border tint so the lane stays recognizable as scrollable.
        Color thumbColor = _dragging || _thumbHovered
            ? Color.FromArgb(153, theme.Colors.AccentPrimary)
            : theme.Colors.Border;

        // Anti-aliasing affects only the rounded thumb. The lane was already filled as a plain
        // rectangle.
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

        using var thumbPath = DrawingHelper.BuildRoundedRectPath(renderRect, ThumbCornerRadiusPx);
        using var thumbBrush = new SolidBrush(thumbColor);
        graphics.FillPath(thumbBrush, thumbPath);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_dragging)
        {
            var viewportHeight = Height;
            var thumbHeight = GetThumbRect().Height;
            var travel = viewportHeight - thumbHeight;
            // Travel is 0 when the thumb fills the lane, and this guard keeps the division below
            // from dividing by zero.
            if (travel > 0)
            {
                var range = _maximum - _minimum;
                var deltaPx = e.Y - _dragStartY;
                // Pixels map to values through travel: with travel 270 and range 90, a 30 px drag
                // moves Value by 10. The Value setter pins overshoot to the bounds.
                var newValue = _dragStartValue + (int)((long)deltaPx * range / travel);
                Value = newValue;
            }
        }
        else
        {
            var thumbRect = GetThumbRect();
            // Thumb hover counts only when the bar is scrollable, because the non-scrollable thumb
            // rect covers the whole lane.
            var overThumb = IsScrollable && thumbRect.Contains(e.Location);
            var overTrack = ClientRectangle.Contains(e.Location);
            var changed = false;
            if (overThumb != _thumbHovered) { _thumbHovered = overThumb; changed = true; }
            if (overTrack != _trackHovered) { _trackHovered = overTrack; changed = true; }
            if (changed) Invalidate();
        }

        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        if (_thumbHovered || _trackHovered)
        {
            _thumbHovered = false;
            _trackHovered = false;
            Invalidate();
        }
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && IsScrollable)
        {
            var thumbRect = GetThumbRect();
            if (thumbRect.Contains(e.Location))
            {
                // Grab: anchor the drag at the current mouse Y and capture so off-lane movements still mutate Value through the drag branch in OnMouseMove.
                _dragging = true;
                _dragStartY = e.Y;
                _dragStartValue = _value;
                Capture = true;
                Invalidate();
            }
            else if (e.Y < thumbRect.Top)
            {
                // Track above the thumb: page up by one LargeChange, clamped to Minimum by the Value setter.
                Value -= _largeChange;
            }
            else if (e.Y >= thumbRect.Bottom)
            {
                // Track below the thumb: page down by one LargeChange.
                Value += _largeChange;
            }
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (_dragging)
        {
            _dragging = false;
            Capture = false;
            Invalidate();
        }
        base.OnMouseUp(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Standard WHEEL_DELTA = 120 per detent; mirror the native scroll bar's three-line step so the lane feels identical from either path.
        var detents = e.Delta / 120;
        // Integer division drops any partial delta under 120, so those wheel events don't scroll.
        // A positive delta lowers Value.
        if (detents != 0) Value -= detents * WheelLineCount;
        base.OnMouseWheel(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _dragging = false;
            // Clearing the event detaches all subscribers, so no handler runs after disposal.
            ValueChanged = null;
        }
        base.Dispose(disposing);
    }
}
