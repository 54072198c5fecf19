using System.Data;
using QuaroTro.Bridge.Edge.Core.Cloud;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

public interface IPostUpdateGuard
{
    void MarkInstallLaunched(string fromVersion, string toVersion, DateTime nowUtc);
    void ClearPending();
    /// <summary>
    /// The pending update for currentVersion while still inside healthWindow of its launch;
    /// otherwise null.
    /// </summary>
    PostUpdatePending? GetPendingIfInWindow(string currentVersion, DateTime nowUtc, TimeSpan healthWindow);
    void BlockVersion(string version);
    bool IsBlocked(string version);
}
