namespace QuaroTro.Bridge.Edge.Views.Settings;

/// <summary>The categories of the settings window; each pane names its own.</summary>
public enum SettingsCategory
{
    Display,
    Health,
    Maintenance,
    Network,
    OcrFraud,
    Scanner,
    Security,
    ServiceHardware,
    Storage,
    SyncUpload,
    System,
    SystemInformation,
    Diagnostics,
}

public static class SettingsCategoryExtensions
{
    /// <summary>The category's title as the settings window shows it.</summary>
    public static string TabPageText(this SettingsCategory category) => category switch
    {
        SettingsCategory.OcrFraud => "OCR & Fraud",
        SettingsCategory.ServiceHardware => "Service Hardware",
        SettingsCategory.SyncUpload => "Sync & Upload",
        SettingsCategory.SystemInformation => "System Information",
        _ => category.ToString(),
    };
}
