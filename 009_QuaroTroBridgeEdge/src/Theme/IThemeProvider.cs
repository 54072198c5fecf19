namespace QuaroTro.Bridge.Edge.Theme;

/// <summary>The active theme: palette, font family and the type scale every screen draws with.</summary>
public interface IThemeProvider
{
    ThemeColors Colors { get; }

    string FontFamily { get; }

    float FontSizeSmall { get; }

    float FontSizeNormal { get; }

    float FontSizeLarge { get; }

    float FontSizeTitle { get; }

    float FontSizeVerdict { get; }

    bool IsDark { get; }
}
