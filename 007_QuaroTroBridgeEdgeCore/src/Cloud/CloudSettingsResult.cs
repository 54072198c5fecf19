namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Result of reading tenant email + phone (v8.6.48). <paramref name="Email"/>/
/// <paramref name="Phone"/> are empty when missing. Never contains the password
/// hash — only whether one is saved.
/// </summary>
public sealed record CloudSettingsGetResult(
    bool Success,
    string Email,
    string Phone,
    bool HasPassword,
    string? ErrorMessage);

/// <summary>
/// Result of saving tenant email + phone to the Cloud.
/// </summary>
public sealed record CloudSettingsSetResult(bool Success, string? ErrorMessage);
