namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Keeps a form within the available working area of its current screen so a
/// high-resolution layout never overflows a smaller monitor. A fixed-size form
/// laid out for a large screen is shrunk to fit and recentred on anything
/// smaller. On a screen it already fits, it is a no-op, so the form is left
/// bit-for-bit unchanged.
/// </summary>
internal static class ScreenFit
{
    /// <summary>
    /// Fraction of the working area the form may occupy. The 0.9 leaves visible
    /// margin so it never reads as full-bleed or crowds the taskbar.
    /// </summary>
    public const float DefaultMaxFraction = 0.9f;

    /// <summary>
    /// Shrinks <paramref name="form"/> proportionally to fit the screen it
    /// occupies (by control — multi-monitor aware) and recentres on it. Safe to
    /// call every time the window is shown.
    /// </summary>
    public static void Apply(Form form, float maxFraction = DefaultMaxFraction)
    {
        ArgumentNullException.ThrowIfNull(form);
        // Screen.FromControl picks the monitor that holds most of the form. If no screen can be
        // resolved, the form is left as it is.
        var screen = Screen.FromControl(form) ?? Screen.PrimaryScreen;
        if (screen is null) return;

        var working = screen.WorkingArea;
        var target = ClampSize(form.Size, working, maxFraction);
        // When the size is unchanged, the location is left alone too, so a form that already fits
        // is never moved.
        if (target == form.Size) return; // already fits — nothing to do.

        form.Size = target;
        // Centres within the working area, which is offset on monitors that are not at the desktop
        // origin.
        form.Location = new Point(
            working.X + Math.Max(0, (working.Width - target.Width) / 2),
            working.Y + Math.Max(0, (working.Height - target.Height) / 2));
    }

    /// <summary>
    /// Returns <paramref name="size"/> proportionally scaled down so it fits
    /// within <paramref name="maxFraction"/> × the working area, preserving
    /// aspect ratio. Returns <paramref name="size"/> unchanged when it already
    /// fits or the working area is degenerate. Pure — no UI dependencies.
    /// </summary>
    public static Size ClampSize(Size size, Rectangle workingArea, float maxFraction)
    {
        if (size.Width <= 0 || size.Height <= 0) return size;

        // An out-of-range fraction is clamped to 0.1–1.0 instead of being rejected.
        var fraction = Math.Clamp(maxFraction, 0.1f, 1.0f);
        var maxW = (int)(workingArea.Width * fraction);
        var maxH = (int)(workingArea.Height * fraction);
        // A zero or negative working area returns the size unchanged rather than scaling to
        // nothing.
        if (maxW <= 0 || maxH <= 0) return size;

        if (size.Width <= maxW && size.Height <= maxH) return size;

        // One factor for both axes keeps the aspect ratio. For example, 2880×1200 in a 1600×1000
        // area at 0.9 gives limits of 1440×900. The scale is min(0.5, 0.75) = 0.5, so the result
        // is 1440×600.
        var scale = Math.Min(maxW / (float)size.Width, maxH / (float)size.Height);
        // Keeps at least 1 pixel per side for very long, thin sizes.
        var w = Math.Max(1, (int)(size.Width * scale));
        var h = Math.Max(1, (int)(size.Height * scale));
        return new Size(w, h);
    }
}
