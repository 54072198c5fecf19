namespace QuaroTro.Bridge.Edge.Controls;

/// <summary>
/// Decides whether a press-and-hold-and-drag on a scrollable surface should scroll the content. Shared by the modal panel and the scan-card list so both touch-drive the same pan behaviour the native scroll bar supports.
///
  /// A vertical-dominant move beyond the slop pans the content; small jitter and horizontal drags defer to the surface's own handling (checkbox clicks, etc).
/// </summary>
internal sealed class TouchPanGesture
{
    public const int DefaultSlopPixels = 8;
    public const int TouchModeSlopPixels = 12;

    private bool _active;
    private bool _panning;
    private Point _anchor;
    private Point _last;

    public bool IsPanning => _panning;

    public int SlopPixels { get; set; } = DefaultSlopPixels;

    public void Begin(Point screenPoint)
    {
        _active = true;
        _panning = false;
        _anchor = screenPoint;
        _last = screenPoint;
    }

    /// <summary>Advances the gesture. Returns the vertical pixel delta to scroll by (0 until the drag commits to panning). <paramref name="panning"/> is true once the drag has committed to scrolling.</summary>
    public int Move(Point screenPoint, out bool panning)
    {
        // A Move without Begin, or after End, never scrolls.
        if (!_active)
        {
            panning = false;
            return 0;
        }

        if (!_panning)
        {
            var dx = screenPoint.X - _anchor.X;
            var dy = screenPoint.Y - _anchor.Y;
            // Vertical travel must exceed the slop and strictly beat horizontal travel. With slop
            // 8, dy 9 and dx 5 pans, but dy 9 and dx 9 does not.
            if (Math.Abs(dy) <= SlopPixels || Math.Abs(dy) <= Math.Abs(dx))
            {
                // _last follows the finger before the pan commits, so the first panning delta
                // covers only the latest move and not the whole slop distance.
                _last = screenPoint;
                panning = false;
                return 0;
            }

            _panning = true;
        }

        var delta = _last.Y - screenPoint.Y; // Finger up reveals content below (scroll down), matching native scroll-bar semantics.
        _last = screenPoint;
        panning = true;
        return delta;
    }

    /// <summary>
    /// The return value tells the caller whether the gesture scrolled, for example so it can treat
    /// a non-pan as a click.
    /// </summary>
    public bool End()
    {
        var wasPanning = _panning;
        _active = false;
        _panning = false;
        return wasPanning;
    }
}
