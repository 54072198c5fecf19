using QuaroTro.Bridge.Edge.Core.Cloud;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>Opens a person's cloud profile from the shell (PIN prompt, portal login, browser).</summary>
public interface IShellCloudProfileOpener
{
    Task<PortalOpenResult> OpenAsync(string? idNumber, string? displayName, CancellationToken ct);
}

/// <summary>Opens a persisted scan in the shell's scan result view.</summary>
public interface IShellScanResultNavigator
{
    Task OpenAsync(string sessionId, CancellationToken ct);

    Task OpenAsync(string sessionId, string? folderHint, CancellationToken ct);
}
