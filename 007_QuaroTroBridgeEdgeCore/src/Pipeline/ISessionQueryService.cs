using System.Globalization;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Infrastructure;
using QuaroTro.Bridge.Edge.Core.Storage;
using QuaroTro.Bridge.Edge.Core.UserAnnotations;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

public interface ISessionQueryService
{
    /// <summary>
    /// Returns at most limit summaries, 500 by default.
    /// </summary>
    IReadOnlyList<SessionSummary> GetRecent(int limit = 500);
    TodayStats GetTodayStats();
    IReadOnlyList<DailySessionStats> GetWeeklyStats();
    /// <summary>
    /// Counts the sessions whose verdict equals the given string.
    /// </summary>
    int CountByVerdict(string verdict);
}
