/*
 * Derives the portal root URL from an API base by dropping trailing slashes and one trailing
 * "/api", returning the fixed default for blank, malformed or non-http(s) input.
 */
namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Resolves the tenant portal URL from the cloud API base.
/// </summary>
public static class TenantPortalUrlResolver
{
    public const string DefaultPortalUrl = "https://tenant-portal.example";

    public static string Resolve(string? apiBase)
    {
        if (string.IsNullOrWhiteSpace(apiBase))
        {
            return DefaultPortalUrl;
        }

        var trimmed = apiBase.TrimEnd('/');
        if (trimmed.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed[..^"/api".Length];
        }

        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return DefaultPortalUrl;
        }

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
        {
            return DefaultPortalUrl;
        }

        if (uri.Scheme is not ("http" or "https"))
        {
            return DefaultPortalUrl;
        }

        return uri.ToString();
    }
}
