using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Storage;

/// <summary>
/// Periodic SQLite maintenance: <c>PRAGMA wal_checkpoint(TRUNCATE)</c>,
/// <c>PRAGMA incremental_vacuum</c>, and <c>ANALYZE</c>.
///
/// Each statement is fail-safe: maintenance must never crash the service.
/// Errors are logged as warnings and the loop continues with the next
/// tick. The cadence comes from
/// <see cref="SqliteMaintenanceOptions.IntervalHours"/>.
///
/// First tick fires after
/// <see cref="SqliteMaintenanceOptions.StartupDelay"/>.
/// </summary>
public sealed class SqliteMaintenanceService : BackgroundService
{
    private readonly ISessionDatabase _database;
    private readonly IOptionsMonitor<SqliteMaintenanceOptions> _options;
    private readonly TimeProvider _clock;
    private readonly ILogger<SqliteMaintenanceService> _logger;

    public SqliteMaintenanceService(
        ISessionDatabase database,
        IOptionsMonitor<SqliteMaintenanceOptions> options,
        ILogger<SqliteMaintenanceService> logger,
        TimeProvider? clock = null)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Startup delay and interval are read separately: the delay comes once from the options at
    /// start, while each interval is re-read from the options monitor, so a changed IntervalHours
    /// takes effect after the next pass.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var initialOptions = _options.CurrentValue;
        _logger.LogInformation(
            "SqliteMaintenanceService started, startupDelay={StartupDelay}, interval={Interval}",
            initialOptions.StartupDelay,
            initialOptions.IntervalHours);

        try
        {
            // Cancellation during the startup delay ends the service without running any
            // maintenance pass.
            await Task.Delay(initialOptions.StartupDelay, _clock, stoppingToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            // RunOnce runs synchronously on this loop, so a long pass pushes the next tick back by
            // its own duration rather than overlapping it.
            RunOnce(stoppingToken);

            try
            {
                await Task.Delay(_options.CurrentValue.IntervalHours, _clock, stoppingToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Run one maintenance pass: WAL checkpoint, incremental vacuum,
    /// ANALYZE. Each step is wrapped in try/catch so a transient failure
    /// doesn't skip the others.
    /// </summary>
    public void RunOnce(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // Order matters: the checkpoint truncates the WAL first, then freed pages are reclaimed,
        // and ANALYZE runs last on the compacted file.
        TryRunPragma("wal_checkpoint(TRUNCATE)", cancellationToken);
        // Cancellation is checked between steps only; a statement already executing is not
        // interrupted.
        if (cancellationToken.IsCancellationRequested) return;
        TryRunPragma("incremental_vacuum", cancellationToken);
        if (cancellationToken.IsCancellationRequested) return;
        TryRunStatement("ANALYZE;", cancellationToken);
    }

    private void TryRunPragma(string pragma, CancellationToken cancellationToken)
    {
        TryRunStatement($"PRAGMA {pragma};", cancellationToken);
    }

    private void TryRunStatement(string sql, CancellationToken cancellationToken)
    {
        try
        {
            // Each statement opens its own connection, so a failure in one step cannot leave a
            // broken connection for the next.
            using var connection = _database.OpenConnection();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteScalar();
            _logger.LogDebug("SqliteMaintenance: {Sql} OK", sql);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "SqliteMaintenance: {Sql} failed; will retry next tick", sql);
        }
    }
}
