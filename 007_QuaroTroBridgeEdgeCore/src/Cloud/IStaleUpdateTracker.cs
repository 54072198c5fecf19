using System.Globalization;
using QuaroTro.Bridge.Edge.Core.Cloud;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

public interface IStaleUpdateTracker
{
    StaleUpdateRecord? Get();
    /// <summary>
    /// Dates are local calendar days, not UTC instants.
    /// </summary>
    void RecordDeferred(string version, DateOnly localDate);
    void RecordFailed(string version, DateOnly localDate);
}
