using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
/// Load and Save are synchronous; Changed hands subscribers a UserSettings instance.
/// </summary>
public interface IUserSettingsStore
{
    UserSettings Load();
    void Save(UserSettings settings);
    event EventHandler<UserSettings>? Changed;
}
