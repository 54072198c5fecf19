using QuaroTro.Bridge.Edge.Core.Storage;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Health;

/// <summary>
/// Reports whether the session SQLite database is healthy by issuing
/// <c>PRAGMA quick_check</c> and inspecting the rows it returns.
/// </summary>
public sealed class SessionDatabaseHealthCheck : IHealthCheck
{
    private readonly ISessionDatabase _database;
    private readonly ILogger<SessionDatabaseHealthCheck>? _logger;

    /// <inheritdoc />
    public string Name => "SessionDatabase";

    /// <summary>Initializes a new <see cref="SessionDatabaseHealthCheck"/>.</summary>
    /// <param name="database">Database to probe.</param>
    /// <param name="logger">Optional logger.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="database"/> is <see langword="null"/>.</exception>
    public SessionDatabaseHealthCheck(
        ISessionDatabase database,
        ILogger<SessionDatabaseHealthCheck>? logger = null)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _logger = logger;
    }

    /// <inheritdoc />
    public HealthCheckResult Check()
    {
        try
        {
            using var connection = _database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA quick_check;";

            using var reader = command.ExecuteReader();

            // Only the first row is kept as a sample; later rows are counted but not recorded.
            string? firstProblem = null;
            var rowCount = 0;
            while (reader.Read())
            {
                var row = reader.GetString(0);
                // The first row is stored whatever it is, so in the healthy case it holds "ok"
                // instead of a problem.
                if (rowCount == 0)
                {
                    firstProblem = row;
                }
                rowCount++;
            }

            // quick_check returns a single "ok" row when the database is intact;
            // any deviation (additional rows, or a non-"ok" status) means some
            // page-level problem was detected.
            if (rowCount == 1 && string.Equals(firstProblem, "ok", StringComparison.Ordinal))
            {
                return HealthCheckResult.Healthy("quick_check: ok");
            }

            // Reaching here with zero rows reports "(no rows)", because an empty result is also
            // treated as unhealthy.
            var diagnostics = new Dictionary<string, object?>
            {
                ["problem_count"] = rowCount,
                ["first_problem"] = firstProblem ?? "(no rows)"
            };

            // The count includes every returned row, so one non-"ok" row reports 1 problem.
            return HealthCheckResult.Unhealthy(
                $"quick_check returned {rowCount} problem(s)",
                diagnostics);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "SessionDatabaseHealthCheck probe failed");
            return HealthCheckResult.Unhealthy(
                "quick_check probe threw",
                new Dictionary<string, object?>
                {
                    ["exception"] = ex.GetType().Name
                });
        }
    }
}
