/*
 * Two private helpers for registration: one picks the user settings file path from configuration
 * or the store's default, and the other copies an embedded logo into a directory once.
 */
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Core.Sync;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Polly;

namespace QuaroTro.Bridge.Edge;

public static partial class ServiceRegistration
{
    private static string ResolveUserSettingsPath(IConfiguration configuration)
    {
        var override_ = configuration["UserSettings:Path"];
        // An empty "UserSettings:Path" value is treated the same as a missing one, so both fall
        // back to the default path.
        return string.IsNullOrEmpty(override_)
            ? JsonUserSettingsStore.ResolveDefaultPath()
            : override_;
    }

    /// <summary>
    /// Writes the logo embedded in this assembly (resource name ending in <paramref name="resourceName"/>)
    /// to logo.png in the themes folder, unless a logo is already there.
    /// </summary>
    private static void InstallLogoFromEmbedded(string dir, string resourceName)
    {
        var target = System.IO.Path.Combine(dir, "logo.png");
        if (System.IO.File.Exists(target))
        {
            return;
        }

        var assembly = typeof(ServiceRegistration).Assembly;
        // Matching is by case-insensitive suffix, and the first matching resource name is used.
        var name = Array.Find(assembly.GetManifestResourceNames(), n => n.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase));
        // With no matching resource, nothing is written and no error is raised.
        if (name is null)
        {
            return;
        }

        // The directory is created first because File.Create fails when the folder does not exist.
        System.IO.Directory.CreateDirectory(dir);
        using var source = assembly.GetManifestResourceStream(name)!;
        using var file = System.IO.File.Create(target);
        source.CopyTo(file);
    }
}
