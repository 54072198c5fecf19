using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Controls;

/// <summary>A column of a <see cref="RowListView"/>.</summary>
public sealed class RowListColumn
{
    public string Text { get; set; } = string.Empty;

    public int Width { get; set; } = 100;

    public HorizontalAlignment TextAlign { get; set; } = HorizontalAlignment.Left;
}

/// <summary>What a row painter gets: the row's bounds, its cell rectangles and its item.</summary>
public readonly struct RowPaintContext
{
    public RowPaintContext(Graphics graphics, Rectangle rowBounds, Rectangle[] columnRects, object? tag, IThemeProvider theme, bool isSelected)
    {
        Graphics = graphics;
        RowBounds = rowBounds;
        ColumnRects = columnRects;
        Tag = tag;
        Theme = theme;
        IsSelected = isSelected;
    }

    public Graphics Graphics { get; }
    public Rectangle RowBounds { get; }
    public Rectangle[] ColumnRects { get; }
    public object? Tag { get; }
    public IThemeProvider Theme { get; }
    public bool IsSelected { get; }
}

public delegate void RowPaintHandler(in RowPaintContext ctx);

/// <summary>
/// Owner-drawn list of rows under a column header. The owner paints each row's cells through
/// <see cref="PaintRowContent"/>; the list paints the header, the selection and the scroll lane,
/// and scrolls by pixels (wheel, lane or touch pan).
/// </summary>
public sealed class RowListView : UserControl
{
    private readonly ThemedVScrollBar _scrollBar = new() { Dock = DockStyle.Right, Visible = false };
    private object[] _items = Array.Empty<object>();
    private RowListColumn[] _columns = Array.Empty<RowListColumn>();
    private int _selectedIndex = -1;
    private int _rowHeight = 36;
    private int _headerHeight = 32;
    private IThemeProvider? _theme;

