/*
 * Each property read loads the user settings again and tests the configured station name for
 * blankness; ResolvedName returns that name trimmed or falls back to the machine name, while
 * IsExplicit reports which of the two cases applies.
 */
using System;

namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
/// Resolves the station name from <see cref="UserSettings"/> with <see cref="Environment.MachineName"/> fallback.
/// </summary>
public sealed class UserSettingsStationNameProvider : IStationNameProvider
{
    private readonly IUserSettingsStore _settings;

    public UserSettingsStationNameProvider(IUserSettingsStore settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public string ResolvedName
    {
        get
        {
            var configured = _settings.Load().StationName;
            // A whitespace-only name such as "   " counts as unset, so it yields the machine name
            // rather than an empty string.
            if (!string.IsNullOrWhiteSpace(configured))
            {
                return configured.Trim();
            }

            return Environment.MachineName;
        }
    }

    public bool IsExplicit
    {
        get
        {
            var configured = _settings.Load().StationName;
            // Uses the same blank test as ResolvedName, so true means ResolvedName returns the
            // configured value.
            return !string.IsNullOrWhiteSpace(configured);
        }
    }
}
