using System.Drawing;

namespace QuaroTro.Bridge.Edge.Theme;

/// <summary>Named colours of one theme. Defaults are the neon-ember builtin.</summary>
public sealed class ThemeColors
{
    public Color Background { get; set; } = Color.FromArgb(0x12, 0x12, 0x16);
    public Color Surface { get; set; } = Color.FromArgb(0x1C, 0x1C, 0x22);
    public Color SurfaceElevated { get; set; } = Color.FromArgb(0x26, 0x26, 0x2E);
    public Color TextPrimary { get; set; } = Color.FromArgb(0xF2, 0xF2, 0xF5);
    public Color TextSecondary { get; set; } = Color.FromArgb(0xA8, 0xA8, 0xB3);
    public Color TextDisabled { get; set; } = Color.FromArgb(0x5E, 0x5E, 0x68);
    public Color AccentPrimary { get; set; } = Color.FromArgb(0xFF, 0x6A, 0x2B);
    public Color AccentSecondary { get; set; } = Color.FromArgb(0xFF, 0xB0, 0x3B);
    public Color Border { get; set; } = Color.FromArgb(0x3A, 0x3A, 0x44);
    public Color Divider { get; set; } = Color.FromArgb(0x2E, 0x2E, 0x36);
    public Color VerdictAllow { get; set; } = Color.FromArgb(0x2E, 0xC2, 0x7E);
    public Color VerdictReview { get; set; } = Color.FromArgb(0xF5, 0xB8, 0x2E);
    public Color VerdictDeny { get; set; } = Color.FromArgb(0xE5, 0x48, 0x4D);
    public Color VerdictError { get; set; } = Color.FromArgb(0x9B, 0x59, 0xB6);
    public Color HealthGreen { get; set; } = Color.FromArgb(0x2E, 0xC2, 0x7E);
    public Color HealthAmber { get; set; } = Color.FromArgb(0xF5, 0xB8, 0x2E);
    public Color HealthRed { get; set; } = Color.FromArgb(0xE5, 0x48, 0x4D);
    public Color HealthGray { get; set; } = Color.FromArgb(0x80, 0x80, 0x8A);
    public Color BadgeBan { get; set; } = Color.FromArgb(0xD0, 0x30, 0x30);
    public Color BadgeWatch { get; set; } = Color.FromArgb(0xF0, 0xA0, 0x20);
    public Color AlertFraudFail { get; set; } = Color.FromArgb(0xC6, 0x28, 0x28);
    public Color AlertFraudWarn { get; set; } = Color.FromArgb(0xE6, 0x8A, 0x00);
    public Color AlertDuplicate { get; set; } = Color.FromArgb(0x1E, 0x88, 0xE5);
    public Color AlertDuplicateText { get; set; } = Color.White;
    public Color AlertExpired { get; set; } = Color.FromArgb(0x8E, 0x24, 0xAA);
}