    public RowListView()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        _scrollBar.ValueChanged += (_, _) => Invalidate();
        Controls.Add(_scrollBar);
    }

    /// <summary>Raised with the new selected row index.</summary>
    public event Action<int>? SelectionChanged;

    /// <summary>Raised when a row is double-clicked or Enter is pressed on it.</summary>
    public event Action<int>? ItemActivated;

    public event RowPaintHandler? PaintRowContent;

    public IThemeProvider? Theme
    {
        get => _theme;
        set
        {
            _theme = value;
            _scrollBar.Theme = value;
            Invalidate();
        }
    }

    public ILogger? Logger { get; set; }

    public RowListColumn[] Columns
    {
        get => _columns;
        set
        {
            _columns = value ?? Array.Empty<RowListColumn>();
            Invalidate();
        }
    }

    public int RowHeight
    {
        get => _rowHeight;
        set { _rowHeight = Math.Max(1, value); UpdateScroll(); }
    }

    public int HeaderHeight
    {
        get => _headerHeight;
        set { _headerHeight = Math.Max(0, value); UpdateScroll(); }
    }

    public bool TouchMode
    {
        get => _scrollBar.TouchMode;
        set => _scrollBar.TouchMode = value;
    }

    public int ItemCount => _items.Length;

    public int SelectedIndex => _selectedIndex;

    public object? SelectedItemTag => GetItemTag(_selectedIndex);

    /// <summary>True when the rows are taller than the list, so a drag pans them.</summary>
    public bool IsPannable => _scrollBar.IsScrollable;

    public object? GetItemTag(int index) => index >= 0 && index < _items.Length ? _items[index] : null;

    /// <summary>Replaces the rows; the selection is cleared and the list scrolls to the top.</summary>
    public void SetItems(IEnumerable<object> items)
    {
        _items = items?.ToArray() ?? Array.Empty<object>();
        _selectedIndex = -1;
        _scrollBar.Value = 0;
        UpdateScroll();
        Invalidate();
    }

    public void SelectIndex(int index)
    {
        var clamped = index < 0 || _items.Length == 0 ? -1 : Math.Min(index, _items.Length - 1);
        if (clamped == _selectedIndex) return;
        _selectedIndex = clamped;
        EnsureVisible(clamped);
        Invalidate();
        SelectionChanged?.Invoke(clamped);
    }

    public void BeginPan() => Focus();

    public void PanByPixels(int delta) => _scrollBar.Value += delta;

    internal int RowAt(Point p)
    {
        if (p.Y < _headerHeight) return -1;
        var index = (p.Y - _headerHeight + _scrollBar.Value) / _rowHeight;
        return index < _items.Length ? index : -1;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        UpdateScroll();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        var row = RowAt(e.Location);
        if (row >= 0) SelectIndex(row);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        var row = RowAt(e.Location);
        if (row >= 0) ItemActivated?.Invoke(row);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        PanByPixels(-e.Delta / 120 * _rowHeight * 3);
    }

    protected override bool IsInputKey(Keys keyData)
        => keyData is Keys.Up or Keys.Down or Keys.Enter || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        switch (e.KeyCode)
        {
            case Keys.Down: SelectIndex(_selectedIndex + 1); break;
            case Keys.Up: if (_selectedIndex > 0) SelectIndex(_selectedIndex - 1); break;
            case Keys.Enter when _selectedIndex >= 0: ItemActivated?.Invoke(_selectedIndex); break;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var colors = _theme?.Colors;
        var width = ClientSize.Width - (_scrollBar.Visible ? _scrollBar.Width : 0);
        g.Clear(colors?.Background ?? BackColor);
        if (_theme is null) return;

        var rowsTop = _headerHeight;
        g.SetClip(new Rectangle(0, rowsTop, width, Math.Max(0, ClientSize.Height - rowsTop)));
        var first = _scrollBar.Value / _rowHeight;
        for (var i = first; i < _items.Length; i++)
        {
            var y = rowsTop + (i * _rowHeight) - _scrollBar.Value;
            if (y > ClientSize.Height) break;
            var bounds = new Rectangle(0, y, width, _rowHeight);
            var selected = i == _selectedIndex;
            var back = selected ? DrawingHelper.BlendOverlay(colors!.Surface, colors.AccentPrimary, 0.25f)
                : i % 2 == 0 ? colors!.Surface : colors!.Background;
            using (var brush = new SolidBrush(back)) g.FillRectangle(brush, bounds);
            using (var pen = new Pen(colors.Divider)) g.DrawLine(pen, 0, bounds.Bottom - 1, width, bounds.Bottom - 1);
            try
            {
                PaintRowContent?.Invoke(new RowPaintContext(g, bounds, CellRects(bounds), _items[i], _theme, selected));
            }
            catch (Exception ex)
            {
                Logger?.LogDebug(ex, "Row {Index} paint threw", i);
            }
        }
        g.ResetClip();

        if (_headerHeight <= 0) return;
        var header = new Rectangle(0, 0, width, _headerHeight);
        using (var brush = new SolidBrush(colors!.SurfaceElevated)) g.FillRectangle(brush, header);
        using var headerFont = new Font(Font, FontStyle.Bold);
        var rects = CellRects(header);
        for (var c = 0; c < rects.Length; c++)
        {
            var cell = rects[c];
            cell.Inflate(-6, 0);
            DrawingHelper.DrawCellText(g, cell, _columns[c].Text, headerFont, colors.TextSecondary, _columns[c].TextAlign);
        }
    }

    private Rectangle[] CellRects(Rectangle row)
    {
        var rects = new Rectangle[_columns.Length];
        var x = row.X;
        for (var c = 0; c < _columns.Length; c++)
        {
            // The last column takes whatever width is left.
            var w = c == _columns.Length - 1 ? Math.Max(_columns[c].Width, row.Right - x) : _columns[c].Width;
            rects[c] = new Rectangle(x, row.Y, w, row.Height);
            x += w;
        }
        return rects;
    }

    private void EnsureVisible(int index)
    {
        if (index < 0) return;
        var viewport = ClientSize.Height - _headerHeight;
        var top = index * _rowHeight;
        if (top < _scrollBar.Value) _scrollBar.Value = top;
        else if (top + _rowHeight > _scrollBar.Value + viewport) _scrollBar.Value = top + _rowHeight - viewport;
    }

    private void UpdateScroll()
    {
        var viewport = Math.Max(0, ClientSize.Height - _headerHeight);
        var overflow = Math.Max(0, (_items.Length * _rowHeight) - viewport);
        _scrollBar.Maximum = overflow;
        _scrollBar.LargeChange = Math.Max(1, viewport);
        _scrollBar.SmallChange = _rowHeight;
        _scrollBar.Visible = overflow > 0;
        Invalidate();
    }
}
