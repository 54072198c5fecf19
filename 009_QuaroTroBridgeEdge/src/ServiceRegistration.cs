using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Detection;
using QuaroTro.Bridge.Edge.Core.Enforcement;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Core.Logging;
using QuaroTro.Bridge.Edge.Core.Navigation;
using QuaroTro.Bridge.Edge.Core.Policy;
using QuaroTro.Bridge.Edge.Core.Reporting;
using QuaroTro.Bridge.Edge.Core.Session;
using QuaroTro.Bridge.Edge.Core.Sync;
using QuaroTro.Bridge.Edge.Ipc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Polly;

namespace QuaroTro.Bridge.Edge;

public static partial class ServiceRegistration
{
    private static string ResolveUserSettingsPath(IConfiguration configuration)
    {
        // The indexer returns null when the key is absent.
        var override_ = configuration["UserSettings:Path"];
        // An empty value counts as unset, so a blank entry falls back to the default location; any
        // non-empty value is returned unchanged.
        return string.IsNullOrEmpty(override_)
            ? JsonUserSettingsStore.ResolveDefaultPath()
            : override_;
    }
}
