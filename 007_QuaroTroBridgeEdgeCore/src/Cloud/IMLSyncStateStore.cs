using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Keeps the ML sync state across runs through Load and Save.
/// </summary>
public interface IMLSyncStateStore
{
    MLSyncState Load();
    void Save(MLSyncState state);
}
