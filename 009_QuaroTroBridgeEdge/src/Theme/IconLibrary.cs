using QuaroTro.Bridge.Edge.Views.Settings;

namespace QuaroTro.Bridge.Edge.Theme;

/// <summary>Display titles of the settings panes (plain text: no icon font is assumed).</summary>
public static class IconLibrary
{
    public const string PaneSyncUpload = "Sync & Upload";
    public const string PaneStorage = "Storage";
    public const string PaneDesigns = "Designs";
    public const string PaneDisplay = "Display";
    public const string PaneOcrFraud = "OCR & Fraud";
    public const string PaneSecurity = "Security";
    public const string PaneMaintenance = "Maintenance";
    public const string PaneHealth = "Health";
    public const string PaneSystem = "System";

    public static string Pane(string pane) => pane;

    public static string Pane(SettingsCategory category) => category.TabPageText();
}
