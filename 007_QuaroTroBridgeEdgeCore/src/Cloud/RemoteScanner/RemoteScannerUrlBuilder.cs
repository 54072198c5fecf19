namespace QuaroTro.Bridge.Edge.Core.Cloud.RemoteScanner;

/// <summary>
/// Builds absolute bridge URLs from the cloud-relay API base.
/// </summary>
public static class RemoteScannerUrlBuilder
{
    /// <param name="apiBase">
    /// Configured API base URL, typically ending in /api.
    /// </param>
    public static string? BuildServerBase(string? apiBase)
    {
        if (string.IsNullOrWhiteSpace(apiBase))
        {
            return null;
        }

        // Remove a trailing "/api" segment and the trailing slash.
        var server = apiBase.TrimEnd('/');
        if (server.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
        {
            server = server.Substring(0, server.Length - 4);
        }
        server = server.TrimEnd('/');
        return string.IsNullOrWhiteSpace(server) ? null : server;
    }

    /// <summary>
    /// Absolute URL for a bridge file under remote_scanner/bridge.
    /// </summary>
    public static string? BuildBridgeEndpoint(string? apiBase, string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

        var server = BuildServerBase(apiBase);
        // A leading '/' on fileName is stripped so the path never gets a double slash.
        return server is null ? null : $"{server}/remote_scanner/bridge/{fileName.TrimStart('/')}";
    }
}
