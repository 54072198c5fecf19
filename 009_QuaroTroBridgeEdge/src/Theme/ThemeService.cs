using System.Drawing;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Theme;

/// <summary>
/// Theme provider backed by JSON theme files in the themes folder. The builtins (neon-ember, Flat,
/// Catppuccin HUD) are written there on first run; until a file loads, the neon-ember palette
/// stands.
/// </summary>
public sealed class ThemeService : IThemeProvider
{
    public const string DefaultThemeId = "neon-ember";
    public const string FlatThemeId = "flat";
    public const string HudThemeId = "catppuccin-hud";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private readonly ILogger _logger;
    private readonly Dictionary<string, ThemeFile> _themes = new(StringComparer.OrdinalIgnoreCase);
    private ThemeFile _active = NeonEmber();

    public ThemeService(ILogger logger)
    {
        _logger = logger;
        Colors = _active.ToColors();
    }

    public ThemeColors Colors { get; private set; }

    public string FontFamily => _active.FontFamily;

    public float FontSizeSmall => _active.FontSizeNormal - 2f;

    public float FontSizeNormal => _active.FontSizeNormal;

    public float FontSizeLarge => _active.FontSizeNormal + 4f;

    public float FontSizeTitle => _active.FontSizeNormal + 10f;

    public float FontSizeVerdict => _active.FontSizeNormal + 22f;

    public bool IsDark => _active.IsDark;

    public IReadOnlyCollection<string> AvailableThemeIds => _themes.Keys;

    public static string GetThemesDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaroTro", "themes");

    public static bool InstallDefaultTheme(string dir) => Install(dir, NeonEmber());

    public static bool InstallDefaultWhiteTheme(string dir) => Install(dir, Flat());

    public static bool InstallDefaultHudTheme(string dir) => Install(dir, Hud());

    /// <summary>Loads every *.json theme in <paramref name="dir"/>; unreadable files are skipped.</summary>
    public void LoadAll(string dir)
    {
        if (!Directory.Exists(dir))
        {
            return;
        }

        foreach (var file in Directory.GetFiles(dir, "*.json"))
        {
            try
            {
                var theme = JsonSerializer.Deserialize<ThemeFile>(File.ReadAllText(file), JsonOptions);
                if (theme is not null && !string.IsNullOrWhiteSpace(theme.Id))
                {
                    _themes[theme.Id] = theme;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Theme file {File} could not be read", file);
            }
        }

        if (_themes.TryGetValue(DefaultThemeId, out var active))
        {
            _active = active;
            Colors = active.ToColors();
        }
    }

    // Writes the builtin only when its file is absent. False when the write fails.
    private static bool Install(string dir, ThemeFile theme)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, theme.Id + ".json");
            if (!File.Exists(path))
            {
                File.WriteAllText(path, JsonSerializer.Serialize(theme, JsonOptions));
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static ThemeFile NeonEmber() => new() { Id = DefaultThemeId, Name = "Neon Ember", IsDark = true };

    private static ThemeFile Flat() => new()
    {
        Id = FlatThemeId,
        Name = "Flat",
        IsDark = false,
        Colors = new Dictionary<string, string>
        {
            ["Background"] = "#F4F5F7", ["Surface"] = "#FFFFFF", ["SurfaceElevated"] = "#ECEEF1",
            ["TextPrimary"] = "#1F2328", ["TextSecondary"] = "#57606A", ["TextDisabled"] = "#A0A7B0",
            ["AccentPrimary"] = "#0969DA", ["AccentSecondary"] = "#54AEFF", ["Border"] = "#D0D7DE", ["Divider"] = "#E1E4E8",
        },
    };

    private static ThemeFile Hud() => new()
    {
        Id = HudThemeId,
        Name = "Catppuccin HUD",
        IsDark = true,
        Colors = new Dictionary<string, string>
        {
            ["Background"] = "#1E1E2E", ["Surface"] = "#313244", ["SurfaceElevated"] = "#45475A",
            ["TextPrimary"] = "#CDD6F4", ["TextSecondary"] = "#A6ADC8", ["TextDisabled"] = "#6C7086",
            ["AccentPrimary"] = "#89B4FA", ["AccentSecondary"] = "#CBA6F7", ["Border"] = "#585B70", ["Divider"] = "#45475A",
            ["VerdictAllow"] = "#A6E3A1", ["VerdictReview"] = "#F9E2AF", ["VerdictDeny"] = "#F38BA8",
        },
    };

    /// <summary>On-disk theme: colour names of <see cref="ThemeColors"/> mapped to #RRGGBB.</summary>
    public sealed class ThemeFile
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsDark { get; set; }
        public string FontFamily { get; set; } = "Segoe UI";
        public float FontSizeNormal { get; set; } = 11f;
        public Dictionary<string, string> Colors { get; set; } = new();

        public ThemeColors ToColors()
        {
            var colors = new ThemeColors();
            foreach (var pair in Colors)
            {
                var property = typeof(ThemeColors).GetProperty(pair.Key);
                if (property is not null && property.PropertyType == typeof(Color))
                {
                    property.SetValue(colors, ColorTranslator.FromHtml(pair.Value));
                }
            }

            return colors;
        }
    }
}
