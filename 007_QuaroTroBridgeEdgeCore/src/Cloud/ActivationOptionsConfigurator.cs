using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Applies the persisted activation (bridge key, API base and fingerprints) onto <see cref="CloudClientOptions"/>.
/// </summary>
public sealed class ActivationOptionsConfigurator : IPostConfigureOptions<CloudClientOptions>
{
    private readonly string _statePath;
    private readonly ILogger<ActivationOptionsConfigurator> _logger;
    public ActivationOptionsConfigurator(ILogger<ActivationOptionsConfigurator> logger)
        : this(ActivationStateStore.DefaultPath, logger)
    {
    }

    internal ActivationOptionsConfigurator(string statePath, ILogger<ActivationOptionsConfigurator> logger)
    {
        _statePath = statePath;
        _logger = logger;
    }

    /// <summary>§8: bound appsettings remain the source; activation persisted values win.</summary>
    public void PostConfigure(string? name, CloudClientOptions options)
    {
        // Read fresh from disk on every post-configure; a missing or keyless state leaves the
        // bound appsettings values untouched.
        var state = ActivationStateStore.TryRead(_statePath, _logger);
        if (state == null || !state.IsValid) return;

        // §8: apply bridge_key/api_base and the persisted fingerprints; the tenant is only logged.
        options.BridgeKey = state.Key;
        // Blank persisted values never overwrite configured ones, so a partial state file keeps
        // the appsettings ApiBase and fingerprints.
        if (!string.IsNullOrWhiteSpace(state.ApiBase))
        {
            options.ApiBase = state.ApiBase!;
        }
        if (!string.IsNullOrWhiteSpace(state.MachineFingerprint))
        {
            options.MachineFingerprint = state.MachineFingerprint!;
        }
        // Prefer the persisted building_fingerprint over whatever appsettings scaffold holds.
        if (!string.IsNullOrWhiteSpace(state.BuildingFingerprint))
        {
            options.BuildingFingerprint = state.BuildingFingerprint!;
        }
        // The tenant is logged only and never copied into the options.
        _logger.LogInformation("Applied persisted activation for tenant {TenantId} to CloudClientOptions", state.TenantId ?? "<none>");
    }
}
