using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Configuration;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>Scales layout sizes designed for the baseline window to the primary screen.</summary>
public interface IUiScale
{
    /// <summary>Uniform factor applied to design pixels and points.</summary>
    float Factor { get; }

    int Scale(int px);

    Size Scale(Size size);

    Font Scale(Font font);

    /// <summary>Scales a built control tree; controls that scale themselves are left alone.</summary>
    void ApplyTo(Control control);
}

/// <summary>A control that applies <see cref="IUiScale"/> to its own layout.</summary>
public interface ISelfScalingControl
{
}

public sealed class UiScale : IUiScale
{
    public UiScale(IOptions<UiScaleOptions> options)
    {
        var o = options.Value;
        var screen = Screen.PrimaryScreen?.WorkingArea.Size ?? new Size(o.DesignBaselineWidth, o.DesignBaselineHeight);
        Factor = Compute(o, screen);
    }

    public float Factor { get; }

    /// <summary>
    /// The smaller of the width and height ratios against the baseline, at most MaxFactor; a
    /// screen below the minimum resolution is treated as the minimum.
    /// </summary>
    internal static float Compute(UiScaleOptions o, Size screen)
    {
        if (!o.Enabled || o.DesignBaselineWidth <= 0 || o.DesignBaselineHeight <= 0) return 1f;
        var width = Math.Max(screen.Width, o.MinResolutionWidth);
        var height = Math.Max(screen.Height, o.MinResolutionHeight);
        var factor = Math.Min((double)width / o.DesignBaselineWidth, (double)height / o.DesignBaselineHeight);
        return (float)Math.Min(factor, o.MaxFactor);
    }

    public int Scale(int px) => (int)Math.Round(px * Factor);

    public Size Scale(Size size) => new(Scale(size.Width), Scale(size.Height));

    public Font Scale(Font font)
        => Math.Abs(Factor - 1f) < 0.001f ? font : new Font(font.FontFamily, Math.Max(1f, font.Size * Factor), font.Style, font.Unit);

    public void ApplyTo(Control control)
    {
        if (control is ISelfScalingControl || Math.Abs(Factor - 1f) < 0.001f) return;
        control.Scale(new SizeF(Factor, Factor));
    }
}
